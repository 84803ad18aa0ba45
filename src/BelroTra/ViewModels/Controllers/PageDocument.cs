/*
 * Represents one controller page: a default flag, a button container sized to the controller's
 * description, and an event handler section with "Show" and "Hide" handlers. The constructor
 * reconciles the stored buttons with ControllerDesc: it creates missing buttons, replaces wrong
 * types, optionally places a rotary after the buttons and trims any extras. The default page
 * cannot be deleted, so changing DefaultPage also raises UserCanDelete. The Show and Hide handlers
 * are read by position, matching the order of EventHandlerNames.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.ViewModels.Scripting;

using Scripting.Controllers;

namespace BelroTra.ViewModels.Controllers;

/// <summary>
/// If a message needs to be sent based off an event it should contain a handler for the event. The handler
/// can send the initial message to start the operation and it can handle any response messages.
/// </summary>
[DisplayName("Page")]
internal class PageDocument:
    ComponentBase, IHaveEventHandlers, IFocusNode
{
    #region XML support

    private static readonly XName MyXName = "Page";

    private static readonly XName DefaultFlagXName = "Default";

    public static XName GetXName()
    {
        return MyXName;
    }

    #endregion

    #region Constructors

    private static readonly string MyDefaultName = "Unnamed";

    public static string GetDefaultName()
    {
        return MyDefaultName;
    }

    private static readonly string MyStartupName = "Startup";

    public static string GetStartupName()
    {
        return MyStartupName;
    }

    public PageDocument(PageContainer parent, NodeModel parentModel, string name)
        : this(parent, parentModel, name, null)
    {
    }

    /// <summary>
    /// A page loaded from XML gets "Unnamed" as its fallback name.
    /// </summary>
    public PageDocument(PageContainer parent, NodeModel parentModel, XElement? element = null)
        : this(parent, parentModel, MyDefaultName, element)
    {
    }

    /// <summary>
    /// The order matters: GetShowEventHandler reads index 0 and GetHideEventHandler reads index 1.
    /// </summary>
    private static readonly string[] EventHandlerNames =
        {
            "Show", "Hide"
        };

    private PageDocument(PageContainer parent, NodeModel parentModel,
        string defaultName, XElement? element)
        : base(new NodeModel(MyXName, element), parent, defaultName)
    {
        Model.InitAndConnect(this, parentModel);

        // The page's grandparent is cast to ControllerDocument, so a page must sit in a
        // PageContainer under a controller.
        ControllerDesc desc = ((ControllerDocument)parent.Parent).ControllerDesc;
        defaultPage_ = Model.DefineAttributeSetDefault(DefaultFlagXName, false);

        // Work the buttons since they vary in number and type.
        ButtonContainer = new ButtonContainer(this, Model,
            Model.GetChildElement(ButtonContainer.GetXName()));
        // Missing positions get a new button, and a stored button that is not a CoreButtonDocument
        // is replaced with a Basic one. With ButtonCount 4 and two stored buttons, indices 2 and 3
        // are created.
        for (int i = 0; i < desc.ButtonCount; ++i)
        {
            if (i >= ButtonContainer.ChildCount)
            {
                ButtonContainer.CreateButton(i);
                continue;
            }

            ButtonDocument button = ButtonContainer.Children[i];
            if (button is CoreButtonDocument)
                continue;

            ButtonContainer.ReplaceButton(button, ButtonType.Basic);
        }

        // The rotary always takes the slot right after the last regular button, at index
        // ButtonCount.
        if (desc.Rotary)
        {
            int index = desc.ButtonCount;
            if (index >= ButtonContainer.ChildCount)
                ButtonContainer.CreateRotary(index);
            else
            {
                ButtonDocument button = ButtonContainer.Children[index];
                if (button is not RotaryButtonBase)
                    ButtonContainer.ReplaceButton(button, ButtonType.BasicRotary);
            }
        }
        // With 4 buttons plus a rotary the count is 5, and anything beyond that is removed from
        // the end.
        int count = desc.ButtonCount + (desc.Rotary ? 1 : 0);
        while (ButtonContainer.ChildCount > count)
            ButtonContainer.RemoveChildAt(ButtonContainer.ChildCount - 1);
        AddChild(ButtonContainer);

        EventHandlerSection = new EventHandlerSection(this, Model,
            Model.GetChildElement(EventHandlerSection.GetXName()), EventHandlerNames);
        AddChild(EventHandlerSection);
    }

    #endregion

    public ControllerDocument Controller
    {
        get
        {
            return (ControllerDocument)Parent.Parent;
        }
    }

    public override bool UserCanDelete
    {
        get
        {
            return !DefaultPage;
        }
    }

    private bool defaultPage_;

    public bool DefaultPage
    {
        get
        {
            return defaultPage_;
        }
        set
        {
            if (value == defaultPage_)
                return;

            defaultPage_ = value;
            Model.SetAttributeClearOnDefault(DefaultFlagXName, value);
            RaisePropertyChanged("DefaultPage");
            // UserCanDelete is derived from DefaultPage, so both notifications are needed.
            RaisePropertyChanged("UserCanDelete");
        }
    }

    public ButtonContainer ButtonContainer
    {
        get;
    }

    public IReadOnlyList<ButtonDocument> Buttons
    {
        get
        {
            return ButtonContainer.Buttons;
        }
    }

    INode IFocusNode.PromoteToFront()
    {
        ButtonDocument? button = ButtonContainer.SelectedChild;
        // Focus goes to the selected button when there is one, otherwise to the page itself.
        return button != null ? button : this;
    }

    void IFocusNode.BringToFront(INode node)
    {
    }

    public EventHandlerSection EventHandlerSection
    {
        get;
    }

    public EventHandlerDocument GetShowEventHandler()
    {
        return EventHandlerSection.EventHandlers[0];
    }

    public EventHandlerDocument GetHideEventHandler()
    {
        return EventHandlerSection.EventHandlers[1];
    }
}
