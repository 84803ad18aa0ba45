/*
 * Models a rotary button that routes focus and clicks to its selected event handler document. It
 * behaves like BasicButton, but its handler names are RotaryButtonBase's, chosen in the
 * ButtonDocument constructor.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons;

[DisplayName("Basic Rotray Button")]
internal class BasicRotaryButton : RotaryButtonBase
{
    private static readonly XName MyXName = "Rotary";

    public static XName GetXName()
    {
        return MyXName;
    }

    public BasicRotaryButton(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition, String name)
        : base(parent, parentModel, new NodeModel(MyXName), pagePosition, ButtonType.BasicRotary, name)
    {
    }

    public BasicRotaryButton(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition, XElement element)
        : base(parent, parentModel, new NodeModel(MyXName, element), pagePosition, ButtonType.BasicRotary, FallbackName)
    {
    }

    protected override INode OnPromoteToFront()
    {
        // Focus goes to the selected event handler, or to the button when none is selected.
        return (INode)this.EventHandlerSection.SelectedChild ?? this;
    }

    public override void OnClick()
    {
        base.OnClick();
        this.BringEventHandlerToFront();
    }

    protected override void OnIsSelectedChanged(Boolean isSelected)
    {
        base.OnIsSelectedChanged(isSelected);
        // Called on selection and deselection alike; the helper only acts when selected up to the
        // root.
        this.BringEventHandlerToFront();
    }

    private void BringEventHandlerToFront()
    {
        if (!this.GetIsSelectedToRoot())
        {
            return;
        }

        EventHandlerDocument eventHandlerDocument = this.EventHandlerSection.SelectedChild;
        if (eventHandlerDocument != null)
        {
            this.Solution.BringToFront(eventHandlerDocument);
        }
    }
}
