/*
 * Base view model for one controller. It connects its node model, writes the Model attribute on
 * new elements, and then adds fixed children in order: pages, modules, an event handler section
 * with a single PowerOn handler, and an event handler selector list. Most list properties forward
 * to the module container, so ports, connections, properties, actions and timers are reached
 * through it. Selection code links tree selection to SelectedEventHandler, which may only hold a
 * handler the selector list contains. Subclasses supply the XML name and check the descriptor
 * family.
 */
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Models;
using Scripting.Controllers;
using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Controllers;

[DisplayName("")]
internal class ControllerDocument :
    ComponentBase,
    IControlNode,
    IHaveEventHandlers,
    IFocusNode,
    IEditorNode
{
    private const string MyDefaultName = "Unnamed";

    // ReSharper disable once ConvertToConstant.Local
    private static readonly XName ModelXName = "Model";

    public static XName GetModelXName() => ModelXName;

    public static string GetDefaultName() => MyDefaultName;
    private const string MyFallbackName = "Unnamed";
    /// <summary>
    /// These names are passed to the EventHandlerSection, and GetPowerOn reads index 0 on the basis
    /// that PowerOn is the only name here.
    /// </summary>
    private static readonly string[] EventHandlerNames = { "PowerOn" };

    private readonly EventHandlerSelectorList eventHandlerSelectorList_;
    private EventHandlerDocument? selectedEventHandler_;

    protected ControllerDocument(ControllerContainer parent, NodeModel parentModel, ControllerDesc controllerDesc,
        XName xname, XElement? element, string name = MyDefaultName) :
        base(new NodeModel(xname, element), parent, name)
    {
        Model.InitAndConnect(this, parentModel);

        ControllerDesc = controllerDesc;
        // Only a new element gets the Model attribute written. A loaded element keeps the value
        // ControllerContainer read to choose its descriptor.
        if (Model.IsNewElement)
        {
            Model.DefineAttribute(ModelXName, controllerDesc.Model, true);
        }

        PageContainer = new PageContainer(this, Model, Model.GetChildElement(Controllers.PageContainer.GetXName()));
        // When no pages were loaded from the element, a startup page is created before the
        // container is added.
        if (PageContainer.ChildCount == 0)
            PageContainer.CreateStartupPage();
        AddChild(PageContainer);

        ModuleOuterContainer = new ModuleOuterContainer(this, Model);
        AddChild(ModuleOuterContainer);

        EventHandlerSection = new EventHandlerSection(this, Model, Model.GetChildElement(Scripting.EventHandlerSection.GetXName()), EventHandlerNames);
        AddChild(EventHandlerSection);

        AddChild(eventHandlerSelectorList_ = new EventHandlerSelectorList(this));
    }

    public ControllerDesc ControllerDesc { get; }

    /// <summary>
    /// For example, the name "Pump" with a descriptor Title of "X" gives "Pump [X]".
    /// </summary>
    protected override string CalculateExtendedName(string name) => name + " [" + ControllerDesc.Title + "]";

    public PageContainer PageContainer { get; }
    public IReadOnlyList<PageDocument> Pages => PageContainer.Pages;

    public ModuleOuterContainer ModuleOuterContainer { get; }
    public IReadOnlyList<INode> ModuleContainersOrModules => ModuleOuterContainer.ModuleContainersOrModules;
    public IReadOnlyList<INode> Settings => ModuleOuterContainer.SettingsModules.Settings;
    public ButtonSettings? ButtonsSettings => ModuleOuterContainer.SettingsModules.ButtonSettings;
    public EthernetSettings? EthernetSettings => ModuleOuterContainer.SettingsModules.EthernetSettings;
    
    /// <summary>
    /// These three can be null because the module container's port and connection containers are
    /// nullable, and a missing container gives null rather than an empty list.
    /// </summary>
    public IReadOnlyList<IOPortDocument>? IOPorts => ModuleOuterContainer.IOPortContainer?.Ports;
    public IReadOnlyList<SerialConnection>? SerialConnections => ModuleOuterContainer.SerialConnectionContainer?.Connections;
    public IReadOnlyList<EthernetConnection>? EthernetConnections => ModuleOuterContainer.EthernetConnectionContainer?.Connections;

    
    public IReadOnlyList<ControllerProperty> Properties => ModuleOuterContainer.PropertyContainer.Properties;
    public IReadOnlyList<ControllerAction> Actions => ModuleOuterContainer.ActionContainer.Actions;
    public IReadOnlyList<PropertyListener> PropertyListeners => ModuleOuterContainer.PropertyListenerContainer.Listeners;
    public IReadOnlyList<TimerDocument> Timers => ModuleOuterContainer.TimerContainer.Timers;

    // IControl Node
    public IEnumerable<IElement> GetElements() => Properties.Concat<IElement>(Actions);
    public IEnumerable<IProperty> GetProperties() => Properties;
    public IEnumerable<IAction> GetActions() => Actions;

    // IHaveEventHandlers Node
    public EventHandlerSection EventHandlerSection { get; }

    /// <summary>
    /// Relies on the section listing handlers in the order of EventHandlerNames, whose first entry
    /// is PowerOn.
    /// </summary>
    public EventHandlerDocument GetPowerOn() => EventHandlerSection.EventHandlers[0];


    // Promote events to the __front__.
    protected override void OnNodeSelected(INode selection, INode? previousSelection)
    {
        base.OnNodeSelected(selection, previousSelection);
        // Only handlers already in the selector list are promoted, so selecting any other node
        // leaves SelectedEventHandler unchanged and cannot make the setter throw.
        if (selection is EventHandlerDocument document && eventHandlerSelectorList_.Contains(document))
            SelectedEventHandler = document;
    }

    public IReadOnlyList<EventHandlerSelectorList.ItemBase> EventHandlerSelectorList => eventHandlerSelectorList_.AsReadOnly();

    public EventHandlerDocument? SelectedEventHandler
    {
        get => selectedEventHandler_;
        set
        {
            if (value == selectedEventHandler_)
                return;
            // Null clears the selection without a check. A handler that is missing from the list
            // forces a rebuild first, and an ArgumentException follows only if it is still absent.
            if (value is not null && !eventHandlerSelectorList_.Contains(value))
            {
                eventHandlerSelectorList_.ForceBuild();
                if (!eventHandlerSelectorList_.Contains(value))
                    throw new ArgumentException();
            }
            selectedEventHandler_ = value;
            RaisePropertyChanged();
        }
    }

    #region IFocusNode

    /// <summary>
    /// Returns the selected page, or the controller itself when no page is selected.
    /// </summary>
    INode IFocusNode.PromoteToFront() => PageContainer.SelectedChild ?? (INode)this;

    void IFocusNode.BringToFront(INode node)
    {
        if (node is EventHandlerDocument eventHandlerDocument)
        {
            SelectedEventHandler = eventHandlerDocument;
        }
        else if (node is IHaveEventHandlers component)
        {
            var section = component.EventHandlerSection;
            // A component with an empty section leaves the selection alone. Otherwise its selected
            // handler wins, or its first handler when none is selected.
            if (section.ChildCount != 0)
                SelectedEventHandler = section.SelectedChild ?? section.EventHandlers[0];
        }
    }
    #endregion

    #region Selection Collapsing
    public override void OnChildIsSelectedChanged(INode child, bool isSelected)
    {
        // Does not call the base implementation, so the only effect is to throw when the node is
        // not a direct child.
        if (!GetChildren().Contains(child))
            throw new InvalidOperationException();
    }
    #endregion
    
}
