/*
 * Tree node that owns all device documents of a solution. It loads them from its XML element,
 * creates new ones from a DeviceBlueprint, and keeps three per-port lists in step with its
 * children through the insert and remove hooks. It also binds the shared DeviceDriverLibrary to
 * the current solution: the solution archive is registered as a driver source and the node
 * subscribes to application activation. On each activation, or after a driver export, it rebuilds
 * the driver index, refreshes the blueprint model list, and replaces devices whose driver changed
 * with fresh documents that inherit their state. Static fields remember the last container and
 * solution, so that only one of each is hooked at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Scripting.DeviceDrivers;
using Scripting.Utilities;
using WpfFramework.Mvvm;
using WpfFramework.Mvvm.Collections;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Devices
{
    internal class DeviceContainer : ViewModels.TreeStructure.FactoryContainerNode<DeviceDocument, DeviceBlueprint>, ViewModels.TreeStructure.IEditorNode
    {
        private const string MyTitle = "Devices";

        private static readonly XName MyXName = "Devices";
        private static readonly XName HistoricXName = "SerialDevices";
        /// <summary>
        /// GetXNames exposes both element names, the current "Devices" and the older
        /// "SerialDevices".
        /// </summary>
        private static readonly XName[] MyXNames = { MyXName, HistoricXName };

        public static IReadOnlyList<XName> GetXNames() => MyXNames;

        /// <summary>
        /// Set only while CreateChildAsync&lt;TDevice&gt; runs, and read by GetFactoryBlueprint to
        /// lock the blueprint's port filter.
        /// </summary>
        private PhysicalPort portRestriction_;

        public DeviceContainer(SecondaryEditorContainer parent, Models.NodeModel parentModel, XElement element) : base(new Models.NodeModel(MyXName, element), parent, MyTitle)
        {
            // OnChildInserted writes to these lists, so they are created before the children are
            // loaded.
            serialDevices_ = new NotifyingList<SerialDeviceDocument>();
            serialDevicesProxy_ = new ObservableList<SerialDeviceDocument>(serialDevices_);

            ethernetDevices_ = new NotifyingList<EthernetDeviceDocument>();
            ethernetDevicesProxy_ = new ObservableList<EthernetDeviceDocument>(ethernetDevices_);

            infraRedDevices_ = new NotifyingList<InfraRedDeviceDocument>();
            infraRedDevicesProxy_ = new ObservableList<InfraRedDeviceDocument>(infraRedDevices_);

            // Registers the solution as a driver source before LoadChildren, because each loaded
            // device resolves its driver through the library.
            AttachDriverLibrary();

            Model.InitAndConnect(this, parentModel);
            LoadChildren(Create);
        }

        public IReadOnlyList<DeviceDocument> Devices => Children;

        public IReadOnlyList<DeviceDocument> GetDevices() => Devices;

        public IEnumerable<TDevice> GetDevices<TDevice>() where TDevice : DeviceDocument => Devices.OfType<TDevice>();

        public async Task<TDevice> CreateChildAsync<TDevice>(bool bringToFront = true) where TDevice : DeviceDocument
        {
            Type deviceType = typeof(TDevice);

            // Maps the requested document type to its port. For example, SerialDeviceDocument
            // gives Serial, and any other type is refused.
            if (deviceType == typeof(SerialDeviceDocument))
                portRestriction_ = PhysicalPort.Serial;
            else if (deviceType == typeof(EthernetDeviceDocument))
                portRestriction_ = PhysicalPort.Ethernet;
            else if (deviceType == typeof(InfraRedDeviceDocument))
                portRestriction_ = PhysicalPort.InfraRed;
            else
                throw new NotSupportedException();

            // The base call builds its blueprint through GetFactoryBlueprint while the restriction
            // is set. The result is null if the created child is not a TDevice.
            var device = await CreateChildAsync(bringToFront) as TDevice;

            // Clears the restriction, so later blueprints from the untyped path leave the port
            // filter unlocked.
            portRestriction_ = PhysicalPort.Undefined;

            return device;
        }

        protected override DeviceBlueprint GetFactoryBlueprint() => new DeviceBlueprint(Children, portRestriction_);

        protected override DeviceDocument? FactoryCreate(DeviceBlueprint blueprint)
        {
            string name = blueprint.Name;

            // A blueprint without a selected model cannot produce a device.
            DeviceDescription model = blueprint.Model ?? throw new InvalidOperationException();

            var device = DeviceDocument.Create(this, Model, name, model);

            // Only Ethernet devices receive the typed address. For the other ports it is ignored.
            if (device is EthernetDeviceDocument ethernetDevice)
                ethernetDevice.SetAddress(blueprint.Address);

            return device;
        }

        private DeviceDocument? Create(XElement element)
        {
            // Child elements with any other name are skipped by returning null.
            if (element.Name != DeviceDocument.MyXName)
                return null;
            return DeviceDocument.Create(this, Model, element);
        }

        /// <summary>
        /// Creates and adds a device directly from a key, with no blueprint. The port in the key
        /// chooses the subclass.
        /// </summary>
        public DeviceDocument CreateChild(string name, DeviceKey model)
        {
            var device = DeviceDocument.Create(this, Model, name, model);
            AddChild(device);
            return device;
        }

        #region Specific devices maintenance

        /// <summary>
        /// The NotifyingList is the writable store, and the ObservableList wraps it to expose the
        /// same items to binding.
        /// </summary>
        private readonly NotifyingList<SerialDeviceDocument> serialDevices_;
        private readonly ObservableList<SerialDeviceDocument> serialDevicesProxy_;

        public IReadOnlyList<SerialDeviceDocument> SerialDevices => serialDevicesProxy_;

        private readonly NotifyingList<EthernetDeviceDocument> ethernetDevices_;
        private readonly ObservableList<EthernetDeviceDocument> ethernetDevicesProxy_;

        public IReadOnlyList<EthernetDeviceDocument> EthernetDevices => ethernetDevicesProxy_;

        private readonly NotifyingList<InfraRedDeviceDocument> infraRedDevices_;
        private readonly ObservableList<InfraRedDeviceDocument> infraRedDevicesProxy_;

        public IReadOnlyList<InfraRedDeviceDocument> InfraRedDevices => infraRedDevicesProxy_;

        /// <summary>
        /// A child of none of the three port types appears only in Children.
        /// </summary>
        protected override void OnChildInserted(int index, DeviceDocument child, int count)
        {
            base.OnChildInserted(index, child, count);

            if (child is SerialDeviceDocument serialDevice)
                serialDevices_.Add(serialDevice);
            else if (child is EthernetDeviceDocument ethernetDevice)
                ethernetDevices_.Add(ethernetDevice);
            else if (child is InfraRedDeviceDocument infraRedDevice)
                infraRedDevices_.Add(infraRedDevice);
        }

        protected override void OnChildRemoved(int index, DeviceDocument child, int count)
        {
            base.OnChildRemoved(index, child, count);

            if (child is SerialDeviceDocument serialDevice)
                serialDevices_.Remove(serialDevice);
            else if (child is EthernetDeviceDocument ethernetDevice)
                ethernetDevices_.Remove(ethernetDevice);
            else if (child is InfraRedDeviceDocument infraRedDevice)
                infraRedDevices_.Remove(infraRedDevice);
        }

        #endregion

        #region Driver library

        public void ExportDeviceDriver(DeviceDocument device)
        {
            var driver = device.Driver;
            // Exported drivers go to a "User Drivers" folder under the application folder, and
            // only that folder is rechecked afterwards.
            string folderPath = AppFolder.JoinPath("User Drivers".AsSpan());

            if (!driver.Export(folderPath))
                return;

            CheckDriversForUpdates(folderPath);
        }

        /// <summary>
        /// Static, so the hooks are shared by all containers. Only the most recently attached
        /// container and solution are remembered.
        /// </summary>
        private static SolutionDocument? previousSolution_;

        private static DeviceContainer? previousContainer_;

        private void AttachDriverLibrary()
        {
            if (this == previousContainer_)
                return;

            // Unhooks the previous container, so that one container at most reacts to
            // App.StaticActivated.
            if (previousContainer_ != null)
                RemoveActivatedHandler(previousContainer_);
            previousContainer_ = this;
            AddActivatedHandler(this);

            DeviceDriverLibrary library = DeviceDriverLibrary.Instance;

            // Removes the previous solution's archive path from the library before pushing the new
            // one, so only one solution's drivers are a source at a time.
            if (previousSolution_ != null)
                library.RemoveDriverSource(previousSolution_.Archive.Info.Location.AbsolutePath);
            previousSolution_ = Solution;
            library.PushDriverSource(previousSolution_.Archive.Info.Location.AbsolutePath);
        }

        private static void AddActivatedHandler(DeviceContainer container) => App.StaticActivated += container.App_StaticActivated;

        private static void RemoveActivatedHandler(DeviceContainer container) => App.StaticActivated -= container.App_StaticActivated;

        private void App_StaticActivated(object sender, ActivateEventArgs e)
        {
            // Only the Activated action triggers a check. Other activation actions are ignored.
            if (e.Action == ActivateAction.Activated)
                CheckDriversForUpdates();
        }

        /// <summary>
        /// A null folderPath checks the whole library, while a path checks only that folder. An
        /// index change refreshes the blueprint models, and a status change swaps the affected
        /// devices.
        /// </summary>
        private void CheckDriversForUpdates(string? folderPath = null)
        {
            bool updated;

            DeviceDriverLibrary library = DeviceDriverLibrary.Instance;

            if (folderPath == null)
                library.ReGenerateDeviceIndex(out updated);
            else
                library.ReGenerateDeviceIndex(folderPath, out updated);
            if (updated)
                DeviceBlueprint.ReGenerateModels();

            if (folderPath == null)
                library.GetDeviceDriversStatus(out updated);
            else
                library.GetDeviceDriversStatus(folderPath, out updated);
            if (updated)
                CheckDevicesForUpdates();
        }

        public void CheckDevicesForUpdates()
        {
            // Iterates over a snapshot, because SwapChild changes Children inside the loop.
            foreach (DeviceDocument device in Children.ToList())
            {
                if (!device.GetIsDriverUpdated())
                    continue;

                // The state is captured from the old device before it leaves the tree.
                DeviceDocumentCloneSeed seed = device.GetCloneSeed();

                // Rebuilt with the same name and key, so the library resolves the key to its
                // current driver.
                var newDevice = DeviceDocument.Create(this, Model, device.Name, device.Driver.Description.Key);
                SwapChild(device, newDevice);

                // The captured state is applied only after the new document has taken the old
                // one's place.
                newDevice.Clone(seed);
            }
        }
        #endregion
    }
}
