/*
 * Models a plain single-state button whose focus and clicks lead to its selected event handler
 * document. The handler names come from the ButtonDocument constructor, which picks
 * CoreButtonDocument's names for this type.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons;

[DisplayName("Basic Button")]
internal class BasicButton : SingleStateButton
{
    private static readonly XName MyXName = "Button";

    public static XName GetXName()
    {
        return MyXName;
    }

    /// <summary>
    /// New buttons start with the "Default" style.
    /// </summary>
    public BasicButton(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition, String name)
        : base(
            parent,
            parentModel,
            new NodeModel(MyXName),
            pagePosition,
            ButtonType.Basic,
            name,
            "Default")
    {
    }

    public BasicButton(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition, XElement element)
        : base(
            parent,
            parentModel,
            new NodeModel(MyXName, element),
            pagePosition,
            ButtonType.Basic,
            FallbackName,
            "Default")
    {
    }

    protected override INode OnPromoteToFront()
    {
        // Focus goes to the selected event handler, or to the button itself when no handler is
        // selected.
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
        // Runs on both selection and deselection; BringEventHandlerToFront returns early unless
        // the whole path to the root is selected.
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
