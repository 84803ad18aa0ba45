/*
 * Builds the device control image, which holds one record per device command that the controller
 * can send, keyed by IDs from ControllerTable and packed by an IndexedContentBuilder. Build walks
 * the serial connection slots and then the Ethernet connections, makes one client header per
 * device and passes it to AddDevice, which reuses it for every record of that device. Each record
 * is a fixed 28-byte prefix followed by the driver's byte code: an 8-byte client header, a 4-byte
 * feedback header, an 8-byte range header and an 8-byte checksum header. Build returns true
 * whenever it completes; unsupported prototypes, protocols or range formats throw instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using Scripting.DeviceClients;
using Scripting.DeviceDrivers;
using Scripting.Utilities;

namespace BelroTra.ViewModels.MetaCompiler;

internal class DeviceControlImageBuilder : ImageBuilder
{
    /// <summary>
    /// Table item capacity given to the IndexedContentBuilder that Build creates.
    /// </summary>
    private const int MaxTableItemCapacity = 1024;

    public DeviceControlImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
        : base(binary, controllerTable)
    {
    }

    /// <summary>
    /// capacity sizes the backing buffer of the IndexedContentBuilder, and image is whatever
    /// Finalize returns.
    /// </summary>
    public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
    {
        var builder = new IndexedContentBuilder(new byte[capacity], MaxTableItemCapacity);
        if (Controller.SerialConnections is { } serialConns)
        {
            // Ports are 1-based: list index 0 is port 1, and that number goes into byte 1 of the
            // serial header.
            for (var port = 1; port <= serialConns.Count; ++port)
            {
                var serialConn = serialConns[port - 1];
                // Slot 0 holds the serial device or infrared device 0, so a serial device wins over
                // infrared 0; infrared 1 adds its own records in every mode.
                if (serialConn.SerialDevice is { } serialDevice)
                {
                    var header = new SerialRawHeader(port, serialDevice);
                    AddDevice(builder, header, serialDevice);
                }
                else if (serialConn.InfraRedDevice0 is { } ir0Device)
                {
                    // Infrared headers take the port stored on the connection, not the loop's port
                    // number.
                    var header = new InfraRedHeader(serialConn.InfraRedPort0, Controller, ir0Device);
                    AddDevice(builder, header, ir0Device);
                }
                if (serialConn.InfraRedDevice1 is { } ir1Device)
                {
                    var header = new InfraRedHeader(serialConn.InfraRedPort1, Controller, ir1Device);
                    AddDevice(builder, header, ir1Device);
                }
            }
        }

        // Ethernet records are added after all serial and infrared records.
        if (Controller.EthernetConnections is { } ethConns)
        {
            foreach (var ethConn in ethConns)
            {
                if (ethConn.EthernetDevice is not { } ethDevice)
                {
                    continue;
                }

                var header = new EthernetRawHeader(ethDevice);
                AddDevice(builder, header, ethDevice);
            }
        }

        image = builder.Finalize();
        return true;
    }

    /// <summary>
    /// Each StatePrototype property yields one set record per state that has a SetStateProperty
    /// code, plus one get record if a GetProperty code exists. Each RangePrototype property yields
    /// exactly one set-range record, which needs a SetRangeProperty code. Each action then adds one
    /// record.
    /// </summary>
    private static void AddDevice(IndexedContentBuilder builder, ClientHeader clientHeader, DeviceDocument device)
    {
        foreach (var property in device.GetProperties())
        {
            switch (property.Prototype)
            {
                case StatePrototype statePrototype:
                {
                    // A state that no SetStateProperty code sets (a read-only property, or one its
                    // getter alone reports) gets no set record.
                    foreach (var state in statePrototype.States.Where(s => property.DriverProperty.ClientCodes
                                 .Any(cc => cc.Type == ClientCodeType.SetStateProperty && cc.State == s)))
                    {
                        var (id, content) = BuildSetStatePropertyRecord(clientHeader, property, state);
                        builder.AddContent(id, content.Span);
                    }
                    
                    if (property.DriverProperty.ClientCodes.Any(cc => cc.Type == ClientCodeType.GetProperty))
                    {
                        var (id, content) = BuildGetStatePropertyRecord(clientHeader, property);
                        builder.AddContent(id, content.Span);
                    }

                    break;
                }
                case RangePrototype rangePrototype:
                {
                    var (id, content) = BuildSetRangePropertyRecord(clientHeader, property, rangePrototype);
                    builder.AddContent(id, content.Span);
                    break;
                }
                default:
                    // Any other prototype aborts the whole build.
                    throw new InvalidOperationException();
            }
        }

        foreach (var action in device.GetActions())
        {
            var (id, content) = BuildActionRecord(clientHeader, action);
            builder.AddContent(id, content.Span);
        }
    }

    /// <summary>
    /// When several SetStateProperty codes match the same state, First uses only the earliest one;
    /// feedback, range and checksum blocks stay zeroed.
    /// </summary>
    private static (uint Id, ReadOnlyMemory<byte> Content) BuildSetStatePropertyRecord(ClientHeader clientHeader,
        DevicePropertyAdapter property, string state)
    {
        var clientCode = property.DriverProperty.ClientCodes
            .First(cc => cc.Type == ClientCodeType.SetStateProperty && cc.State == state);
        var byteCode = clientCode.ByteCode;
        return (ControllerTable.GetSetPropertyControlId(property, state),
            ConcatBlocks(clientHeader, FeedbackHeader.Empty, RangeHeader.Empty, ChecksumHeader.Empty, byteCode));
    }

    /// <summary>
    /// Only get-state records set the feedback flag. Their ID comes from GetGetPropertyControlId,
    /// the same call that fills bytes 0-3 of the feedback image's header for this property.
    /// </summary>
    private static (uint Id, ReadOnlyMemory<byte> Content) BuildGetStatePropertyRecord(ClientHeader clientHeader,
        DevicePropertyAdapter property)
    {
        var feedbackHeader = new FeedbackHeader(true);
        var clientCode = property.DriverProperty.ClientCodes.First(cc => cc.Type == ClientCodeType.GetProperty);
        var byteCode = clientCode.ByteCode;
        return (ControllerTable.GetGetPropertyControlId(property),
            ConcatBlocks(clientHeader, feedbackHeader, RangeHeader.Empty, ChecksumHeader.Empty, byteCode));
    }

    /// <summary>
    /// Only range records carry non-empty range and checksum headers, both read from the first
    /// SetRangeProperty code. First throws if the driver property has no such code. The ID is the
    /// plain property ID, not a control ID.
    /// </summary>
    private static (uint Id, ReadOnlyMemory<byte> Content) BuildSetRangePropertyRecord(ClientHeader clientHeader,
        DevicePropertyAdapter property, RangePrototype range)
    {
        var clientCode = property.DriverProperty.ClientCodes
            .First(cc => cc.Type == ClientCodeType.SetRangeProperty);
        var byteCode = clientCode.ByteCode;
        return (ControllerTable.GetPropertyId(property),
            ConcatBlocks(clientHeader, FeedbackHeader.Empty, new RangeHeader(clientCode, range),
                new ChecksumHeader(clientCode, range), byteCode));
    }

    private static (uint Id, ReadOnlyMemory<byte> Content) BuildActionRecord(ClientHeader clientHeader,
        DeviceActionAdapter action)
    {
        // Action records use the action's ReqCode byte code with all optional headers zeroed.
        var id = ControllerTable.GetActionControlId(action);
        var byteCode = action.DriverAction.ReqCode.ByteCode;
        return (id, ConcatBlocks(clientHeader, FeedbackHeader.Empty, RangeHeader.Empty, ChecksumHeader.Empty, byteCode));
    }

    /// <summary>
    /// Copies the five blocks into one new array. The total is 8 + 4 + 8 + 8 + byte code length, so
    /// a 6-byte code gives a 34-byte record.
    /// </summary>
    private static ReadOnlyMemory<byte> ConcatBlocks(ClientHeader clientHeader, FeedbackHeader feedbackHeader,
        RangeHeader rangeHeader, ChecksumHeader checksumHeader, byte[] byteCode)
    {
        // This order fixes the offsets: client header 0-7, feedback 8-11, range 12-19, checksum
        // 20-27, byte code from 28 onward.
        var blocks = new ReadOnlyMemory<byte>[]
        {
            clientHeader.Bytes,
            feedbackHeader.Bytes,
            rangeHeader.Bytes,
            checksumHeader.Bytes,
            byteCode
        };
        var totalLength = blocks.Sum(block => block.Length);
        var buffer = new byte[totalLength];
        var writer = buffer.AsSpan();
        foreach (var block in blocks)
        {
            block.Span.CopyTo(writer);
            // Move the write window past the block just copied so the next block follows it
            // directly.
            writer = writer[block.Length..];
        }

        return buffer;
    }

    /// <summary>
    /// A header is a fixed-size byte block that ConcatBlocks copies into a record.
    /// </summary>
    private abstract class HeaderBase
    {
        public abstract ReadOnlyMemory<byte> Bytes { get; }
    }

    /// <summary>
    /// Transport-specific header. All three subclasses produce 8 bytes, which keeps the later
    /// offsets fixed.
    /// </summary>
    private abstract class ClientHeader : HeaderBase
    {
    }

    private class SerialRawHeader : ClientHeader
    {
        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        /// <summary>
        /// Layout: byte 0 holds protocol 0 (serial), byte 1 the port cast to a byte, bytes 2-3 are
        /// zero, and bytes 4-7 hold the device baud rate.
        /// </summary>
        public SerialRawHeader(int port, SerialDeviceDocument device)
        {
            bytes_ = new byte[8];
            var writer = bytes_.AsSpan();
            writer.Fill(0);
            var baudRate = device.BaudRate;

            writer[0] = (byte)0; // Protocol
            writer[1] = (byte)port; // Port
            CopyTo(baudRate, writer.Slice(4, 4));
        }
    }

    private class InfraRedHeader : ClientHeader
    {
        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        /// <summary>
        /// Layout: byte 0 holds protocol 1 (infrared) and byte 1 the port. Bytes 4-5 and 6-7 hold
        /// the high and low carrier frequency factors, each cast to ushort. The factors depend on
        /// the controller family.
        /// </summary>
        public InfraRedHeader(int port, ControllerDocument controller, InfraRedDeviceDocument device)
        {
            bytes_ = new byte[8];
            var writer = bytes_.AsSpan();
            writer.Fill(0);
            var family = controller.ControllerDesc.Family;
            var (high, low) = device.CalculateCarrierFrequencyFactors(family);

            writer[0] = (byte)1; // Protocol
            writer[1] = (byte)port; // Port
            CopyTo((ushort)high, writer.Slice(4, 2));
            CopyTo((ushort)low, writer.Slice(6, 2));
        }
    }

    private class EthernetRawHeader : ClientHeader
    {
        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        /// <summary>
        /// Layout: byte 0 holds the protocol code, byte 1 is zero, bytes 2-3 hold the port number
        /// cast to ushort, and bytes 4-7 hold the address bytes.
        /// </summary>
        public EthernetRawHeader(EthernetDeviceDocument device)
        {
            bytes_ = new byte[8];
            var writer = bytes_.AsSpan();
            writer.Fill(0);
            var protocol = device.Protocol;
            var port = (ushort)device.PortNumber;
            var address = device.Address;
            writer[0] = protocol switch // Protocol
            {
                IPProtocol.TCP => (byte)0x30,
                IPProtocol.UDP => (byte)0x70,
                _ => throw new NotSupportedException()
            };
            CopyTo(port, writer.Slice(2, 2));
            // With no address, bytes 4-7 stay zero.
            if (address is not null)
            {
                CopyTo(address.GetAddressBytes(), writer.Slice(4, 4));
            }
        }
    }

    private class FeedbackHeader : HeaderBase
    {
        /// <summary>
        /// Four bytes; byte 0 is 1 only for get-state records. Empty is an all-zero instance shared
        /// by every other record.
        /// </summary>
        public static readonly FeedbackHeader Empty = new(false);

        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        public FeedbackHeader(bool enabled)
        {
            bytes_ = new byte[4];
            var writer = bytes_.AsSpan();
            writer.Fill((byte)0);
            if (enabled)
            {
                writer[0] = (byte)1;
            }
        }
    }

    private class RangeHeader : HeaderBase
    {
        /// <summary>
        /// All-zero range block shared by every record that has no range.
        /// </summary>
        public static readonly RangeHeader Empty = new();

        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        private RangeHeader()
        {
            bytes_ = new byte[8];
            bytes_.AsSpan().Fill(0);
        }

        /// <summary>
        /// Layout: byte 0 holds a format code, bytes 2-3 the position of the first range, and bytes
        /// 4-5 its width. The codes are: d is 8 with width 0, X2 is 9 with width 2, u1 is 16 with
        /// width 1. Any other format throws NotImplementedException.
        /// </summary>
        public RangeHeader(ClientCode clientCode, RangePrototype rangePrototype)
        {
            bytes_ = new byte[8];
            var writer = bytes_.AsSpan();
            writer.Fill(0);
            var range = clientCode.FirstRange;

            // The position is written before the format is checked, so every supported format
            // carries it.
            CopyTo((ushort)range.Position, writer.Slice(2, 2));

            var format = range.Format;

            if (format is "d")
            {
                writer[0] = (byte)8;
                return;
            }

            if (format == "X2")
            {
                writer[0] = (byte)9;
                CopyTo((ushort)2, writer.Slice(4, 2));
                return;
            }

            if (format == "u1")
            {
                writer[0] = (byte)16;
                CopyTo((ushort)1, writer.Slice(4, 2));
                return;
            }

            throw new NotImplementedException();
        }
    }

    private class ChecksumHeader : HeaderBase
    {
        /// <summary>
        /// All-zero checksum block shared by every record that has no checksum.
        /// </summary>
        public static readonly ChecksumHeader Empty = new();

        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        private ChecksumHeader()
        {
            bytes_ = new byte[8];
            bytes_.AsSpan().Fill(0);
        }

        /// <summary>
        /// Layout: byte 0 holds the algorithm, bytes 2-3 the offset and bytes 4-5 the position. All
        /// 8 bytes stay zero when the code has no checksum.
        /// </summary>
        public ChecksumHeader(ClientCode clientCode, RangePrototype rangePrototype)
        {
            bytes_ = new byte[8];
            var writer = bytes_.AsSpan();
            writer.Fill(0);
            if (!clientCode.TryGetChecksum(out var checksum))
            {
                return;
            }

            var value = checksum.Value;
            var algo = value.Algorithm;
            var position = value.Position;

            writer[0] = (byte)algo;
            CopyTo((ushort)position, writer.Slice(4, 2));

            var offset = value.Offset;
            // A non-negative offset is written unchanged. A negative one counts back from the
            // checksum position and becomes absolute here.
            if (offset < 0)
            {
                if (clientCode.Type != ClientCodeType.SetRangeProperty)
                {
                    // Example: position 10 with offset -4 gives 6; position 3 with offset -5 gives
                    // -2, which is clamped to 0.
                    offset = position + offset;
                    if (offset < 0)
                    {
                        offset = 0;
                    }
                }
                else
                {
                    // For range codes the width of the inserted value is also added: position 10,
                    // X2 (width 2) and offset -4 give 8.
                    var range = clientCode.FirstRange;
                    var format = range.Format;

                    if (format == "X2")
                    {
                        // 2 bytes for X2
                        offset = position + 2 + offset;
                    }
                    else if (format == "u1")
                    {
                        // 1 bytes for u1
                        offset = position + 1 + offset;
                    }
                    else
                    {
                        // When the offset is negative, any format other than X2 or u1, d included,
                        // throws here.
                        throw new NotImplementedException();
                    }

                    if (offset < 0)
                    {
                        offset = 0;
                    }
                }
            }

            // The resolved offset is cast to ushort before it is written.
            CopyTo((ushort)offset, writer.Slice(2, 2));
        }
    }
}
