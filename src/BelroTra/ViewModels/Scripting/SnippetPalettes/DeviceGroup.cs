/*
 * Snippet group for one device section: CreateChip turns each element into a PropertyChip or an
 * InvokeChip, and GetAvailable is pushed down to every PropertyChip so they follow the group's
 * setting.
 */
using System;
using System.Linq;
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal sealed class DeviceGroup : SnippetGroup
{
    public DeviceGroup(SnippetPalette palette, string title, bool getAvailable)
        : base(palette, title)
    {
        getAvailable_ = getAvailable;
    }

    public void CreateChip(IElement element)
    {
        var list = ChipsProxy;

        // Property is tested before action, so an element that is both becomes a PropertyChip; any
        // other element kind throws NotSupportedException.
        if (element is IProperty property)
        {
            list.Add(new PropertyChip(this, property, GetAvailable));
            return;
        }

        if (element is IAction action)
        {
            list.Add(new InvokeChip(this, action));
            return;
        }

        throw new NotSupportedException();
    }

    public bool GetAvailable
    {
        get => getAvailable_;
        internal set
        {
            if (value == getAvailable_)
            {
                return;
            }

            getAvailable_ = value;
            RaisePropertyChanged();

            foreach (var chip in ChipsProxy.OfType<PropertyChip>())
            {
                chip.GetAvailable = value;
            }
        }
    }

    private bool getAvailable_;
}
