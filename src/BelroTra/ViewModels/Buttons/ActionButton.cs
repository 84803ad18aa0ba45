/*
 * Models a button that runs a chosen action, and keeps its look in step with that action. The
 * button holds an ActionPointer child, which calls ActionUpdated whenever the action changes. That
 * callback restyles the button from the action's name, then tries to bring the action forward.
 * Clicking, selecting or focusing the button also tries to bring it forward. This only happens
 * when the action is a ControllerAction owned by this page's controller, and the button is
 * selected all the way to the root. A style change, whenever OnStyleChanged is raised, reapplies
 * the visual state named after the action.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons;

[DisplayName("Action Button")]
internal class ActionButton : SingleStateButton
{
    public const string DefaultStyleName = "Action";
    private static readonly XName MyXName = "ActionButton";

    public static XName GetXName()
    {
        return MyXName;
    }

    public static String GetDefaultStyleName()
    {
        return DefaultStyleName;
    }

    public ActionButton(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition, String name)
        : base(
            parent,
            parentModel,
            new NodeModel(MyXName),
            pagePosition,
            ButtonType.Action,
            name,
            DefaultStyleName)
    {
        // The pointer is created after the base constructor, so this.Model already exists. It
        // receives ActionUpdated as the callback it invokes on every action change.
        this.ActionPointer = new ActionPointer(this, this.Model, this.ActionUpdated);
        this.AddChild(this.ActionPointer);
    }

    /// <summary>
    /// Loads from a saved element and passes FallbackName as the name argument. The pointer is
    /// wired the same way as in the other constructor.
    /// </summary>
    public ActionButton(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition, XElement element)
        : base(
            parent,
            parentModel,
            new NodeModel(MyXName, element),
            pagePosition,
            ButtonType.Action,
            FallbackName,
            DefaultStyleName)
    {
        this.ActionPointer = new ActionPointer(this, this.Model, this.ActionUpdated);
        this.AddChild(this.ActionPointer);
    }

    public ActionPointer ActionPointer { get; }

    public IAction GetAction()
    {
        return this.ActionPointer.Action;
    }

    private void ActionUpdated(Boolean actionSelected, IAction action)
    {
        this.AutoUpdateStyleAndVisualState();
        this.BringActionToFront();
    }

    protected override void OnBringToFront(INode node)
    {
        base.OnBringToFront(node);
        this.BringActionToFront();
    }

    public override void OnClick()
    {
        base.OnClick();
        this.BringActionToFront();
    }

    protected override void OnIsSelectedChanged(Boolean isSelected)
    {
        base.OnIsSelectedChanged(isSelected);
        if (isSelected)
        {
            this.BringActionToFront();
        }
    }

    private void BringActionToFront()
    {
        // All three tests must hold. An action from another controller, a non-controller action,
        // or a button outside the selected path to the root leaves the solution's front document
        // unchanged.
        if (this.GetAction() is ControllerAction controllerAction && controllerAction.ControlNode == this.Page.Controller && this.GetIsSelectedToRoot())
        {
            this.Solution.BringToFront(controllerAction.GetExecute());
        }
    }

    protected override void OnStyleChanged(ButtonStyle style)
    {
        // The visual state is refreshed from the new style before the base handler runs.
        this.AutoUpdateVisualState();
        base.OnStyleChanged(style);
    }

    private void AutoUpdateStyleAndVisualState()
    {
        IAction action = this.GetAction();
        if (action == null)
        {
            return;
        }

        // The style is only replaced when the style pointer is in auto-update mode; otherwise only
        // the visual state is refreshed.
        if (this.StylePointer.AutoUpdate)
        {
            String name = action.Name;
            ButtonStyle style = this.GetStyle();
            // && binds tighter than ||, so this reads: no style, or a non-default style lacking a
            // visual state for the action's name. For example, action "Mute" with a custom style
            // that has no "Mute" state falls back to the "Action" style. The default style is kept
            // even without such a state, because AutoUpdateVisualState creates it.
            if (style == null || style.Name != DefaultStyleName && !ButtonStyleFactory.TryGetVisualState(style, name, out _))
            {
                style = ButtonStyleFactory.GetOrCreateStyle(this.Solution, DefaultStyleName);
                this.SetStyle(style, true);
                return;
            }
        }

        this.AutoUpdateVisualState();
    }

    private void AutoUpdateVisualState()
    {
        IAction action = this.GetAction();
        if (action == null)
        {
            return;
        }

        ButtonStyle style = this.GetStyle();
        if (style == null)
        {
            return;
        }

        if (!this.VisualStatePointer.AutoUpdate)
        {
            return;
        }

        // Creates a visual state named after the action in the current style if none exists, so
        // any action name gets a state.
        VisualState visualState = ButtonStyleFactory.GetOrCreateVisualState(style, action.Name);
        this.SetVisualState(visualState, true);
    }
}
