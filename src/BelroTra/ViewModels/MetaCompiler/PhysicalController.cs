/*
 * Represents a physical controller known to the programmer as a tree node, holding its model
 * description, firmware, upgrade lock and network identity. It links that device to the solution's
 * controller documents: loading a solution creates one ControllerLink per controller document, and
 * links are added or removed as controller nodes come and go, then cleared on unload. Update
 * refreshes the device's state and raises notifications only for values that changed, and the MAC
 * and string forms are cached until their source changes. Program, UpgradeFirmware and EnableDFU
 * hand their work to the parent Programmer while the wait cursor is locked.
 */
using BelroTra.Installer;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.TreeStructure;
using Scripting.Controllers;
using Scripting.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using WpfFramework.Mvvm.Collections;
using WpfFramework.Utilities;

using WriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;

namespace BelroTra.ViewModels.MetaCompiler;

[DisplayName("")]
internal class PhysicalController : NodeBase, IDocumentNode
{
    private readonly string board_;
    private readonly NotifyingList<ControllerLink> controllerLinks_ = [];

    private string firmware_;
    /// <summary>
    /// Only the low 24 bits feed the MAC address, and 0 means there is no MAC.
    /// </summary>
    private int macAddressSeed_;
    private PhysicalAddress macAddress_;
    private IPAddress ipAddress_;
    private string macAddressAsString_;
    private string ipAddressAsString_;

    /// <summary>
    /// The node title is the descriptor title followed by the firmware in brackets; Update does not
    /// change it.
    /// </summary>
    public PhysicalController(Programmer parent, string uniqueID, ControllerDesc desc, string board, string firmware, bool upgradeLock, int macAddressSeed, IPAddress ipAddress)
        : base(parent, $"{desc.Title} [{firmware}]")
    {
        ControllerDesc = desc;
        UniqueID = uniqueID;
        board_ = board;

        firmware_ = firmware;
        FirmwareMessage = $"Installed:\n{firmware}";
        // The firmware list is looked up once for the family and board and is not refreshed by
        // Update.
        AvailableFirmwares = FirmwareComponent.Instance.GetFirmwareList(desc.Family, board);

        UpgradeLock = upgradeLock;

        macAddressSeed_ = macAddressSeed;
        ipAddress_ = ipAddress;

        ControllerLinks = new ObservableList<ControllerLink>(controllerLinks_);
    }

    /// <summary>
    /// Returns null when no description exists for the model, so callers must handle a missing
    /// node.
    /// </summary>
    public static PhysicalController Create(Programmer parent, string uniqueID, string model, string board, string firmware, bool upgradeLock, int macAddressSeed, IPAddress ipAddress)
    {
        var desc = ControllerDesc.Create(model);
        return desc is not null ? new PhysicalController(parent, uniqueID, desc, board, firmware, upgradeLock, macAddressSeed, ipAddress) : null;
    }

    public void Update(string firmware, bool upgradeLock, int macAddressSeed, IPAddress ipAddress)
    {
        // firmware must not be null. The comparison ignores case, so a change in case alone keeps
        // the old string and message.
        if (!firmware.Equals(firmware_, StringComparison.OrdinalIgnoreCase))
        {
            firmware_ = firmware;
            FirmwareMessage = $"Installed:\n{firmware}";
            RaisePropertyChanged("FirmwareMessage");
        }

        if (upgradeLock != UpgradeLock)
        {
            UpgradeLock = upgradeLock;
            RaisePropertyChanged("UpgradeLock");
        }

        // These setters raise their own notifications and ignore unchanged values.
        MacAddressSeed = macAddressSeed;
        IPAddress = ipAddress;
    }

