/*
 * Models one numbered serial port of a controller and whatever is attached to it, then builds the
 * full set of ports for a controller and groups its settings nodes. The attachment depends on the
 * port's mode: a serial device, up to two infrared devices, or a link to a port on another
 * controller. Attachments are saved as three attributes on the node's model: Mode, Devices (an
 * escaped name pair) and Port. On load the saved names are kept as text and resolved into
 * documents in OnLoaded; OnUnloaded turns them back into text and detaches them. Controller links
 * are kept two-sided: linking this port to another controller's port also makes that port point
 * back here. SerialConnectionContainer creates one connection per controller port and pads or
 * trims the saved list to match.
 */
using Microsoft.Win32;
using Scripting.Controllers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Controllers.Modules
{
    /// <summary>
    /// Port is one-based and fixed. The mode decides which slots are live: Serial uses
    /// serialDevice_; InfraRed uses infraRedDevice0_ and infraRedDevice1_; Mixed uses serialDevice_
    /// plus infraRedDevice1_; NebulaMesh uses controller_ and controllerPort_.
    /// </summary>
    [DisplayName("Serial Connection")]
    class SerialConnection : NodeBase, IDocumentNode
    {
        private static readonly XName MyXName = "Connection";
        /// <summary>
        /// Holds the SerialConnectionMode name as text.
        /// </summary>
        private static readonly XName ModeXName = "Mode";
        /// <summary>
        /// Holds the encoded name pair produced by EncodeDeviceNamePair, or a single controller
        /// name in NebulaMesh mode.
        /// </summary>
        private static readonly XName DevicesXName = "Devices";
        /// <summary>
        /// Holds the peer controller's port number for a NebulaMesh link; the attribute is cleared
        /// when the port is 0.
        /// </summary>
        private static readonly XName PortXName = "Port";

        #region Outer
        
        /// <summary>
        /// Hides the base GetXName; SerialConnectionContainer.Create compares child element names
        /// against it.
        /// </summary>
        public static new XName GetXName() => MyXName;

        #endregion

        #region Construction

        /// <summary>
        /// Port must be assigned before ModeList is read, because ModeList reads Port and the
        /// parent controller's family. If the saved mode text does not parse, Enum.TryParse leaves
        /// mode_ at the enum's default value, and the ModeList check then decides whether it is
        /// kept.
        /// </summary>
        public SerialConnection(SerialConnectionContainer parent, NodeModel parentModel, int port, 
            XElement element = null) : base(new NodeModel(MyXName, element), parent, GetPortName(port))
        {
            Model.InitAndConnect(this, parentModel);
            Port = port;

            // Load processing is separated. see OnLoaded()
            Enum.TryParse(Model.DefineAttributeSetDefault(ModeXName, SerialConnectionMode.Serial.ToString()),
                out mode_);

            // Falls back to Serial, which is the first entry of both mode lists. For example, a
            // saved InfraRed mode on port 2 of a KC controller is replaced, because KC ports 1–4
            // only allow Serial and NebulaMesh.
            if (!ModeList.Contains(mode_))
            {
                mode_ = ModeList[0];
            }

            // The device names are kept as raw encoded text here and are only turned into document
            // references in OnLoaded.
            deviceNames_ = Model.DefineAttributeSetDefault(DevicesXName);
            // A value of 0 means that no peer port was saved.
            devicePort_ = Model.DefineAttributeSetDefault(PortXName, 0);
        }

        #endregion

        #region Data Transfer
        
        /// <summary>
        /// The controller that owns this port. In a NebulaMesh link it is what the peer connection
        /// must point back to.
        /// </summary>
        public ControllerDocument ParentController => this.GetAncestor<ControllerDocument>();

        /// <summary>
        /// Ports come from the controller description, so the user cannot delete them individually.
        /// </summary>
        public override bool UserCanDelete => false;

        /// <summary>
        /// perform connection restoration once the document is fully loaded.
        /// </summary>
        protected override void OnLoaded(SolutionDocument solution)
        {
            base.OnLoaded(solution);

            // A null deviceNames_ means nothing was saved, or that the names have already been
            // resolved.
            string encodedName = deviceNames_;
            if (encodedName == null)
            {
                return;
            }

            // Cleared before resolving, so the saved names are applied only once for each load.
            deviceNames_ = null;
            // For example, "Printer+Remote" decodes to ("Printer", "Remote") and "+Remote" decodes
            // to (null, "Remote").
            var (name0, name1) = DecodeDeviceNamePair(encodedName);

            if (name0 == null && name1 == null)
            {
                return;
            }
            
            // In these modes name0 is the serial device. Devices are attached with updateModel
            // false because the attribute already holds these names.
            if (mode_ == SerialConnectionMode.Serial || mode_ == SerialConnectionMode.Mixed)
            {
                if (name0 != null)
                {
                    SerialDeviceDocument device = Solution.GetDevices<SerialDeviceDocument>().FirstOrDefault(d => d.Name == name0);
                    if (device != null)
                    {
                        SetSerialDevice(device, false);
                    }
                }
            }

            if (mode_ == SerialConnectionMode.InfraRed || mode_ == SerialConnectionMode.Mixed)
            {
                IEnumerable<InfraRedDeviceDocument> devices = Solution.GetDevices<InfraRedDeviceDocument>();

                if (name0 != null)
                {
                    InfraRedDeviceDocument device = devices.FirstOrDefault(d => d.Name == name0);
                    if (device != null)
                    {
                        SetInfraRedDevice(false, device, false);
                    }
                }

                // name1 is always the alternate infrared slot. In Mixed mode it sits next to the
                // serial device.
                if (name1 != null)
                {
                    InfraRedDeviceDocument device = devices.FirstOrDefault(d => d.Name == name1);
                    if (device != null)
                    {
                        SetInfraRedDevice(true, device, false);
                    }
                }
            }

            // In NebulaMesh mode name0 is the peer controller and devicePort_ is its one-based
            // port. The range check is needed because GetSerialConnection indexes port − 1; a
            // controller without a SerialConnections list is skipped.
            if (mode_ == SerialConnectionMode.NebulaMesh && name0 != null)
            {
                ControllerDocument controller = Solution.Controllers.FirstOrDefault(d => d.Name == name0);
                if (controller != null)
                {
                    IReadOnlyList<SerialConnection> controllerNodes = controller.SerialConnections;
                    if (controllerNodes != null && devicePort_ != 0 && devicePort_ <= controllerNodes.Count)
                    {
                        // Passing the port explicitly keeps the saved one instead of choosing a
                        // new one. With updateModel false the attribute is left as it is, but the
                        // peer connection is still linked back.
                        SetController(controller, devicePort_, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Does the reverse of OnLoaded. It stores the current attachments as text so a later
        /// OnLoaded can restore them, then detaches them with updateModel false so the saved
        /// attributes keep the names.
        /// </summary>
        protected override void OnUnloaded (SolutionDocument solution)
        {
            base.OnUnloaded (solution);
            
            IControlNode device0 = Device0;
            IControlNode device1 = Device1;
            if (device0 == null && device1 == null)
            {
                return;
            }
            
            deviceNames_ = EncodeDeviceNamePair (device0?.Name, device1?.Name);
            // controllerPort_ is 0 unless a controller link exists, so devicePort_ carries a port
            // only for NebulaMesh.
            devicePort_ = controllerPort_;
            
            if (Device0 != null)
            {
                SetDevice0(null, false);
            }

            if (Device1 != null)
            {
                SetDevice1(null, false);
            }
        }
        
        /// <summary>
        /// A removed document that was attached here is detached with updateModel true, so the
        /// Devices attribute no longer names it.
        /// </summary>
        protected override void OnNodeRemoved (INode node)
        {
            base.OnNodeRemoved (node);
            
            if (Device0 == node)
            {
                SetDevice0(null);
            }

            if (Device1 == node)
            {
                SetDevice1(null);
            }
        }
        
        /// <summary>
        /// When an attached document is renamed, the Devices attribute is re-encoded with the
        /// current names so the saved reference follows the rename. The cached extended name is
        /// dropped as well.
        /// </summary>
        protected override void OnNodeRenamed (INode node, string name, string previousName)
        {
            base.OnNodeRenamed (node, name, previousName);
            
            IControlNode device0 = Device0;
            IControlNode device1 = Device1;
            if (device0 == node || device1 == node)
            {
                Model.SetAttribute (DevicesXName, EncodeDeviceNamePair (device0?.Name, device1?.Name));
                ResetExtendedName();
            }
        }
        
        #endregion

        #region Settings

        #region Port
        
        public int Port {get;}
        
        #endregion

        #region Name
        
        public string PortName => Name;
        /// <summary>
        /// For example, port 3 gives "Port 3".
        /// </summary>
        private static string GetPortName(int port) => $"Port {port}";

        /// <summary>
        /// Built lazily and cached; ResetExtendedName clears the cache whenever an attachment
        /// changes.
        /// </summary>
        public override string ExtendedName => extendedName_ ?? (extendedName_ = GetExtendedName());
        
        /// <summary>
        /// Examples: "Port 3 → Printer"; "Port 3 → Printer/ Remote" in Mixed mode; "Port 3 → /
        /// Remote" when only the alternate infrared slot is used; "Port 1 → Main (Port 2)" for a
        /// controller link to port 2.
        /// </summary>
        private string GetExtendedName()
        {
            IControlNode device0 = Device0;
            IControlNode device1 = Device1;

            if (device0 == null)
            {
                if (device1 == null)
                {
                    return Name;
                }

                return Name + " → / " + device1.Name;
            }

            if (device0 is ControllerDocument)
            {
                if (device1 == null)
                {
                    return Name + " → " + device0.Name + " (Port " + ControllerPort + ")";
                }

                return Name + " → " + device0.Name + " (Port " + ControllerPort + ")/ " + device1.Name;
            }

            if (device1 == null)
            {
                return Name + " → " + device0.Name;
            }

            return Name + " → " + device0.Name + "/ " + device1.Name;
        }

        /// <summary>
        /// The cache is cleared before the notification so that bound views reading ExtendedName
        /// get a freshly built string.
        /// </summary>
        private void ResetExtendedName()
        {
            extendedName_ = null;
            RaisePropertyChanged(nameof(ExtendedName));
        }
        
        #endregion

        #region General
        
        /// <summary>
        /// Saved encoded names that are waiting for OnLoaded, or that were written back by
        /// OnUnloaded.
        /// </summary>
        private string deviceNames_;
        /// <summary>
        /// Saved peer port that is waiting for OnLoaded; 0 means none.
        /// </summary>
        private int devicePort_;
        private string extendedName_;
        /// <summary>
        /// Caches the port-number lists by port count at index count − 1, so counts from 1 to 8 can
        /// be held.
        /// </summary>
        private readonly List<int>[] controllerPorts_ = new List<int>[8];
        
        /// <summary>
        /// The selectable port numbers (1..count) of the linked controller. It stays empty until a
        /// controller is first linked.
        /// </summary>
        public IReadOnlyList<int> ControllerPorts { get; private set; } = Array.Empty<int>();
        #endregion

        #region Mode
        
        private SerialConnectionMode mode_;
        /// <summary>
        /// When the mode changes, the slots the new mode does not use are detached before mode_
        /// changes. The slot setters check the current Mode, and detaching also releases the
        /// device's or peer's back-reference. For example, going from InfraRed to Mixed clears
        /// infraRedDevice0_ but keeps infraRedDevice1_, which Mixed shows as Device1. Modes not in
        /// ModeList throw.
        /// </summary>
        public SerialConnectionMode Mode
        {
            get => mode_;
            set
            {
                if (value == mode_)
                {
                    return;
                }

                if (!ModeList.Contains (value))
                {
                    throw new InvalidOperationException ();
                }

                // Going from Mixed to Serial keeps serialDevice_, because both modes use it as
                // Device0.
                if (value == SerialConnectionMode.Serial)
                {
                    if (mode_ == SerialConnectionMode.InfraRed)
                    {
                        InfraRedDevice0 = null;
                    }

                    if (mode_ == SerialConnectionMode.InfraRed || mode_ == SerialConnectionMode.Mixed)
                    {
                        InfraRedDevice1 = null;
                    }

                    if (mode_ == SerialConnectionMode.NebulaMesh)
                    {
                        Controller = null;
                    }
                }
                else if (value == SerialConnectionMode.InfraRed)
                {
                    if (mode_ == SerialConnectionMode.Serial || mode_ == SerialConnectionMode.Mixed)
                    {
                        SerialDevice = null;
                    }
                    
                    if (mode_ == SerialConnectionMode.NebulaMesh)
                    {
                        Controller = null;
                    }
                }
                else if (value == SerialConnectionMode.Mixed)
                {
                    if (mode_ == SerialConnectionMode.InfraRed)
                    {
                        InfraRedDevice0 = null;
                    }
                    
                    if (mode_ == SerialConnectionMode.NebulaMesh)
                    {
                        Controller = null;
                    }
                }
                else if (value == SerialConnectionMode.NebulaMesh)
                {
                    if (mode_ == SerialConnectionMode.Serial || mode_ == SerialConnectionMode.Mixed)
                    {
                        SerialDevice = null;
                    }
                    
                    if (mode_ == SerialConnectionMode.InfraRed)
                    {
                        InfraRedDevice0 = null;
                    }

                    if (mode_ == SerialConnectionMode.InfraRed || mode_ == SerialConnectionMode.Mixed)
                    {
                        InfraRedDevice1 = null;
                    }
                }

                mode_ = value;
                // Written only after the old slots have been cleared, so a mode rejected above
                // leaves the attribute unchanged.
                Model.SetAttribute(ModeXName, mode_.ToString());
                RaisePropertyChanged(nameof(Mode));
            }
        }
        #endregion

        #region Devices
        
        #region Device0
        /// <summary>
        /// Device0 is the primary slot for the current mode: the serial device, infrared slot 0, or
        /// the linked controller.
        /// </summary>
        public IControlNode Device0
        {
            get
            {
                switch (Mode)
                {
                    case SerialConnectionMode.Serial:    return serialDevice_;
                    case SerialConnectionMode.InfraRed:  return infraRedDevice0_;
                    case SerialConnectionMode.Mixed:     return serialDevice_;
                    case SerialConnectionMode.NebulaMesh: return controller_;
                    default: throw new NotSupportedException();
                }
            }
            // The setter casts to the document type the mode expects, so passing a node of another
            // type throws InvalidCastException. Null is accepted and detaches the slot.
            set => SetDevice0(value);
        }

        private void SetDevice0(IControlNode device, bool updateModel = true)
        {
            switch (Mode)
            {
                case SerialConnectionMode.Serial:    SetSerialDevice((SerialDeviceDocument) device, updateModel); break;
                case SerialConnectionMode.InfraRed:  SetInfraRedDevice(false, (InfraRedDeviceDocument) device, updateModel); break;
                case SerialConnectionMode.Mixed:     SetSerialDevice((SerialDeviceDocument) device, updateModel); break;
                case SerialConnectionMode.NebulaMesh: SetController((ControllerDocument) device, null, updateModel); break;
                default: throw new NotSupportedException();
            }
        }
        #endregion
        
        #region Device1
        /// <summary>
        /// Device1 is always the alternate infrared slot, whatever the mode. Its setter goes
        /// through SetInfraRedDevice, which only accepts InfraRed or Mixed mode.
        /// </summary>
        public IControlNode Device1
        {
            get => infraRedDevice1_;
            set => SetDevice1(value);
        }
        
        private void SetDevice1(IControlNode device, bool updateModel = true)
        {
            SetInfraRedDevice(true, (InfraRedDeviceDocument)device, updateModel);
        }
        #endregion

        #region SerialDevice
        private SerialDeviceDocument serialDevice_;
        public SerialDeviceDocument SerialDevice
        {
            get => serialDevice_;
            set => SetSerialDevice(value);
        }
        
        /// <summary>
        /// Links both sides: this connection points to the device and the device's Connection
        /// points here. The equality check returns early, so if the device's Connection setter
        /// calls back with the same device, the call stops there.
        /// </summary>
        private void SetSerialDevice(SerialDeviceDocument device, bool updateModel = true)
        {
            if (Mode != SerialConnectionMode.Serial && Mode != SerialConnectionMode.Mixed)
            {
                throw new InvalidOperationException();
            }

            // update Model
            SerialDeviceDocument previousDevice = serialDevice_;
            if (device == previousDevice)
            {
                return;
            }

            serialDevice_ = device;
            if (updateModel)
            {
                // Device1's name is kept in the pair so a Mixed port keeps its infrared name. For
                // example, serial "Printer" and infrared "Remote" encode as "Printer+Remote".
                Model.SetAttribute(DevicesXName, EncodeDeviceNamePair(device?.Name, Device1?.Name));
            }

            // The old device is released only if it still points here, so a device that has
            // already moved to another connection is left alone.
            if (previousDevice?.Connection == this)
            {
                previousDevice.Connection = null;
            }

            if (device != null && device.Connection != this)
            {
                device.Connection = this;
            }

            RaisePropertyChanged(nameof(SerialDevice));
            RaisePropertyChanged(nameof(Device0));
            ResetExtendedName();
        }
        #endregion

        #region InfraRedDevice0
        /// <summary>
        /// get the SCB port number for the specific port.
        /// </summary>
        public int InfraRedPort0
        {
            // Maps ports 3 and 5 to 1 and ports 4 and 6 to 3; any other port throws.
            get
            {
                if (Port == 3 || Port == 5)
                {
                    return 1;
                }

                if (Port == 4 || Port == 6)
                {
                    return 3;
                }

                throw new InvalidOperationException();
            }
        }

        private InfraRedDeviceDocument infraRedDevice0_;
        public InfraRedDeviceDocument InfraRedDevice0
        {
            get => infraRedDevice0_;
            set => SetInfraRedDevice(false, value);
        }
        #endregion

        #region InfraRedDevice1
        /// <summary>
        /// get the SCB port number for the specific port.
        /// </summary>
        public int InfraRedPort1
        {
            // Maps ports 3 and 5 to 2 and ports 4 and 6 to 4; any other port throws. This is one
            // more than InfraRedPort0 for the same port.
            get
            {
                if (Port == 3 || Port == 5)
                {
                    return 2;
                }

                if (Port == 4 || Port == 6)
                {
                    return 4;
                }

                throw new InvalidOperationException();
            }
        }
        private InfraRedDeviceDocument infraRedDevice1_;
        public InfraRedDeviceDocument InfraRedDevice1
        {
            get => infraRedDevice1_;
            set => SetInfraRedDevice(true, value);
        }
        #endregion

        #region InfraRedSerialDevice_
        /// <summary>
        /// altPort false selects slot 0 (InfraRedDevice0); true selects slot 1 (InfraRedDevice1).
        /// </summary>
        internal InfraRedDeviceDocument GetInfraRedDevice(bool altPort)
        {
            if (!altPort)
            {
                return InfraRedDevice0;
            }
            else
            {
                return InfraRedDevice1;
            }
        }

        internal void SetInfraRedDevice(bool altPort, InfraRedDeviceDocument device)
        {
            SetInfraRedDevice(altPort, device, true);
        }
        
        internal void SetInfraRedDevice(bool altPort, InfraRedDeviceDocument device, bool updateModel)
        {
            // InfraRed mode accepts both slots, while Mixed mode accepts only the alternate slot
            // (altPort true). Every other case throws.
            if (Mode != SerialConnectionMode.InfraRed && (Mode != SerialConnectionMode.Mixed || !altPort))
            {
                throw new InvalidOperationException();
            }

            InfraRedDeviceDocument previousDevice = !altPort ? infraRedDevice0_ : infraRedDevice1_;
            if (device == previousDevice)
            {
                return;
            }

            if (!altPort)
            {
                infraRedDevice0_ = device;
            }
            else
            {
                infraRedDevice1_ = device;
            }

            if (updateModel)
            {
                // In Mixed mode Device0 is the serial device, so the pair saves the serial name
                // next to the infrared one.
                Model.SetAttribute (DevicesXName, EncodeDeviceNamePair (Device0?.Name, Device1?.Name));
            }
            
            // The old device is released only if it is still attached to this connection on the
            // same slot. A device already reassigned elsewhere keeps its new link.
            if (previousDevice != null && previousDevice.Connection == this && previousDevice.AlternativePort == altPort)
            {
                previousDevice.SetConnection (null, false);
            }

            if (device != null)
            {
                // SetConnection is called only when the device is not already on this connection
                // and slot, which avoids a redundant call.
                if (device.Connection != this || device.AlternativePort != altPort)
                {
                    device.SetConnection (this, altPort);
                }
            }

            if (!altPort)
            {
                RaisePropertyChanged(nameof(InfraRedDevice0));
                RaisePropertyChanged(nameof(Device0));
            }
            else
            {
                RaisePropertyChanged(nameof(InfraRedDevice1));
                RaisePropertyChanged(nameof(Device1));
            }
            
            ResetExtendedName();
        }
        #endregion

        #region Controller
        private ControllerDocument controller_;
        public ControllerDocument Controller
        {
            get => controller_;
            set => SetController (value);
        }
        
        private int controllerPort_;
        public int ControllerPort
        {
            get => controllerPort_;
            // Keeps the current controller and changes only the port, which takes the second
            // branch of the three-argument SetController.
            set => SetController (controller_, value);
        }

        internal void SetController(ControllerDocument controller)
        {
            // `default` here is a null int?, so no port is given: a new controller gets one chosen
            // by SelectNebulaMeshPort, and clearing the link gives port 0.
            SetController (controller, default, true);
        }
        
        internal void SetController(ControllerDocument controller, int port)
        {
            SetController (controller, port, true);
        }
        
        /// <summary>
        /// Has two branches: a different controller, or the same controller with an explicit new
        /// port. The link is kept two-sided. controller_ and controllerPort_ are set before the
        /// peer is touched, so when the peer links back, it finds this side already pointing at it
        /// and stops. Example: A port 1 links to B port 2, so B's port 2 calls SetController(A, 1),
        /// sees A port 1 pointing at (B, 2), and does not call back.
        /// </summary>
        private void SetController (ControllerDocument controller, int? port, bool updateModel)
        {
            if (Mode != SerialConnectionMode.NebulaMesh)
            {
                throw new InvalidOperationException();
            }
            
            ControllerDocument previousController = controller_;
            int previousControllerPort = controllerPort_;

            if (controller != previousController)
            {
                // set controller
                controller_ = controller;

                // select port, if none was given
                int newControllerPort = port.HasValue ? port.Value : 
                    controller != null ? SelectNebulaMeshPort (controller) :
                    0;

                // update port content
                if (newControllerPort != previousControllerPort)
                {
                    controllerPort_ = newControllerPort;
                }

                // data transfer
                if (updateModel)
                {
                    Model.SetAttribute (DevicesXName, EncodeDeviceName (controller?.Name));
                    // Port 0 means no link, so the attribute is removed rather than written as 0.
                    if (newControllerPort != 0) Model.SetAttribute (PortXName, newControllerPort);
                    else Model.ClearAttribute (PortXName);
                }

                // update connections
                if (previousController != null)
                {
                    SerialConnection otherConnection = GetSerialConnection (previousController, previousControllerPort);
                    // The old peer is released only if it still points back at this exact port.
                    // Because controller_ already holds the new value, the peer's own release does
                    // not reach back into this connection.
                    if (otherConnection.Controller == ParentController && otherConnection.ControllerPort == Port)
                    {
                        otherConnection.Controller = null;
                    }
                }

                if (controller != null)
                {
                    SerialConnection otherConnection = GetSerialConnection (controller, newControllerPort);
                    if (otherConnection.Controller != ParentController || otherConnection.ControllerPort != Port)
                    {
                        // A peer in another mode is switched to NebulaMesh first, which detaches
                        // its devices, because its SetController throws in any other mode.
                        if (otherConnection.Mode != SerialConnectionMode.NebulaMesh)
                        {
                            otherConnection.Mode = SerialConnectionMode.NebulaMesh;
                        }

                        otherConnection.SetController (ParentController, Port);
                    }
                }

                // raise events
                RaisePropertyChanged (nameof (Controller));
                RaisePropertyChanged (nameof (Device0));

                if (newControllerPort != previousControllerPort)
                {
                    RaisePropertyChanged (nameof (ControllerPort));
                }

                if (controller != null)
                {
                    // Fills the port choices for the new controller; clearing the link leaves the
                    // previous list in place.
                    SetControllerPorts(controller);
                }

                ResetExtendedName();
            }
            else if (port.HasValue)
            {
                // new port given
                int newControllerPort = port.Value;
                // An unchanged port does nothing, including raising events.
                if (newControllerPort == previousControllerPort)
                {
                    return;
                }

                // update data
                controllerPort_ = newControllerPort;
                if (updateModel)
                {
                    if (newControllerPort != 0) Model.SetAttribute (PortXName, newControllerPort);
                    else Model.ClearAttribute (PortXName);
                }

                // update connections
                if (controller != null)
                {
                    // old port
                    SerialConnection otherConnection = GetSerialConnection (controller, previousControllerPort);
                    if (otherConnection.Controller == ParentController && otherConnection.ControllerPort == Port)
                    {
                        otherConnection.Controller = null;
                    }

                    // new port
                    otherConnection = GetSerialConnection (controller, newControllerPort);
                    if (otherConnection.Controller != ParentController || otherConnection.ControllerPort != Port)
                    {
                        if (otherConnection.Mode != SerialConnectionMode.NebulaMesh)
                        {
                            otherConnection.Mode = SerialConnectionMode.NebulaMesh;
                        }
                        
                        otherConnection.SetController (ParentController, Port);
                    }
                }

                RaisePropertyChanged(nameof(ControllerPort));
                ResetExtendedName();
            }
        }

        /// <summary>
        /// Picks the first free port that is already in NebulaMesh mode, otherwise the first free
        /// port, otherwise port 1. For example, with port 1 holding a device, port 2 free in Serial
        /// mode and port 3 free in NebulaMesh mode, it returns 3. Falling back to port 1 on a full
        /// controller later switches that peer to NebulaMesh and detaches its device.
        /// </summary>
        private static int SelectNebulaMeshPort(ControllerDocument controller)
        {
            IReadOnlyList<SerialConnection> controllerConnections = controller.SerialConnections;
            if (controllerConnections == null)
            {
                throw new InvalidOperationException ();
            }

            SerialConnection firstFreeConnection = null;
            foreach (SerialConnection c in controllerConnections)
            {
                if (c.GetIsFree())
                {
                    if (firstFreeConnection == null)
                    {
                        firstFreeConnection = c;
                    }

                    if (c.Mode == SerialConnectionMode.NebulaMesh)
                    {
                        return c.Port;
                    }
                }
            }

            return firstFreeConnection != null ? firstFreeConnection.Port : 1;
        }

        private static SerialConnection GetSerialConnection(ControllerDocument controller, int port)
        {
            IReadOnlyList<SerialConnection> controllerConnections = controller.SerialConnections;
            if (controllerConnections == null)
            {
                throw new InvalidOperationException ();
            }
            
            // Ports are one-based, so a port outside 1..Count is out of range for the list.
            return controllerConnections[port - 1];
        }
        #endregion
        
        /// <summary>
        /// Cached on first read, so later reads see the family as it was at that time. KC ports 1–4
        /// and KCS ports 1–2 get the standard modes and higher ports get all four; other families
        /// throw.
        /// </summary>
        public IReadOnlyList<SerialConnectionMode> ModeList
        {
            get
            {
                if (modeList_ != null)
                {
                    return modeList_;
                }

                switch (ParentController.ControllerDesc.Family)
                {
                    case ControllerFamily.KC:
                        if (Port <= 4)
                        {
                            return modeList_ = StandardPortModes;
                        }

                        return modeList_ = AdvancedPortModes;
                    
                    case ControllerFamily.KCS:
                        if (Port <= 2)
                        {
                            return modeList_ = StandardPortModes;
                        }

                        return modeList_ = AdvancedPortModes;
                    
                    default: throw new NotImplementedException ();
                }
            }
        }
        
        public IReadOnlyList<SerialDeviceDocument> SerialDevices => Solution.DeviceContainer.SerialDevices;
        public IReadOnlyList<InfraRedDeviceDocument> InfraRedDevices => Solution.DeviceContainer.InfraRedDevices;
        public IReadOnlyList<ControllerDocument> Controllers => Solution.ControllerContainer.GetOtherControllers(ParentController);

        private IReadOnlyList<SerialConnectionMode> modeList_;

        /// <summary>
        /// Serial comes first in both arrays, which the constructor relies on as the fallback mode.
        /// </summary>
        private static readonly SerialConnectionMode[] StandardPortModes =
        {
            SerialConnectionMode.Serial,
            SerialConnectionMode.NebulaMesh
        };

        private static readonly SerialConnectionMode[] AdvancedPortModes =
        {
            SerialConnectionMode.Serial,
            SerialConnectionMode.InfraRed,
            SerialConnectionMode.Mixed,
            SerialConnectionMode.NebulaMesh
        };
        #endregion
        #endregion
        
        #region Members

        /// <summary>
        /// All four slots are checked regardless of the current mode, so a slot left filled under
        /// an earlier mode also counts as busy.
        /// </summary>
        private bool GetIsFree()
        {
            return serialDevice_ == null && infraRedDevice0_ == null && infraRedDevice1_ == null && controller_ == null;
        }

        /// <summary>
        /// The port count must lie in 1..8 to index the cache. For example, a count of 4 gives [1,
        /// 2, 3, 4], built once and reused. An unchanged count skips the update and the
        /// notification.
        /// </summary>
        private void SetControllerPorts(ControllerDocument controller)
        {
            int count = controller.ControllerDesc.SerialDeviceCount;

            if (count == ControllerPorts.Count)
            {
                return;
            }

            ControllerPorts = controllerPorts_[count - 1] ??=
                new List<int>(Enumerable.Range(1, count));

            RaisePropertyChanged(nameof(ControllerPorts));
        }

        #region Encoding
        private static string EncodeDeviceName(string name)
        {
            return EncodeDeviceNamePair (name, null);
        }
        
        /// <summary>
        /// The format is name0 + '+' + name1. A missing name0 leaves a leading '+', a missing name1
        /// leaves just name0, and two nulls give null. Names containing '+', ',' or '\' are escaped
        /// with a backslash; for example ("A+B", "C") gives "A\+B+C". Only names that need escaping
        /// go through EncodeString.
        /// </summary>
        private static string EncodeDeviceNamePair(string name0, string name1)
        {
            if (name0 == null)
            {
                if (name1 == null)
                {
                    return null;
                }

                if (!ContainsControlChar(name1))
                {
                    return '+' + name1;
                }

                var builder = new StringBuilder("+");
                EncodeString(name1, builder);
                return builder.ToString();
            }

            if (name1 == null)
            {
                if (!ContainsControlChar(name0))
                {
                    return name0;
                }

                var builder = new StringBuilder();
                EncodeString(name0, builder);
                return builder.ToString();
            }

            {
                var builder = new StringBuilder();

                if (!ContainsControlChar(name0))
                {
                    builder.Append(name0);
                }
                else
                {
                    EncodeString(name0, builder);
                }

                builder.Append('+');

                if (!ContainsControlChar(name1))
                {
                    builder.Append(name1);
                }
                else
                {
                    EncodeString(name1, builder);
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Without a backslash it splits at the first '+'. With a backslash it uses
        /// IndexOfControlChar, which skips escaped characters, so "A\+B+C" splits at index 4 and
        /// decodes to ("A+B", "C"). The n == 0 check runs first, so "+" alone gives (null, "").
        /// </summary>
        private static (string name0, string name1) DecodeDeviceNamePair(string encodedName)
        {
            if (!ContainsEscapeChar(encodedName))
            {
                int n = encodedName.IndexOf('+');
                if (n == -1)
                {
                    return (encodedName, null);
                }

                if (n == 0)
                {
                    return (null, encodedName[1..]);
                }
                
                // A trailing separator such as "Printer+" means there is no second name.
                if (n + 1 == encodedName.Length)
                {
                    return (encodedName[..n], null);
                }

                return (encodedName[..n], encodedName[(n + 1)..]);
            }
            else
            {
                ReadOnlySpan<char> span = encodedName.AsSpan();
                var builder = new StringBuilder();
                int n = IndexOfControlChar('+', span);
                if (n == -1)
                {
                    DecodeString(span, builder);
                    return (builder.ToString(), null);
                }

                if (n == 0)
                {
                    DecodeString(span[1..], builder);
                    return (null, builder.ToString());
                }
                
                if (n + 1 == encodedName.Length)
                {
                    DecodeString(span[..n], builder);
                    return (builder.ToString(), null);
                }

                DecodeString(span[..n], builder);
                var value = builder.ToString();
                // The builder is cleared and reused for the second name.
                DecodeString(span[(n + 1)..], builder.Clear());
                return (value, builder.ToString());
            }
        }
        
        #region EncodingD
        public static bool IsEscapeChar(char c)
        {
            return c == '\\';
        }

        public static bool ContainsEscapeChar(ReadOnlySpan<char> @string)
        {
            for (int i = 0; i < @string.Length; i++)
            {
                if (IsEscapeChar(@string[i]))
                {
                    return true;
                }
            }
            
            return false;
        }

        public static bool IsControlChar(char c)
        {
            // ',' is escaped along with '+' and '\', although the name pair is split only on '+'.
            return c == '+' || c == ',' || c == '\\';
        }

        public static bool ContainsControlChar(ReadOnlySpan<char> @string)
        {
            for (int i = 0; i < @string.Length; i++)
            {
                if (IsControlChar(@string[i]))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the first index of controlChar that is not escaped. After a backslash the next
        /// character is skipped, so an escaped '+' is never taken as the separator.
        /// </summary>
        public static int IndexOfControlChar(char controlChar, ReadOnlySpan<char> @string)
        {
            for (int i = 0; i < @string.Length; i++)
            {
                char c = @string[i];

                if (c == controlChar)
                {
                    return i;
                }

                if (c == '\\')
                {
                    i++;
                }
            }

            return -1;
        }
        
        /// <summary>
        /// Puts a backslash in front of each '+', ',' or '\'; DecodeString removes them.
        /// </summary>
        public static void EncodeString(ReadOnlySpan<char> @string, StringBuilder builder)
        {
            for (int i = 0; i < @string.Length; i++)
            {
                char c = @string[i];

                if (IsControlChar(c))
                {
                    builder.Append('\\');
                }

                builder.Append(c);
            }
        }

        /// <summary>
        /// The loop stops one short of the end so that a backslash read inside it always has a
        /// following character to take. For example, "A\+B" appends 'A', then '+' for the escape,
        /// then 'B' after the loop. A lone trailing backslash is copied as-is: "A\" gives "A\".
        /// </summary>
        public static void DecodeString(ReadOnlySpan<char> @string, StringBuilder builder)
        {
            int i = 0;
            int n = @string.Length - 1;

            while (i < n)
            {
                char c = @string[i++];

                if (c != '\\')
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append(@string[i++]);
                }
            }

            if (i < @string.Length)
            {
                builder.Append(@string[i]);
            }
        }
        #endregion
        #endregion
        #endregion
    }

    #region SerialPortConnectionContainer
    /// <summary>
    /// Holds one SerialConnection per controller port, in port order, so child index i is port i +
    /// 1.
    /// </summary>
    class SerialConnectionContainer : SectionNode<SerialConnection>
    {
        private static readonly XName MyXName = "SerialConnections";
        private const string MyTitle="Serial Connections";

        public static XName GetXName() => MyXName;
        
        public SerialConnectionContainer(ModuleOuterContainer parent, ControllerDocument controller,
                NodeModel controllerModel, XElement element) : 
            base(new NodeModel(MyXName, element), parent, MyTitle)
        {
            Model.InitAndConnect(this, controllerModel);
            // The saved elements are loaded first; the list is then padded or trimmed to the
            // controller's current port count.
            LoadChildren(Create);

            int connectionCount = ChildCount;
            int controllerConnectionCount = controller.ControllerDesc.SerialDeviceCount;
            if (connectionCount < controllerConnectionCount)
            {
                // add
                for (; connectionCount < controllerConnectionCount; connectionCount++)
                {
                    // For example, with 2 saved ports and a count of 4, this adds Port 3 and Port
                    // 4 with no saved element.
                    AddChild(new SerialConnection(this, Model, (connectionCount + 1)));
                }
            }
            else if (connectionCount > controllerConnectionCount)
            {
                // remove;
                while (connectionCount-- > controllerConnectionCount)
                {
                    // Always removes the first extra child, so the tail shifts down until the
                    // count matches. For example, 6 saved with a count of 4 removes index 4 twice.
                    RemoveChildAt(controllerConnectionCount);
                }
            }
        }

        /// <summary>
        /// The port number comes from the element's position, not from its contents. Elements with
        /// another name give null.
        /// </summary>
        private SerialConnection Create(int index, XElement element)
        {
            if (element.Name != SerialConnection.GetXName())
            {
                return null;
            }
            
            return new SerialConnection(this, Model, (index + 1), element);
        }

        public IReadOnlyList<SerialConnection> Connections => Children;
    }
    #endregion

    class SettingsModules : SectionNode<INode>
    {
        private const string MyTitle = "Settings";
        
        public ControllerDocument Controller {get;}

        /// <summary>
        /// Shares the controller's model instead of creating its own node model. Button settings
        /// are always added; Ethernet settings are added only when the controller description has
        /// Ethernet.
        /// </summary>
        public SettingsModules(ModuleOuterContainer parent, ControllerDocument controller,
            NodeModel controllerModel) : base(controllerModel, parent, MyTitle)
        {
            Controller = controller;

            ControllerDesc desc = controller.ControllerDesc;
            ButtonSettings = new ButtonSettings(this, controller, controllerModel);
            AddChild(ButtonSettings);

            if (desc.Ethernet)
            {
                EthernetSettings = new EthernetSettings(this, controller, controllerModel);
                AddChild(EthernetSettings);
            }
        }
        
        public IReadOnlyList<INode> Settings => Children;
        
        /// <summary>
        /// When nothing was selected before and Ethernet settings exist, they are selected first;
        /// otherwise the base selection applies.
        /// </summary>
        protected override INode OnGetSelectedChild(INode previousSelectedChild)
        {
            if (previousSelectedChild == null && EthernetSettings != null)
            {
                return EthernetSettings;
            }

            return base.OnGetSelectedChild(previousSelectedChild);
        }

        public ButtonSettings ButtonSettings { get; }
        public EthernetSettings EthernetSettings { get; }
    }
}
