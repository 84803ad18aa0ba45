/*
 * Builds a palette for one device by sorting its elements into DeviceGroup instances keyed by
 * section title, with one chip per element. GetAvailable is stored here and forwarded to every
 * group, which forwards it to its property chips. Node additions and removals do nothing, and a
 * rename changes Title only when the renamed node is the device itself.
 */
using System;
using System.Linq;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal sealed class DevicePalette : SnippetPalette
{
    public DevicePalette(SnippetCollection collection, DeviceDocument device, bool getAvailable)
        : base(collection, device.Name)
    {
        Device = device;
        getAvailable_ = getAvailable;

        var groupList = GetGroupList();
        var section = (string?)null;
        var group = default(DeviceGroup);
        foreach (var element in device.GetElements())
        {
            // The lookup runs only when the section differs from the previous element's; section
            // starts null, so the first element always triggers it. Searching existing groups
            // merges non-contiguous sections, e.g. sections A, A, B, A give group A with three
            // chips and group B with one.
            if (!element.Section.Equals(section, StringComparison.Ordinal))
            {
                section = element.Section;
                group = (DeviceGroup?)groupList.FirstOrDefault(
                    group =>
                    {
                        return group.Title.Equals(section, StringComparison.Ordinal);
                    }
                );
                if (group == null)
                {
                    group = new DeviceGroup(this, section, getAvailable);
                    groupList.Add(group);
                }
            }

            group!.CreateChip(element);
        }
    }

    public DeviceDocument Device { get; private set; }

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        if (node == Device)
        {
            Title = node.Name;
        }
    }

    protected override void OnNodeAdded(INode node)
    {
    }

    protected override void OnNodeRemoved(INode node)
    {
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

            foreach (var group in Groups.Cast<DeviceGroup>())
            {
                group.GetAvailable = value;
            }
        }
    }

    private bool getAvailable_;
}
