/*
 * Holds the VisualState children of a ButtonStyle. The constructor either seeds a new element with
 * a single "Base" state, copied from the solution's default in Normal mode or labelled "Button"
 * with no sub-label in Blank mode, or loads the states from existing XML. Swatch colour, font and
 * deferred-update calls are passed to every state. Insert and remove hooks set which states the
 * user may delete, and each state's deferred-update changes are relayed as one combined flag.
 */
namespace BelroTra.ViewModels.Theming;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Xml.Linq;

internal class VisualStateContainer : ContainerNode<VisualState>
{
    private const string MyTitle = "Visual States";

    public VisualStateContainer(ButtonStyle parent, NodeModel parentModel, DefaultVisualStateMode defaultVisualStateMode)
    : base(parentModel, parent, MyTitle)
    {
        switch (defaultVisualStateMode)
        {
        case DefaultVisualStateMode.Normal:
            // Seeding modes apply only to a newly created element; on a loaded one they throw
            // InvalidOperationException.
            if (!Model.IsNewElement)
            {
                throw new InvalidOperationException();
            }
            // Normal mode copies the solution's default visual state into a single state named
            // "Base".
            var visualState = new VisualState(this, Model, "Base", ButtonStyleFactory.GetDefaultVisualState(Solution));
            AddChildren([visualState]);
            break;
        case DefaultVisualStateMode.Blank:
            if (!Model.IsNewElement)
            {
                throw new InvalidOperationException();
            }
            var blankVisualState = new VisualState(this, Model, "Base")
            {
                Label = "Button",
                SubLabel = null,
            };
            AddChildren([blankVisualState]);
            break;
        default:
            // Create returns null for child elements that are not named as visual states.
            LoadChildren(Create);
            break;
        }
    }

    public ButtonStyle ButtonStyle => (ButtonStyle)Parent;
    public IReadOnlyList<VisualState> VisualStates => Children;

    public event Action<VisualStateContainer, bool>? RelayHasDeferredUpdatesChanged;

    internal void OnSwatchColorChanged(int index, Color argb)
    {
        foreach (VisualState visualState in Children)
        {
            visualState.OnSwatchColorChanged(index, argb);
        }
    }

    internal void OnDefaultFontChanged(FontFamily font)
    {
        foreach (VisualState visualState in Children)
        {
            visualState.OnDefaultFontChanged(font);
        }
    }

    internal void UseDefaultFont(FontFamily font)
    {
        foreach (VisualState visualState in Children)
        {
            visualState.UseDefaultFont(font);
        }
    }

    public void ApplyDeferredUpdates()
    {
        foreach (VisualState visualState in Children)
        {
            visualState.ApplyDeferredUpdates();
        }
    }

    public void CancelDeferredUpdates()
    {
        foreach (VisualState visualState in Children)
        {
            visualState.CancelDeferredUpdates();
        }
    }

    /// <inheritdoc/>
    protected override void OnChildInserted(int index, VisualState visualState, int count)
    {
        base.OnChildInserted(index, visualState, count);

        // The first insert changes nothing. When count is 2, the new state and the existing first
        // one both become deletable; above 2, only the new state needs the flag.
        if (count > 2)
        {
            visualState.SetUserCanDelete(true);
        }
        else if (count == 2)
        {
            Children[0].SetUserCanDelete(true);
            visualState.SetUserCanDelete(true);
        }

        visualState.HasDeferredUpdatesChanged += VisualState_HasDeferredUpdatesChanged;
    }

    /// <inheritdoc/>
    protected override void OnChildRemoved(int index, VisualState visualState, int count)
    {
        base.OnChildRemoved(index, visualState, count);

        // Removal down to one state makes the remaining state undeletable, so a style always keeps
        // at least one state.
        if (count == 1)
        {
            Children[0].SetUserCanDelete(false);
        }

        // Mirrors the subscription made on insert, so a removed state no longer reports here.
        visualState.HasDeferredUpdatesChanged -= VisualState_HasDeferredUpdatesChanged;
    }

    private void VisualState_HasDeferredUpdatesChanged(VisualState visualState, bool hasDeferredUpdates)
    {
        // The flag stays true while any state still has deferred updates; for example, if A clears
        // while B still holds updates, true is relayed.
        var deferred = hasDeferredUpdates || Children.Any(a => a.HasDeferredUpdates);
        RelayHasDeferredUpdatesChanged?.Invoke(this, deferred);
    }

    private VisualState? Create(XElement element)
    {
        if (element.Name != VisualState.MyXName)
        {
            return null;
        }

        return new VisualState(this, Model, element);
    }

    /// <summary>
    /// Picks a template: a same-named state, whose name is then made unique; otherwise the first
    /// child; otherwise the solution's default. The new state keeps the template's label and uses
    /// its name as the sub-label.
    /// </summary>
    private VisualState Create(string name = "Unnamed")
    {
        VisualState template;
        IReadOnlyList<VisualState> children = Children;

        var match = children.FirstOrDefault(v => name == v.Name);
        if (match is not null)
        {
            template = match;
            name = SolutionSupport.GetUniqueName(name, children);
        }
        else if (children.Count != 0)
        {
            template = children[0];
        }
        else
        {
            template = ButtonStyleFactory.GetDefaultVisualState(Solution);
        }

        var label = template.Label;
        return new VisualState(this, Model, name, template) { Label = label, SubLabel = name };
    }

    /// <inheritdoc/>
    protected override Task<VisualState> CreateAsync() => Task.FromResult(Create());

    public VisualState CreateBlankChild(string name, string label = ButtonStyleFactory.DefaultLabel, string subLabel = ButtonStyleFactory.DefaultSubLabel)
    {
        // Built without a template, using only the given name, label and sub-label.
        VisualState blank = new(this, Model, name)
        {
            Label = label,
            SubLabel = subLabel,
        };

        AddChild(blank);
        return blank;
    }

    public VisualState CreateChild(string name, VisualState template)
    {
        VisualState child = new(this, Model, name, template);
        AddChild(child);
        return child;
    }

    public VisualState CreateChild(string name, VisualState template, string label, string subLabel = ButtonStyleFactory.DefaultSubLabel)
    {
        // Copies the template but replaces its label and sub-label with the values given.
        VisualState child = new(this, Model, name, template) { Label = label, SubLabel = subLabel };
        AddChild(child);
        return child;
    }
}
