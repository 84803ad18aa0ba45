/*
 * Builds a controller's "Modules" section on the controller's own model. The settings, property,
 * action, listener and timer containers are always created. The IO port, serial and Ethernet
 * containers are created only when the controller's description calls for them, so those three
 * properties can be null. Each container is given the child element found under its own XName. The
 * children are added in a fixed order, which is the order ModuleContainersOrModules returns.
 */
using System.Collections.Generic;
using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    class ModuleOuterContainer : SectionNode<INode>
    {
        public ModuleOuterContainer(ControllerDocument controller, NodeModel controllerModel)
            : base(controllerModel, controller, MyTitle)
        {
            // The description read here decides which of the optional containers exist.
            global::Scripting.Controllers.ControllerDesc desc = controller.ControllerDesc;

            // Create modules section
            SettingsModules = new SettingsModules(this, controller, controllerModel);
            AddChild(SettingsModules);

            // Create IO ports, if any
            if (desc.IOPortCount != 0)
            {
                // IOPortContainer then pads or trims its ports to desc.IOPortCount.
                IOPortContainer = new IOPortContainer(this, controller, controllerModel, controllerModel.GetChildElement(IOPortContainer.GetXName()));
                AddChild(IOPortContainer);
            }

            // Create serial connections, if any
            if (desc.SerialDeviceCount != 0)
            {
                // This is created only when SerialDeviceCount is not zero.
                SerialConnectionContainer = new SerialConnectionContainer(this, controller, controllerModel, controllerModel.GetChildElement(SerialConnectionContainer.GetXName()));
                AddChild(SerialConnectionContainer);
            }

            // Create ethernet connections, if any
            if (desc.Ethernet)
            {
                // Here the description gives a plain flag rather than a count.
                EthernetConnectionContainer = new EthernetConnectionContainer(this, controller, controllerModel, controllerModel.GetChildElement(EthernetConnectionContainer.GetXName()));
                AddChild(EthernetConnectionContainer);
            }

            // Create property container
            PropertyContainer = new ControllerPropertyContainer(this, controller, controllerModel, controllerModel.GetChildElement(ControllerPropertyContainer.GetXName()));
            AddChild(PropertyContainer);

            // Create action container
            ActionContainer = new ControllerActionContainer(this, controller, controllerModel, controllerModel.GetChildElement(ControllerActionContainer.GetXName()));
            AddChild(ActionContainer);

            // Create external property (watched properties) container
            PropertyListenerContainer = new PropertyListenerContainer(this, controller, controllerModel, controllerModel.GetChildElement(PropertyListenerContainer.GetXName()));
            AddChild(PropertyListenerContainer);

            // Create timer container
            TimerContainer = new TimerContainer(this, controller, controllerModel,  controllerModel.GetChildElement(TimerContainer.MyXName));
            // The timer container is found by its public MyXName field rather than a GetXName
            // method.
            AddChild(TimerContainer);
        }

        private const string MyTitle = "Modules";

        /// <summary>
        /// SettingsModules, IOPortContainer, SerialConnectionContainer,
        /// EthernetConnectionContainer, ControllerPropertyContainer, ControllerActionContainer,
        /// PropertyListenerContainer or TimerContainer.
        /// </summary>
        public IReadOnlyList<INode> ModuleContainersOrModules => Children;

        public SettingsModules SettingsModules { get; }

        /// <summary>
        /// This stays null when the description has no IO ports.
        /// </summary>
        public IOPortContainer IOPortContainer { get; set; }

        /// <summary>
        /// This stays null when the controller has no serial devices.
        /// </summary>
        public SerialConnectionContainer SerialConnectionContainer { get; }

        /// <summary>
        /// This stays null when desc.Ethernet is false.
        /// </summary>
        public EthernetConnectionContainer EthernetConnectionContainer { get; }

        public ControllerPropertyContainer PropertyContainer { get; }

        public ControllerActionContainer ActionContainer { get; }

        public PropertyListenerContainer PropertyListenerContainer { get; }

        public TimerContainer TimerContainer { get; }

        /// <summary>
        /// On the first selection, with no previous child, this returns the serial connection
        /// container, which is null when there are no serial devices. Later selections use the base
        /// behaviour.
        /// </summary>
        protected override INode? OnGetSelectedChild(INode? previousSelectedChild)
        {
            if (previousSelectedChild == null)
                return SerialConnectionContainer;
            return base.OnGetSelectedChild(previousSelectedChild);
        }
    }
}
