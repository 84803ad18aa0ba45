/*
 * Packs a controller's configuration into one channel image of five records, each tagged with an
 * object id: board type, I/O ports, serial modes, static Ethernet addresses and timers. Build
 * calls one static record method per kind, in ascending id order, and passes each (id, bytes) pair
 * to an IndexedContentBuilder sized to the given capacity, then returns the finalized buffer. The
 * record methods read only the ControllerDocument and take element ids from ControllerTable's
 * static hashing, so they share no state. A record with nothing to store is still added, with
 * empty data.
 */
using System;
using Scripting.Controllers;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;


namespace BelroTra.ViewModels.MetaCompiler;

class ConfigurationImageBuilder : ImageBuilder
{
    /// <summary>
    /// Besides tagging records, 16 and 18 also serve below as byte offsets and as the I/O port slot
    /// size, so changing them moves bytes.
    /// </summary>
    private const int BoardTypeObjectId = 1;
    private const int IOPortsObjectId = 16;
    private const int SerialObjectId = 17;
    private const int EthernetObjectId = 18;
    private const int TimersObjectId = 32;

    public ConfigurationImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
        : base(binary, controllerTable)
    {
    }

    public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
    {
        // The second argument, 5, equals the number of records added below.
        var builder = new IndexedContentBuilder(new Memory<byte>(new byte[capacity]), 5);
        var (objectId, objectData) = BuildBoardTypeRecord(Controller, binary_.UniqueID);
        builder.AddContent(objectId, objectData.Span);
        (objectId, objectData) = BuildIOPortsRecord(Controller);
        builder.AddContent(objectId, objectData.Span);
        (objectId, objectData) = BuildSerialRecord(Controller);
        builder.AddContent(objectId, objectData.Span);
        (objectId, objectData) = BuildEthernetRecord(Controller);
        builder.AddContent(objectId, objectData.Span);
        (objectId, objectData) = BuildTimersRecord(Controller);
        builder.AddContent(objectId, objectData.Span);
        image = builder.Finalize();
        return true;
    }

    private static (uint objectId, ReadOnlyMemory<byte> objectData) BuildBoardTypeRecord(
        ControllerDocument controller, string uniqueId)
    {
        var controllerDesc = controller.ControllerDesc;
        // Layout: model in bytes 0..16, options ushort at 16, button count at 18, and with
        // Ethernet a 4-byte MAC seed at 20, so 20 or 24 bytes.
        var record = new byte[controllerDesc.Ethernet ? 24 : 20];
        var recordSpan = record.AsSpan();

        CopyTo(controllerDesc.Model, recordSpan[..IOPortsObjectId], true);

        // Bit 0 marks a rotary and bit 8 Ethernet, so both set give 0x0101. The rotary also counts
        // as one extra button.
        var options = (ushort)0;
        if (controllerDesc.Rotary)
        {
            options |= 0x0001;
        }

        if (controllerDesc.Ethernet)
        {
            options |= 0x0100;
        }

        CopyTo(options, recordSpan[IOPortsObjectId..]);

        var buttonCount = (ushort)controllerDesc.ButtonCount;
        if (controllerDesc.Rotary)
        {
            ++buttonCount;
        }

        CopyTo(buttonCount, recordSpan[EthernetObjectId..]);

        if (controllerDesc.Ethernet)
        {
            // Without a unique id from a physical controller, a fixed fallback seed is written.
            CopyTo(uniqueId is not null ? CloudConnection.GetMACAddressSeed(uniqueId) : 0x7FFF_FFFF,
                recordSpan.Slice(IOPortsObjectId + 4, 4));
        }

        return (BoardTypeObjectId, record);
    }

    private static (uint objectId, ReadOnlyMemory<byte> objectData) BuildSerialRecord(ControllerDocument controller)
    {
        var record = new byte[4];
        var recordSpan = record.AsSpan();

        var serialCommFlags = 0u;

        var serialConnections = controller.SerialConnections;
        if (serialConnections is not null)
        {
            foreach (var serialConnection in serialConnections)
            {
                // A mode outside the four listed throws, aborting the whole build.
                var commMode = serialConnection.Mode switch
                {
                    SerialConnectionMode.Serial => 0u,
                    SerialConnectionMode.InfraRed => 1u,
                    SerialConnectionMode.Mixed => 2u,
                    SerialConnectionMode.NebulaMesh => 3u,
                    _ => throw new NotImplementedException()
                };
                var port = serialConnection.Port;
                // Each port gets two bits at (port - 1) * 2; e.g. port 3 in InfraRed mode sets 1
                // << 4 = 0x10. Ports without a connection read as 0, the Serial code.
                serialCommFlags |= commMode << ((port - 1) * 2);
            }
        }

        CopyTo(serialCommFlags, recordSpan);

        return (SerialObjectId, record);
    }

