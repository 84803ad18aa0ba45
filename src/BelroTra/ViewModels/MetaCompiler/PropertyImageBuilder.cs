/*
 * Builds the image of this controller's tracked properties, one record per property keyed by its
 * property id, in an IndexedContentBuilder over a buffer of the given capacity. State properties
 * list their state ids, and range properties hold their bounds and step. Build returns true, and
 * any other prototype type throws NotSupportedException.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using global::Scripting.DeviceDrivers;
using BelroTra.ViewModels.ControlNodes;

namespace BelroTra.ViewModels.MetaCompiler
{
    internal class PropertyImageBuilder : ImageBuilder
    {
        public PropertyImageBuilder(ControllerBinary binary, ControllerTable controllerTable) : base(binary,
            controllerTable)
        {
        }

        public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
        {
            var properties = controllerTable_.TrackedProperties;

            var builder = new IndexedContentBuilder(new byte[capacity], properties.Count);

            foreach (var property in properties)
            {
                var (id, memory) = BuildPropertyRecord(property);
                builder.AddContent(id, memory.Span);
            }

            image = builder.Finalize();

            return true;
        }

        /// <summary>
        /// In a state record, bytes 0–3 stay zero, bytes 4–7 hold the first state's id, and each
        /// state's id follows in 4 bytes from offset 8. Three states give 8 + 3 × 4 = 20 bytes, and
        /// no states give 8 zero bytes.
        /// </summary>
        private static (uint id, ReadOnlyMemory<byte> memory) BuildPropertyRecord(IProperty property)
        {
            var id = ControllerTable.GetPropertyId(property);

            if (property.GetPrototypeType() == PrototypeType.State)
            {
                var states = ((StatePrototype)property.Prototype).States;
                var buffer = new byte[8 + states.Count * 4];

                var span = buffer.AsSpan();
                span.Fill(0);

                if (states.Count != 0)
                {
                    var valueStateId = ControllerTable.GetStateId(states[0]);
                    CopyTo(valueStateId, span[4..]);
                }

                for (var stateIndex = 0; stateIndex < states.Count; stateIndex++)
                {
                    var state = states[stateIndex];

                    var myState = span[(8 + stateIndex * 4)..];
                    var stateId = ControllerTable.GetStateId(state);
                    CopyTo(stateId, myState[..]);
                }

                return (id, buffer);
            }

            if (property.GetPrototypeType() == PrototypeType.Range)
            {
                var prototype = (RangePrototype)property.Prototype;
                var buffer = new byte[16];
                var span = buffer.AsSpan();
                span.Fill(0);

                // Byte 0 set to 1 marks a range record, while state records leave it zero.
                // Minimum, Maximum and Step are narrowed to float and written at offsets 4, 8 and
                // 12.
                span[0] = 1;
                CopyTo((float)prototype.Minimum, span[4..]);
                CopyTo((float)prototype.Maximum, span[8..]);
                CopyTo((float)prototype.Step, span[12..]);

                return (id, buffer);
            }

            throw new NotSupportedException();
        }
    }
}
