/*
 * Snippet group that lists a controller's properties as PropertyChip items or its actions as
 * InvokeChip items, depending on a flag fixed at construction. Chips are built from the controller
 * up front and then kept in step with the tree. Added nodes of the matching kind get a chip,
 * removed ones lose theirs, and only renames of the matching kind reach the base class. Changes to
 * GetAvailable are pushed to every property chip.
 */
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

sealed class ControllerGroup : SnippetGroup
{
    private const string PropertiesGroupName = "Properties";
    private const string ActionsGroupName = "Actions";

    private readonly bool propertiesNotActions_;

    private bool getAvailable_;

    public ControllerGroup(SnippetPalette palette,
                           ControllerDocument controller,
                           bool propertiesNotActions,
                           bool getAvailable = false) : base(palette, propertiesNotActions ? PropertiesGroupName : ActionsGroupName)
    {
        propertiesNotActions_ = propertiesNotActions;
        getAvailable_ = getAvailable;

        ISnippetChipList chips = ChipsProxy;

        if (propertiesNotActions)
        {
            foreach (IProperty property in controller.GetProperties())
                chips.Add(new PropertyChip(this, property, getAvailable));
        }
        else
        {
            foreach (IAction action in controller.GetActions())
                chips.Add(new InvokeChip(this, action));
        }
    }

    public bool GetAvailable
    {
        get => getAvailable_;
        internal set
        {
            if (value == getAvailable_)
                return;

            getAvailable_ = value;
            RaisePropertyChanged(nameof(GetAvailable));

            // Action groups only raise the notification. The cast below relies on property groups
            // holding nothing but PropertyChip items.
            if (!propertiesNotActions_)
                return;

            foreach (PropertyChip chip in ChipsProxy.Cast<PropertyChip>())
                chip.GetAvailable = value;
        }
    }

    protected override void OnNodeAdded(INode node)
    {
        // Only ControllerProperty nodes in a property group, or ControllerAction nodes in an
        // action group, add a chip. Other node kinds are ignored.
        if (propertiesNotActions_)
        {
            if (node is ControllerProperty property)
            {
                ISnippetChipList chips = ChipsProxy;
                // The new chip takes the current GetAvailable, so it matches the chips already in
                // the group.
                PropertyChip chip = new PropertyChip(this, property, GetAvailable);
                chips.Add(chip);
            }
        }
        else if (node is ControllerAction action)
        {
            ISnippetChipList chips = ChipsProxy;
            InvokeChip chip = new InvokeChip(this, action);
            chips.Add(chip);
        }
    }

    protected override void OnNodeRemoved(INode node)
    {
        if (propertiesNotActions_)
        {
            if (node is ControllerProperty property)
            {
                ISnippetChipList chips = ChipsProxy;
                // Chips are matched by their Source. First throws when no chip refers to the node,
                // so every removed node of the matching kind must already have a chip.
                PropertyChip chip = chips
                    .Cast<PropertyChip>()
                    .First(chip => chip.Source == property);
                chips.Remove(chip);
            }
        }
        else if (node is ControllerAction action)
        {
            ISnippetChipList chips = ChipsProxy;
            InvokeChip chip = chips
                .Cast<InvokeChip>()
                .First(chip => chip.Source == action);
            chips.Remove(chip);
        }
    }

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        // Renames of other node kinds are not passed on to the base.
        if (propertiesNotActions_)
        {
            if (node is ControllerProperty)
                base.OnNodeRenamed(node, args);
        }
        else
        {
            if (node is ControllerAction)
                base.OnNodeRenamed(node, args);
        }
    }
}
