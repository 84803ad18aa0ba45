/*
 * Abstract base for every button on a page. It builds the right subclass from a ButtonType or from
 * a saved element's name. It stores the label and the enable-control flag as model attributes and
 * places the button on a grid derived from its page position. It owns an EventHandlerSection whose
 * handler names depend on the subclass, plus an optional StateBooleanExpression that drives
 * IsEnabled while EnableControl is on. Subclasses steer focus by overriding OnPromoteToFront,
 * OnBringToFront and OnClick.
 */
using System;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Buttons;

internal abstract class ButtonDocument : ComponentBase, IButtonDocument, IHaveEventHandlers, IDocumentNode, INode,
    ISupportName, ISupportNameEx, IFocusNode
{
    private static readonly XName EnableControlXName = "EnableControl";
    private static readonly XName LabelXName = "Label";
    protected const String FallbackName = "Unnamed Button";
    private readonly ButtonType type_;
    private Boolean enableControl_;
    private IProperty enableExpressionProperty_;
    private String label_;

    /// <summary>
    /// Maps each ButtonType to its subclass. Any other value throws NotSupportedException.
    /// </summary>
    public static ButtonDocument Create(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition,
        ButtonType type, String name)
    {
        ButtonDocument doc;

        switch (type)
        {
            case ButtonType.Basic:
                doc = new BasicButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.MultiLevel:
                doc = new MultiLevelButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.Action:
                doc = new ActionButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.MultiAction:
                doc = new MultiActionButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.Toggle:
                doc = new ToggleButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.Radio:
                doc = new RadioButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.HalfSpin:
                doc = new HalfSpinButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.SwitchPage:
                doc = new SwitchPageButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.BasicRotary:
                doc = new BasicRotaryButton(parent, parentModel, pagePosition, name);
                break;
            case ButtonType.ControlRotary:
                doc = new ControlRotaryButton(parent, parentModel, pagePosition, name);
                break;
            default:
                throw new NotSupportedException();
        }

        return doc;
    }

    /// <summary>
    /// Picks the subclass by element name. RadioButton decides through its own IsElement test, and
    /// an unrecognised element returns null.
    /// </summary>
    public static ButtonDocument Create(ButtonContainer parent, NodeModel parentModel, Int32 pagePosition,
        XElement element)
    {
        if (element.Name == BasicButton.GetXName())
        {
            return new BasicButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == MultiLevelButton.GetXName())
        {
            return new MultiLevelButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == ActionButton.GetXName())
        {
            return new ActionButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == MultiActionButton.GetXName())
        {
            return new MultiActionButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == ToggleButton.GetXName())
        {
            return new ToggleButton(parent, parentModel, pagePosition, element);
        }

        if (RadioButton.IsElement(element))
        {
            return new RadioButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == SwitchPageButton.GetXName())
        {
            return new SwitchPageButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == HalfSpinButton.GetXName())
        {
            return new HalfSpinButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == BasicRotaryButton.GetXName())
        {
            return new BasicRotaryButton(parent, parentModel, pagePosition, element);
        }

        if (element.Name == ControlRotaryButton.GetXName())
        {
            return new ControlRotaryButton(parent, parentModel, pagePosition, element);
        }

        return null;
    }

    /// <summary>
    /// Starts enabled and only changes through the expression while EnableControl is on.
    /// </summary>
    private bool isEnabled_ = true;

    protected ButtonDocument(ButtonContainer parent, NodeModel parentModel, NodeModel model, Int32 pagePosition,
        ButtonType type, String name)
        : base(model, parent, name)
    {
        model.InitAndConnect(this, parentModel);
        this.type_ = type;
        this.label_ = model.DefineAttributeSetDefault(LabelXName, (String)null, true);
        this.CalculateLocation(pagePosition);
        // An enable expression is built at load only when the saved attribute is true.
        this.enableControl_ = model.DefineAttributeSetDefault(EnableControlXName, false);
        if (this.enableControl_)
        {
            this.CreateEnableExpression();
        }

        // The switch matches on the runtime type, including subclasses of the listed types. Basic
        // and rotary buttons get named handlers. MultiLevel gets no fixed names but a "Press When"
        // prefix, and every other type gets an empty name list.
        switch (this)
        {
            case BasicButton:
                this.EventHandlerSection = new EventHandlerSection(this, Model,
                    model.GetChildElement(EventHandlerSection.GetXName()), CoreButtonDocument.GetEventHandlerNames());
                break;
            case BasicRotaryButton:
                this.EventHandlerSection = new EventHandlerSection(this, Model,
                    model.GetChildElement(EventHandlerSection.GetXName()), RotaryButtonBase.GetEventHandlerNames());
                break;
            case MultiLevelButton:
                this.EventHandlerSection = new EventHandlerSection(this, Model,
                    model.GetChildElement(EventHandlerSection.GetXName()), [])
                {
                    NamePrefix = "Press When"
                };
                break;
            default:
                this.EventHandlerSection = new EventHandlerSection(this, Model,
                    model.GetChildElement(EventHandlerSection.GetXName()), []);
                break;
        }

        this.AddChild(this.EventHandlerSection);
    }

    /// <summary>
    /// A button's parent is its ButtonContainer, whose parent is the page.
    /// </summary>
    public PageDocument Page => (PageDocument)this.Parent.Parent;

    public ButtonContainer Container => (ButtonContainer)this.Parent;

    public ButtonType Type
    {
        get
        {
            return this.type_;
        }
        // type_ is readonly, so a new type is applied by having the container swap in a new button
        // instance; this object keeps its old type.
        set
        {
            if (value == this.type_)
            {
                return;
            }

            this.RaisePropertyChanged(nameof(this.Type));
            ((ButtonContainer)this.Parent).ReplaceButton(this, value);
        }
    }

    public Int32 PagePosition { get; private set; }

    public Int32 Column { get; private set; }

    public Int32 Row { get; private set; }

    public Int32 Width { get; private set; }

    public Int32 Height { get; private set; }

    private void CalculateLocation(Int32 pagePosition)
    {
        this.PagePosition = pagePosition;
        // Two buttons per row, each 4 columns wide and 2 rows tall. Position 5, for example, gives
        // column (5 % 2) * 4 = 4 and row (5 / 2) * 2 = 4.
        this.Column = ((pagePosition % 2) * 4);
        this.Row = ((pagePosition / 2) * 2);
        this.Width = 4;
        this.Height = 2;
    }

    INode IFocusNode.PromoteToFront()
    {
        return this.OnPromoteToFront();
    }

    protected virtual INode OnPromoteToFront()
    {
        return this;
    }

    void IFocusNode.BringToFront(INode node)
    {
        this.OnBringToFront(node);
    }

    protected virtual void OnBringToFront(INode node)
    {
    }

    public virtual void OnClick()
    {
    }

    protected override void OnIsSelectedChanged(bool isSelected)
    {
        base.OnIsSelectedChanged(isSelected);
    }

    /// <summary>
    /// Users cannot delete buttons; a button is changed by setting Type instead.
    /// </summary>
    public override bool UserCanDelete => false;

    public bool IsEnabled
    {
        get
        {
            return this.isEnabled_;
        }
        private set
        {
            // While EnableControl is off, writes are ignored and IsEnabled keeps its last value.
            if (!this.EnableControl)
            {
                return;
            }

            this.UpdateProperty(ref this.isEnabled_, value, nameof(this.IsEnabled));
        }
    }

    public Boolean EnableControl
    {
        get => this.enableControl_;
        set
        {
            if (value == this.enableControl_)
            {
                return;
            }

            this.enableControl_ = value;
            this.Model.SetAttributeClearOnDefault(EnableControlXName, value);
            this.RaisePropertyChanged(nameof(this.EnableControl));
            // Writes the field directly to get past the setter's guard. Turning control on
            // disables the button until the expression evaluates, and turning it off re-enables
            // it.
            this.UpdateProperty(ref this.isEnabled_, !value, nameof(this.IsEnabled));
            if (value)
            {
                this.CreateEnableExpression();
                return;
            }

            this.DeleteEnableExpression();
        }
    }

    public StateBooleanExpression EnableExpression { get; private set; }

    private void CreateEnableExpression()
    {
        if (this.EnableExpression != null)
        {
            // Building a second expression throws, so callers must delete the old one first.
            throw new InvalidOperationException();
        }

        this.EnableExpression = new StateBooleanExpression(this, this.Model, this.OnEnableExpressionChanged);
        this.AddChild(this.EnableExpression);
        this.RaisePropertyChanged(nameof(this.EnableExpression));
    }

    private void DeleteEnableExpression()
    {
        if (this.EnableExpression == null)
        {
            return;
        }

        this.enableExpressionProperty_ = null;
        this.EnableExpression.Expel();
        this.RemoveChild(this.EnableExpression);
        // Clearing the reference lets a later CreateEnableExpression pass its null check.
        this.EnableExpression = null;
        this.RaisePropertyChanged(nameof(this.EnableExpression));
    }

    private void OnEnableExpressionChanged(IProperty property, String state, Boolean invertExpression)
    {
        // An undetermined (null) result counts as disabled.
        Boolean? isEnabled = this.EnableExpression.Evaluate();
        this.IsEnabled = (isEnabled.HasValue && isEnabled.Value);
        if (property == this.enableExpressionProperty_)
        {
            return;
        }

        // Remembers the last property the expression reported; DeleteEnableExpression clears it.
        this.enableExpressionProperty_ = property;
    }

    protected override void OnNodeValueChanged(INode node, IProperty property, PropertyValue value)
    {
        base.OnNodeValueChanged(node, property, value);
        // Value changes from any node are filtered down to the property the expression watches,
        // and only those trigger a re-evaluation.
        if (this.EnableExpression != null && property == this.EnableExpression.Property)
        {
            Boolean? isEnabled = this.EnableExpression.Evaluate();
            this.IsEnabled = (isEnabled.HasValue && isEnabled.Value);
        }
    }

    public String Label
    {
        get => this.label_;
        set
        {
            if (value == this.label_)
            {
                return;
            }

            this.label_ = value;
            // Each change is written straight to the Label attribute.
            this.Model.SetAttribute(LabelXName, value);
            this.RaisePropertyChanged(nameof(this.Label));
        }
    }

    public EventHandlerSection EventHandlerSection { get; }

    public abstract NameValueClass<ButtonType>[] TypesList { get; }
}
