/*
 * Builds the device feedback image, which lets the controller recognise a device's reply to a
 * state query. It covers the serial device in each serial slot and each Ethernet device. For each
 * state property with a GetProperty code, it emits one record keyed by the property ID. A record
 * is a 12-byte header followed by up to 30 eight-byte state records. Each state record pairs a
 * CRC-32C of an expected response with a state ID. The header carries the same get-property
 * control ID that the control image uses for the query, which ties a query to its response
 * matchers.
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

internal class DeviceFeedbackImageBuilder : ImageBuilder
{
    /// <summary>
    /// Table item capacity given to the IndexedContentBuilder that Build creates.
    /// </summary>
    private const int MaxTableItemCapacity = 1024;

    public DeviceFeedbackImageBuilder(ControllerBinary binary, ControllerTable controllerTable)
        : base(binary, controllerTable)
    {
    }

    public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
    {
        var builder = new IndexedContentBuilder(new byte[capacity], MaxTableItemCapacity);
        // Only SerialDevice is read here, so infrared devices produce no feedback records.
        if (Controller.SerialConnections is { } serialConns)
        {
            for (var port = 1; port <= serialConns.Count; ++port)
            {
                var serialConn = serialConns[port - 1];
                if (serialConn.SerialDevice is { } serialDevice)
                {
                    AddDevice(builder, serialDevice);
                }
            }
        }

        if (Controller.EthernetConnections is { } ethConns)
        {
            foreach (var ethConn in ethConns)
            {
                if (ethConn.EthernetDevice is not { } ethDevice)
                {
                    continue;
                }

                AddDevice(builder, ethDevice);
            }
        }

        image = builder.Finalize();
        return true;
    }

    /// <summary>
    /// Properties with any other prototype, range properties included, and all actions are skipped
    /// here without error.
    /// </summary>
    private static void AddDevice(IndexedContentBuilder builder, DeviceDocument device)
    {
        foreach (var property in device.GetProperties())
        {
            switch (property.Prototype)
            {
                case StatePrototype:
                {
                    if (property.DriverProperty.ClientCodes.Any(cc => cc.Type == ClientCodeType.GetProperty))
                    {
                        var (id, content) = BuildGetStatePropertyRecord(property);
                        builder.AddContent(id, content.Span);
                    }

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Take(30) caps the responses. For example, 35 responses give a count of 30 and a 12 + 30 × 8
    /// = 252-byte record, while no responses give a bare 12-byte header with count 0.
    /// </summary>
    private static (uint Id, ReadOnlyMemory<byte> Content) BuildGetStatePropertyRecord(DevicePropertyAdapter property)
    {
        var responses = property.DriverProperty.ClientCodes
            .Where(cc => cc.Type == ClientCodeType.GetStatePropertyResponse)
            .Take(30)
            .ToList();
        var blocks = new List<ReadOnlyMemory<byte>>(1 + responses.Count);
        var header = new Header(property, responses.Count);
        blocks.Add(header.Bytes);
        foreach (var response in responses)
        {
            var stateResponse = new StateRecord(response.ByteCode, response.State);
            blocks.Add(stateResponse.Bytes);
        }

        return (ControllerTable.GetPropertyId(property), ConcatBlocks(blocks));
    }

    private static ReadOnlyMemory<byte> ConcatBlocks(IReadOnlyList<ReadOnlyMemory<byte>> blocks)
    {
        var totalLength = blocks.Sum(block => block.Length);
        var buffer = new byte[totalLength];
        var writer = buffer.AsSpan();
        foreach (var block in blocks)
        {
            block.Span.CopyTo(writer);
            writer = writer[block.Length..];
        }

        return buffer;
    }

    private abstract class HeaderBase
    {
        public abstract ReadOnlyMemory<byte> Bytes { get; }
    }

    private class Header : HeaderBase
    {
        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        /// <summary>
        /// Layout: bytes 0-3 hold the get-property control ID, bytes 4-7 the property ID, byte 8
        /// the state count and bytes 9-11 zero. The clamp matches the caller's limit of 30, so the
        /// count fits in one byte.
        /// </summary>
        public Header(IProperty property, int numberStates)
        {
            bytes_ = new byte[12];
            var writer = bytes_.AsSpan();
            writer.Fill(0);

            CopyTo(ControllerTable.GetGetPropertyControlId(property), writer.Slice(0, 4));
            CopyTo(ControllerTable.GetPropertyId(property), writer.Slice(4, 4));

            if (numberStates > 30)
            {
                numberStates = 30;
            }

            writer[8] = (byte)numberStates;
        }
    }

    private class StateRecord : HeaderBase
    {
        private readonly byte[] bytes_;

        public override ReadOnlyMemory<byte> Bytes => bytes_;

        /// <summary>
        /// A reply is matched by the CRC-32C of its whole byte code (bytes 0-4) rather than the
        /// bytes themselves; bytes 4-7 give the state ID it maps to.
        /// </summary>
        public StateRecord(byte[] response, string state)
        {
            bytes_ = new byte[8];
            var writer = bytes_.AsSpan();
            writer.Fill(0);

            CopyTo(CRC32C.Compute(response), writer.Slice(0, 4));
            CopyTo(ControllerTable.GetStateId(state), writer.Slice(4, 4));
        }
    }
}
