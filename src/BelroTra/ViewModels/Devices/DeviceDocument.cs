/*
 * Abstract base for a device node. It wraps the DeviceDriver it was built with, exposes that
 * driver's properties and actions as adapters, and saves the model name and port as XML
 * attributes. The static Create overloads pick the Serial, Ethernet or infrared subclass, either
 * from a DeviceKey's port or from the Port attribute of a saved element. Subclasses provide the
 * clone seed that the container uses to carry state into a replacement document when a driver is
 * updated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Devices
{
    internal abstract class DeviceDocument : ComponentBase, IControlNode, IDocumentNode, ISupportRename
    {
        public static readonly XName MyXName = "Device";
        private static readonly XName ModelXName = "Model";
        private static readonly XName PortXName = "Port";

        /// <summary>
        /// Text values written to the Port attribute, and compared against it when a device is
        /// loaded.
        /// </summary>
        private static readonly string SerialPort = "Serial";
        private static readonly string EthernetPort = "Ethernet";
        private static readonly string InfraRedPort = "IR";

        public abstract DeviceDocumentCloneSeed GetCloneSeed();
        public abstract void Clone(DeviceDocumentCloneSeed cloneSeed);

        public const string MyDefaultName = "Unnamed";

        public static DeviceDocument Create(DeviceContainer parent, Models.NodeModel parentModel, string name, DeviceKey model)
        {
            // A port other than the three known ones throws.
            DeviceDocument device = model.Port switch
                                    {
                                        PhysicalPort.Serial  => SerialDeviceDocument.Create(parent, parentModel, name, model),
                                        PhysicalPort.Ethernet => EthernetDeviceDocument.Create(parent, parentModel, name, model),
                                        PhysicalPort.InfraRed => InfraRedDeviceDocument.Create(parent, parentModel, name, model),
                                        _ => throw new InvalidOperationException()
                                    };
            return device;
        }

        public static DeviceDocument Create(DeviceContainer parent, Models.NodeModel parentModel, XElement element)
        {
            // Without a Port attribute the element loads as a serial device. Any unrecognized port
            // text also falls back to serial below.
            if (element.Attribute(PortXName) is not { Value: { } portText })
                return SerialDeviceDocument.Create(parent, parentModel, element);

            if (portText == EthernetPort)
                return EthernetDeviceDocument.Create(parent, parentModel, element);

            if (portText == InfraRedPort)
                return InfraRedDeviceDocument.Create(parent, parentModel, element);

            return SerialDeviceDocument.Create(parent, parentModel, element);
        }

        /// <summary>
        /// Ensures a subclass is only built from a key for its own port.
        /// </summary>
        protected static DeviceDriver GetDriver(DeviceKey deviceKey, PhysicalPort assertPort)
        {
            if (deviceKey.Port != assertPort)
                throw new ArgumentException(nameof(deviceKey));

            return DeviceDriverLibrary.Instance.GetDeviceDriver(deviceKey);
        }

        protected static DeviceDriver GetDriver(XElement element, PhysicalPort port)
        {
            // The model name read from the element may be null. It is paired with the port given
            // by the calling subclass.
            string? model = ModelBase.GetAttributeValue(element, ModelXName);
            var deviceKey = new DeviceKey(model, port);
            return DeviceDriverLibrary.Instance.GetDeviceDriver(deviceKey);
        }

        protected DeviceDocument(IContainerNode parent, Models.NodeModel parentModel, string defaultName, DeviceDriver driver, XElement element)
           : base(new Models.NodeModel(MyXName, element), parent, defaultName)
        {
            // The node model is connected before the attributes are defined further down.
            Model.InitAndConnect(this, parentModel);

            Driver = driver;

            var elements = new List<IElement>();
            // Each driver element becomes one adapter, in driver order. An element that is neither
            // a property nor an action throws.
            foreach (IDeviceElement driverElement in driver.Elements)
            {
                if (driverElement is DeviceProperty driverProperty)
                    elements.Add(new DevicePropertyAdapter(this, driverProperty));
                else if (driverElement is DeviceAction driverAction)
                    elements.Add(new DeviceActionAdapter(this, driverAction));
                else
                    throw new NotImplementedException();
            }

            elements_ = elements.ToImmutableArray();

            // Writing the model name and port lets Create(element) pick the same subclass and
            // driver on reload.
            Model.DefineAttribute(ModelXName, driver.Description.Name);
            
            Model.DefineAttribute(PortXName, 
                                         driver.Description.Port switch
                                         {
                                             PhysicalPort.Serial  => SerialPort,
                                             PhysicalPort.Ethernet => EthernetPort,
                                             PhysicalPort.InfraRed => InfraRedPort,
                                             _ => throw new InvalidOperationException()
                                         });
        }

        public DeviceDriver Driver { get; }

        public string DriverModelShortcut => Driver.Description.Model;

        /// <summary>
        /// A device named "Lamp" whose driver description is named "X" shows as "Lamp [X]".
        /// </summary>
        protected override string CalculateExtendedName(string name) => $"{name} [{Driver.Description.Name}]";

        /// <summary>
        /// Compares the driver this document holds with the library's current driver for the same
        /// key. A different source file or different signature bytes count as updated.
        /// </summary>
        public bool GetIsDriverUpdated()
        {
            var library = DeviceDriverLibrary.Instance;

            DeviceKey deviceKey = Driver.Description.Key;
            var currentDriver = library.GetDeviceDriver(deviceKey);

            return Driver.SourceFilePath != currentDriver.SourceFilePath ||
                   !Driver.SourceSignature.SequenceEqual(currentDriver.SourceSignature);
        }

        public bool IsConnected
        {
            get => isConnected_;
            protected set
            {
                // A change is announced only when the value actually differs.
                if (value == isConnected_)
                    return;
                isConnected_ = value;
                RaisePropertyChanged(nameof(IsConnected));
            }
        }

        private bool isConnected_;

        #region IControlNode

        /// <summary>
        /// Fixed at construction. When a driver changes, the container replaces the whole document
        /// rather than these adapters.
        /// </summary>
        private readonly ImmutableArray<IElement> elements_;

        public IEnumerable<IElement> GetElements() => elements_;

        /// <summary>
        /// The explicit interface members and the typed public methods filter the same array.
        /// </summary>
        IEnumerable<IProperty> IControlNode.GetProperties() => elements_.OfType<IProperty>();

        public IEnumerable<DevicePropertyAdapter> GetProperties() => elements_.OfType<DevicePropertyAdapter>();

        IEnumerable<IAction> IControlNode.GetActions() => elements_.OfType<IAction>();

        public IEnumerable<DeviceActionAdapter> GetActions() => elements_.OfType<DeviceActionAdapter>();

        #endregion
    }

    /// <summary>
    /// Empty base for the state snapshot each subclass captures in GetCloneSeed and restores in
    /// Clone.
    /// </summary>
    internal abstract class DeviceDocumentCloneSeed
    {
    }
}
