/*
 * Builds and holds the solution's non-controller editor nodes as one tree section. Initialise must
 * run once after construction: it creates the style library from the model's matching child
 * element, the programmer, an optional driver manager, the control node manager with its device
 * container, and the status node, then adds them as children. Each accessor throws
 * InvalidOperationException until Initialise has set its value. The controller container is
 * reached through the control node manager but is not added as a child here.
 */
using System.Collections.Generic;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using System;

namespace BelroTra.ViewModels;

internal class SecondaryEditorContainer : SectionNode<IEditorNode>
{
    private const string MyTitle = "Secondary Editors";

    private ControlNodeManager controlNodeManager_;
    private DriverManager driverManager_;
    /// <summary>
    /// Kept apart from driverManager_ because null is a valid DriverManager once Initialise has run
    /// with the driver developer option off; the flag lets the getter tell "not initialised" from
    /// "absent".
    /// </summary>
    private bool driverManagerSet_;
    private DeviceContainer deviceContainer_;
    private StyleLibrary styleLibrary_;
    private Programmer programmer_;
    private SolutionStatus status_;

    public SecondaryEditorContainer(SolutionDocument parent, NodeModel parentModel)
        : base(parentModel, parent, MyTitle)
    {
    }


    public void Initialise()
    {
        // controlNodeManager_ doubles as the initialised marker, so a second call throws instead
        // of rebuilding and re-adding children.
        if (controlNodeManager_ is not null)
            throw new InvalidOperationException();

        var solution = (SolutionDocument)Parent;
        var options = solution.Options;
        var parentModel = Model;
        var styleLibraryModal = parentModel.GetChildElement(StyleLibrary.MyXName);

        StyleLibrary = new StyleLibrary(this, parentModel, styleLibraryModal);
        Programmer = new Programmer(this);
        DriverManager = options.DriverDeveloper ? new DriverManager(this) : null;

        controlNodeManager_ = new ControlNodeManager(solution, parentModel, this, parentModel);
        DeviceContainer = controlNodeManager_.DeviceContainer;
        Status = new SolutionStatus(this);

        // The order of these AddChild calls is the order of SecondaryEditors: status, style
        // library, driver manager when present, devices, programmer.
        AddChild(Status);
        AddChild(StyleLibrary);

        if (DriverManager is not null)
            AddChild(DriverManager);

        AddChild(DeviceContainer);
        AddChild(Programmer);
    }

    public IReadOnlyList<IEditorNode> SecondaryEditors
        => Children;

    public Programmer Programmer
    {
        get => programmer_ ?? throw new InvalidOperationException();
        private set => programmer_ = value;
    }

    public DriverManager DriverManager
    {
        get => !driverManagerSet_ ? throw new InvalidOperationException() : driverManager_;
        private set
        {
            driverManager_ = value;
            driverManagerSet_ = true;
        }
    }

    public DeviceContainer DeviceContainer
    {
        get => deviceContainer_ ?? throw new InvalidOperationException();
        private set => deviceContainer_ = value;
    }

    public StyleLibrary StyleLibrary
    {
        get => styleLibrary_ ?? throw new InvalidOperationException();
        private set => styleLibrary_ = value;
    }

    public SolutionStatus Status
    {
        get => status_ ?? throw new InvalidOperationException();
        private set => status_ = value;
    }

    public ControlNodeManager GetControlNodeManager()
        => controlNodeManager_ ?? throw new InvalidOperationException();

    public ControllerContainer GetControllerContainer()
        => GetControlNodeManager().ControllerContainer;
}