    private static (uint objectId, ReadOnlyMemory<byte> objectData) BuildIOPortsRecord(ControllerDocument controller)
    {
        var ports = controller.IOPorts;
        if (ports is null)
        {
            return (IOPortsObjectId, ReadOnlyMemory<byte>.Empty);
        }

        // Each port gets 16 bytes, slotted by PortNumber rather than list order: three ports give
        // 48 bytes and port 2 fills 16..32. A number outside 1..Count makes the slice throw.
        var record = new byte[ports.Count * IOPortsObjectId];
        var recordSpan = record.AsSpan();
        recordSpan.Fill(0);

        foreach (var port in ports)
        {
            int offset = (port.PortNumber - 1) * IOPortsObjectId;
            var slice = recordSpan[offset..(offset + IOPortsObjectId)];
            var ioPortId = ControllerTable.GetIOPortId(port);
            // Slot: port id at 0..4, option byte at 4 (outputs only: 0x01 for a low default level,
            // 0x02 otherwise), zeros at 5..8, low and high handler ids at 8..12 and 12..16, each
            // chained from the port id.
            CopyTo(ioPortId, slice[..4]);
            byte options = 0;
            if (port.Mode == IOPortMode.Output)
            {
                options = port.DefaultLevel == IOPortLevel.Low ? (byte)0x01 : (byte)0x02;
            }
            slice[4] = options;
            CopyTo(ControllerTable.GetEventHandlerId(port.GetLowEventHandler(), ioPortId), slice[8..12]);
            CopyTo(ControllerTable.GetEventHandlerId(port.GetHighEventHandler(), ioPortId), slice[0x0C..0x10]);
        }

        return (IOPortsObjectId, record);
    }

    private static (uint objectId, ReadOnlyMemory<byte> objectData) BuildEthernetRecord(ControllerDocument controller)
    {
        var ethernetSettings = controller.EthernetSettings;
        if (ethernetSettings is null || ethernetSettings.DHCPMode)
        {
            // DHCP or no settings still yields the record, with no data.
            return (EthernetObjectId, ReadOnlyMemory<byte>.Empty);
        }

        // Address, netmask and gateway take 4 bytes each, in that order; a null one stays zero.
        var record = new byte[3 * 4];
        var recordSpan = record.AsSpan();
        recordSpan.Fill(0);

        var address = ethernetSettings.Address;
        if (address is not null)
        {
            CopyTo(address.GetAddressBytes(), recordSpan[..4]);
        }

        address = ethernetSettings.Netmask;
        if (address is not null)
        {
            CopyTo(address.GetAddressBytes(), recordSpan[4..8]);
        }

        address = ethernetSettings.Gateway;
        if (address is not null)
        {
            CopyTo(address.GetAddressBytes(), recordSpan[8..12]);
        }

        return (EthernetObjectId, record);
    }

    private static (uint objectId, ReadOnlyMemory<byte> objectData) BuildTimersRecord(ControllerDocument controller)
    {
        var timers = controller.Timers;
        // The record is always 192 bytes, 16 slots of 12; a 17th timer slices past the end and
        // throws.
        var record = new byte[12 * 16];
        var recordSpan = record.AsSpan();
        recordSpan.Fill(0);

        int offset = 0;
        foreach (var timer in timers)
        {
            var slice = recordSpan[offset..(offset + 12)];
            offset += 12;

            // Slot: timer id at 0..4, timeout at 4..8, option byte at 8 with bit 0 for key-press
            // and bit 1 for I/O-port auto-start, zeros at 9..12.
            CopyTo(ControllerTable.GetTimerId(timer), slice[..4]);
            CopyTo(timer.Timeout, slice[4..8]);
            byte options = (byte)0;
            if (timer.AutoStartKeyPress)
            {
                options |= 0x01;
            }
            if (timer.AutoStartIOPort)
            {
                options |= 0x02;
            }
            slice[8] = options;
        }

        return (TimersObjectId, record);
    }
}
