/*
 * Builds the snippet palette for one controller: basic chip groups for pages, buttons, timers and
 * delay, a rotary bar group and an I/O port group only when the controller description reports
 * them, then two ControllerGroup instances for properties and actions. Groups added before the
 * ControllerGroups start hidden and are shown only while LocalController is true. The title
 * follows the controller name, gains a suffix while local, and is rebuilt on rename or when that
 * flag changes.
 */
using System.Linq;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting.SnippetPalettes;

internal sealed class ControllerPalette : SnippetPalette
{
    public ControllerPalette(SnippetCollection collection, ControllerDocument controller, bool getAvailable)
        : base(collection, controller.Name)
    {
        Controller = controller;

        var controllerDesc = controller.ControllerDesc;
        var groupList = GetGroupList();

        // add some basic chips.
        BasicGroup group;

        // Each BasicGroup is created, filled and appended in turn; this append order is the
        // display order and is what the local-only count below depends on.
        group = new BasicGroup(this, "Pages");
        group.Chips.AddRange(
            new SnippetChip[]
            {
                new SwitchPageChip(group, controller),
            }
        );
        groupList.Add(group);

        // The four ButtonEnableChip instances differ only by the mask passed in, the bit values 1,
        // 16, 8 and 1024; each paired chip is added with false and then true as its last argument.
        group = new BasicGroup(this, "Buttons");
        group.Chips.AddRange(
            new SnippetChip[]
            {
                new ButtonVisualStateChip(group, controller, false),
                new ButtonVisualStateChip(group, controller, true),
                new ButtonColorChip(group, controller, false),
                new ButtonColorChip(group, controller, true),
                new ButtonEnableChip(group, controller, 1u),
                new ButtonEnableChip(group, controller, 1u << 4),
                new ButtonEnableChip(group, controller, 1u << 3),
                new ButtonEnableChip(group, controller, 1u << 10),
                new ButtonFlashChip(group, controller),
            }
        );
        groupList.Add(group);

        if (controllerDesc.Rotary)
        {
            // if the controller has a rotary bar then add chips for manipulating the bar LED.
            group = new BasicGroup(this, "Rotary Bar");
            group.Chips.AddRange(
                new SnippetChip[]
                {
                    new BarSetValueChip(group),
                    new BarValueAddChip(group),
                    new BarMoveSlugChip(group),
                    new BarFlashChip(group),
                }
            );
            groupList.Add(group);
        }

        group = new BasicGroup(this, "Timers/ Delay");
        group.Chips.AddRange(
            new SnippetChip[]
            {
                new TimerChip(group, controller, false),
                new TimerChip(group, controller, true),
                new DelayChip(group),
            }
        );
        groupList.Add(group);

        if (controllerDesc.IOPortCount > 0)
        {
            // make a group for IO ports if there are any.
            group = new BasicGroup(this, "I/O Ports");
            group.Chips.AddRange(
                new SnippetChip[]
                {
                    new IOPortChip(group, controller, false),
                    new IOPortChip(group, controller, true),
                }
            );
            groupList.Add(group);
        }

        // Counted before the ControllerGroups are appended, so it covers the groups listed at this
        // point, which include the three to five basic groups above.
        var localOnlyGroupCount = groupList.Count;
        foreach (var group_ in groupList.Cast<BasicGroup>())
        {
            group_.IsVisible = false;
        }

        // The properties group receives the caller's getAvailable and is kept in PropertiesGroup;
        // the actions group is always built with getAvailable false.
        groupList.Add(PropertiesGroup = new ControllerGroup(this, controller, propertiesNotActions: true, getAvailable));
        groupList.Add(new ControllerGroup(this, controller, propertiesNotActions: false, getAvailable: false));

        localOnlyGroupCount_ = localOnlyGroupCount;
    }

    public ControllerDocument Controller { get; private set; }

    public bool LocalController
    {
        get => localController_;
        set
        {
            // Returns early on an unchanged value, so notification and visibility updates happen
            // only on a real change. Take relies on the local-only groups still being at the front
            // of Groups, in the order the constructor added them.
            if (value == localController_)
            {
                return;
            }

            localController_ = value;
            RaisePropertyChanged();

            foreach (var group in Groups.Take(localOnlyGroupCount_).Cast<BasicGroup>())
            {
                group.IsVisible = value;
            }

            SetTitle();
        }
    }

    protected override void OnNodeRenamed(INode node, BroadcastRenameArgs args)
    {
        base.OnNodeRenamed(node, args);

        if (node == Controller)
        {
            SetTitle();
        }
    }

    private void SetTitle()
    {
        var title = Controller.Name;
        // Example: a controller named Main gives Main [Current] while local and Main otherwise.
        if (LocalController)
        {
            title += " [Current]";
        }

        Title = title;
    }

    public ControllerGroup PropertiesGroup { get; }

    private readonly int localOnlyGroupCount_;
    private bool localController_;
}
