/*
 * Tracks which Ethernet devices in the solution a controller is connected to. The container holds
 * one EthernetConnection child per connected device and a separate list of available devices,
 * shown read-only through a proxy. Connections are persisted in one "Devices" attribute as a
 * comma-delimited list of device names, passed through SerialConnection encoding when a name
 * contains control characters. On load the stored names are matched to solution devices and become
 * connections. On unload they are re-encoded into a field and every child is removed and
 * disconnected. Solution node add, remove and rename notifications keep the available list and the
 * attribute in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.TreeStructure;

using WpfFramework.Mvvm.Collections;

namespace BelroTra.ViewModels.Controllers.Modules;

[DisplayName("Ethernet Connection")]
internal class EthernetConnection: NodeBase, IDocumentNode
{
    private static readonly string
        MyName = "Ethernet Connection";

    public EthernetConnection(EthernetConnectionContainer parent,
        NodeModel _, EthernetDeviceDocument device): base(parent, MyName)
    {
        EthernetDevice = device;
    }

    public override bool UserCanDelete
    {
        get
        {
            return false;
        }
    }

    public ControllerDocument Controller
    {
        get
        {
            return SolutionSupport.GetAncestor<ControllerDocument>(this);
        }
    }

    public EthernetDeviceDocument EthernetDevice
    {
        get;
    }

    internal void Connect(EthernetConnectionContainer container)
    {
        // This is to avoid PropertyChanged notifications when the connection gets added.
        if (EthernetDevice.Connection == container)
            return;

        // Connect to the device.
        EthernetDevice.Connection = container;
    }

    /// <summary>
    /// Only clears the device's link when it points at this container, so a call made for another
    /// container leaves the device's current connection alone.
    /// </summary>
    internal void Disconnect(EthernetConnectionContainer container)
    {
        if (EthernetDevice.Connection != container)
            return;

        // Disconnect from the device.
        EthernetDevice.Connection = null;
    }
}

internal class EthernetConnectionContainer: SectionNode<EthernetConnection>
{
    private const string MyTitle = "Ethernet Connections";

    private static readonly XName MyXName = "EthernetConnections";

    private static readonly XName DevicesXName = "Devices";

    public static XName GetXName()
    {
        return MyXName;
    }

    /// <summary>
    /// Holds the encoded name list only while the container is unloaded; OnLoaded consumes it and
    /// sets it back to null.
    /// </summary>
    private string? deviceNames_;
    private readonly NotifyingList<EthernetDeviceDocument> availableConnections_;
    private readonly ObservableList<EthernetDeviceDocument> availableConnectionsProxy_;

    public EthernetConnectionContainer(ModuleOuterContainer parent,
        ControllerDocument controller, NodeModel controllerModel,
        XElement element): base(new NodeModel(MyXName, element), parent, MyTitle)
    {
        Controller = controller;
        availableConnections_ = new();
        availableConnectionsProxy_ = new(availableConnections_);
        Model.InitAndConnect(this, controllerModel);
        deviceNames_ = Model.DefineAttributeSetDefault(DevicesXName, (string?)null, true);
    }

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);
        string? deviceNamesEncoded = deviceNames_;
        if (deviceNamesEncoded != null)
        {
            // The device names were only needed temporarily.
            deviceNames_ = null;

            // There are devices that need to be treated as connected.
            IEnumerable<EthernetDeviceDocument> devices = Solution.GetDevices<EthernetDeviceDocument>();
            foreach (string name in DecodeDeviceNames(deviceNamesEncoded))
            {
                // A stored name with no matching device is skipped, and only the first device with
                // that name is used.
                EthernetDeviceDocument? device = devices.FirstOrDefault(d => d.Name == name);
                if (device != null)
                {
                    EthernetConnection connection = new EthernetConnection(this, Model, device);
                    AddChild(connection);
                    // The child is added before the device's Connection is set; Connect returns
                    // early when the device already points here.
                    connection.Connect(this);
                }
            }
        }

        // Devices linked to a different container still count as available here; only those
        // connected to this container are left out.
        IEnumerable<EthernetDeviceDocument> availableDevices = solution
            .GetDevices<EthernetDeviceDocument>()
            .Where(device => device.Connection != this);
        availableConnections_.AddRange(availableDevices);
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);
        // The names are captured before the children are removed, so the next OnLoaded can rebuild
        // the same connections.
        deviceNames_ = EncodeDeviceNames(Children.Select(c => c.EthernetDevice.Name));
        while (Children.Count != 0)
        {
            EthernetConnection connected = Children[0];
            RemoveChildAt(0);
            connected.Disconnect(this);
        }
        availableConnections_.Clear();
    }

    protected override void OnNodeAdded(INode node, bool renameAdd)
    {
        base.OnNodeAdded(node, renameAdd);
        // Adds that belong to a rename are skipped, so a renamed device is not listed twice; a new
        // device starts out available.
        if ((renameAdd) || (node is not EthernetDeviceDocument device))
            return;
        availableConnections_.Add(device);
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);
        if (node is not EthernetDeviceDocument device)
            return;
        // A removed device is either connected, in which case its connection is dropped and the
        // attribute rewritten, or it is only in the available list.
        if (TryGetConnection(device, out EthernetConnection? connected))
        {
            RemoveChild(connected);
            connected.Disconnect(this);
            SetDeviceNamesAttribute();
        }
        else
        {
            availableConnections_.Remove((EthernetDeviceDocument)node);
        }
    }

    protected override void OnNodeRenamed(INode node, string name, string previousName)
    {
        base.OnNodeRenamed(node, name, previousName);
        if (node is not EthernetDeviceDocument device)
            return;
        // Only a connected device's name is stored in the attribute, so renaming any other device
        // needs no rewrite.
        if (ContainsConnection(device))
            SetDeviceNamesAttribute();
    }

    public ControllerDocument Controller
    {
        get;
    }

    public IReadOnlyList<EthernetConnection> Connections
    {
        get
        {
            return Children;
        }
    }

    public IReadOnlyList<EthernetDeviceDocument> AvailableConnections
    {
        get
        {
            return availableConnectionsProxy_;
        }
    }

    public void CreateConnection(EthernetDeviceDocument device)
    {
        // A device that is already connected is ignored, so each device appears in Children at
        // most once.
        if (ContainsConnection(device))
            return;

        EthernetConnection connection = new(this, Model, device);
        AddChild(connection);
        connection.Connect(this);
        SetDeviceNamesAttribute();
        availableConnections_.Remove(device);
    }

    public void RemoveConnection(EthernetDeviceDocument device)
    {
        if (TryGetConnection(device, out EthernetConnection? connection))
        {
            RemoveChild(connection);
            connection.Disconnect(this);
            SetDeviceNamesAttribute();
            // The device goes back to the available list only while it is still part of the
            // solution.
            if (Solution.GetDevices<EthernetDeviceDocument>().Contains(device))
                availableConnections_.Add(device);
        }
    }

    public bool ContainsConnection(EthernetDeviceDocument device)
    {
        return TryGetConnection(device, out _);
    }

    public bool TryGetConnection(EthernetDeviceDocument device,
        [NotNullWhen(true)] out EthernetConnection? connection)
    {
        // Devices are matched by reference, not by name.
        connection = Children.FirstOrDefault(c => c.EthernetDevice == device);
        return connection != null;
    }

    private void SetDeviceNamesAttribute()
    {
        Model.SetAttribute(DevicesXName, EncodeDeviceNames(Children.Select(c => c.EthernetDevice.Name)));
    }

    /// <remarks>
    /// Design Note
    /// The Scripter touchscreen uses slashes in name so a delimiter of comma was chosen since it is invalid in
    /// Nebula node names.
    /// </remarks>
    private static string? EncodeDeviceNames(IEnumerable<string> names)
    {
        // The builder is created only when a second name arrives or a name needs encoding, so a
        // single plain name is returned unchanged and an empty sequence returns null. For "A" then
        // "B", firstName is "A", the builder starts as "A" and ",B" is appended, giving "A,B".
        StringBuilder? encodedNames = null;
        string? firstName = null;
        foreach (string name in names)
        {
            if ((encodedNames == null) && (firstName == null))
            {
                if (!SerialConnection.ContainsControlChar(name))
                    firstName = name;
                else
                {
                    encodedNames = new();
                    SerialConnection.EncodeString(name, encodedNames);
                }
            }
            else
            {
                // Starts the builder from the deferred first name before appending the delimiter.
                if (encodedNames == null)
                    encodedNames = new(firstName);

                encodedNames.Append(',');
                if (!SerialConnection.ContainsControlChar(name))
                    encodedNames.Append(name);
                else
                    SerialConnection.EncodeString(name, encodedNames);
            }
        }
        return encodedNames != null ? encodedNames.ToString() : firstName;
    }

    private static IEnumerable<string> DecodeDeviceNames(string encodedNames)
    {
        // Without escape characters the list is split on commas directly, and empty segments are
        // dropped: "A,,B," yields "A" and "B".
        if (!SerialConnection.ContainsEscapeChar(encodedNames))
        {
            for (int first = 0; ; )
            {
                int last = encodedNames.IndexOf(',', first);
                if (last != -1)
                {
                    if (first != last)
                        yield return encodedNames.Substring(first, last - first);
                    first = last + 1;
                    continue;
                }

                if (first != encodedNames.Length)
                    yield return encodedNames.Substring(first, encodedNames.Length - first);
                break;
            }
        }
        else
        {
            // The escaped path finds each delimiter with SerialConnection.IndexOfControlChar and
            // decodes every segment into a shared builder, which is cleared after each name.
            StringBuilder builder = new();
            for (int first = 0; ; )
            {
                int offset = SerialConnection.IndexOfControlChar(',',
                    encodedNames.AsSpan()[first..]);
                if (offset != -1)
                {
                    int last = first + offset;
                    // A zero offset means an empty segment, so nothing is yielded for it.
                    if (offset != 0)
                    {
                        SerialConnection.DecodeString(encodedNames.AsSpan()[first..last], builder);
                        yield return builder.ToString();
                        builder.Clear();
                    }
                    first = last + 1;
                    continue;
                }

                if (first != encodedNames.Length)
                {
                    SerialConnection.DecodeString(encodedNames.AsSpan()[first..], builder);
                    yield return builder.ToString();
                }
                break;
            }
        }
    }
}