    #region Base Class Overrides

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);

        var controllers = solution.Controllers;
        LinkControllers(controllers);
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);

        UnlinkControllers();
    }

    protected override void OnNodeAdded(INode node, bool renameAdd)
    {
        base.OnNodeAdded(node, renameAdd);

        // A node added as part of a rename does not get a second link.
        if (!renameAdd)
        {
            if (node is ControllerDocument controller)
            {
                LinkController(controller);
            }
        }
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);

        if (node is ControllerDocument controller)
        {
            UnlinkController(controller);
        }
    }

    #endregion

    #region Properties

    public Programmer Programmer => (Programmer)Parent;

    public string UniqueID { get; }

    public ControllerDesc ControllerDesc { get; }

    public string Model => ControllerDesc.Model;

    public bool IsGenericModel => ControllerDesc.IsGenericModel;

    public string FirmwareMessage { get; private set; }

    public IReadOnlyList<FirmwareRecord> AvailableFirmwares { get; private set; }
    
    public bool UpgradeLock { get; private set; }

    /// <summary>
    /// DFU needs both the solution option and a controller of the KC or KCS family.
    /// </summary>
    public bool CanEnableDFU => Solution.Options.EnableDFU && ControllerDesc.Family is ControllerFamily.KC or ControllerFamily.KCS;

    public int MacAddressSeed
    {
        get => macAddressSeed_;
        private set
        {
            // Changing the seed clears both cached MAC forms and notifies all three properties, so
            // bound views re-read them.
            if (value == macAddressSeed_)
            {
                return;
            }
            macAddressSeed_ = value;
            RaisePropertyChanged("MacAddressSeed");

            macAddress_ = null;
            RaisePropertyChanged("MacAddress");

            macAddressAsString_ = null;
            RaisePropertyChanged("MacAddressAsString");
        }
    }

    /// <summary>
    /// Built from a fixed 3-byte prefix plus the seed's low three bytes, high byte first; seed
    /// 0x123456 gives D8-43-EA-12-34-56. A zero seed yields null, which ??= does not cache.
    /// </summary>
    public PhysicalAddress MacAddress
        => macAddress_ ??= MacAddressSeed != 0 ? new PhysicalAddress(new byte[] { 0xd8, 0x43, 0xea, (byte)((MacAddressSeed & 0xff0000) >> 16), (byte)((MacAddressSeed & 0xff00) >> 8), (byte)(MacAddressSeed & 0xff) }) : null;

    /// <summary>
    /// Holds the same bytes as MacAddress as colon-separated uppercase hex, for example
    /// D8:43:EA:12:34:56.
    /// </summary>
    public string MacAddressAsString
        => macAddressAsString_ ??= 0 != MacAddressSeed ? string.Join(":", new byte[] { 0xd8, 0x43, 0xea, (byte)((MacAddressSeed & 0xff0000) >> 16), (byte)((MacAddressSeed & 0xff00) >> 8), (byte)(MacAddressSeed & 0xff) }.Select(b => $"{b:X2}")) : null;

    public IPAddress IPAddress
    {
        get => ipAddress_;
        private set
        {
            // The static Equals handles null on either side, so assigning null twice does nothing.
            if (Equals(value, ipAddress_))
            {
                return;
            }
            ipAddress_ = value;
            RaisePropertyChanged("IPAddress");

            ipAddressAsString_ = null;
            RaisePropertyChanged("IPAddressAsString");
        }
    }

    /// <summary>
    /// This is null when no IP address is known; the IPAddress setter clears the cached text.
    /// </summary>
    public string IPAddressAsString
        => ipAddressAsString_ ??= ipAddress_?.ToString();

    #endregion

    #region NodeBase Overrides

    public override bool UserCanDelete => false;

    #endregion

    #region ControllerLinks

    /// <summary>
    /// Gets a list of <see cref="ControllerLink"/> instances representing the
    /// controller bindings in this Solution.
    /// </summary>
    public IObservableReadOnlyList<ControllerLink> ControllerLinks { get; }

    private void LinkControllers(IReadOnlyList<ControllerDocument> controllers)
    {
        foreach (var controller in controllers)
        {
            LinkController(controller);
        }
    }

    void LinkController(ControllerDocument controller)
    {
        controllerLinks_.Add(new ControllerLink(controller, this));
    }

    void UnlinkControllers()
    {
        controllerLinks_.Clear();
    }

    void UnlinkController(ControllerDocument controller)
    {
        // Only the first link for this controller is removed.
        int i = controllerLinks_.IndexOf(link => link.Controller == controller);
        controllerLinks_.RemoveAt(i);
    }

    #endregion

    #region Controller Methods

    /// <summary>
    /// The controller document is compiled against this device, and only a successful build is sent
    /// to the programmer; otherwise an error box is shown.
    /// </summary>
    public async Task Program(ControllerDocument controller)
    {
        // The wait cursor stays locked until the method finishes, including the awaited
        // programming.
        using var _ = WaitCursor.EnableAndLock();

        var binary = new ControllerBinary(controller, this);
        if (binary.Build())
        {
            await Programmer.Program(this, binary);
        }
        else
        {
            string caption = "BelroTra™.NET";
            MessageBox.Show("Unexpected error compiling solution.", caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Any exception from reading the file or from the upgrade is reported in a message box instead
    /// of propagating. The wait cursor is already released when the box appears.
    /// </summary>
    public async Task UpgradeFirmware(FileInfo file)
    {
        try
        {
            using var _ = WaitCursor.EnableAndLock();

            var firmware = await File.ReadAllBytesAsync(file.FullName);

            await Programmer.Upgrade(this, firmware);
        }
        catch (Exception e)
        {
            string caption = "BelroTra™.NET";
            MessageBox.Show($"Unexpected error loading firmware image {e.Message}.", caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public async Task EnableDFU()
    {
        // Throws before the wait cursor is taken when DFU is not allowed.
        if (CanEnableDFU == false)
        {
            throw new InvalidOperationException();
        }

        using var _ = WaitCursor.EnableAndLock();

        await Programmer.EnableDFU(this);
    }

    #endregion
}
