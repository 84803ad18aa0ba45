/*
 * Builds an image that lists, for each state-type property tracked in globalTable_, the ids of the
 * event handler and the control that set the property to each of its states. Other properties are
 * skipped. The entry count passed to the builder uses the same filter, so it matches the entries
 * added.
 */
using System.Buffers.Binary;
using global::Scripting.DeviceDrivers;

namespace BelroTra.ViewModels.MetaCompiler
{
    internal class PropertyStatesImageBuilder : ImageBuilder
    {
        public PropertyStatesImageBuilder(ControllerBinary binary, ControllerTable controllerTable) : base(binary,
            controllerTable)
        {
        }

        public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
        {
            var properties = globalTable_.TrackedProperties;

            var builder = new IndexedContentBuilder(new byte[capacity],
                properties.Count(property => property.GetPrototypeType() == PrototypeType.State));

            foreach (var property in properties)
            {
                if (property.GetPrototypeType() == PrototypeType.State)
                {
                    var id = ControllerTable.GetPropertyId(property);

                    var states = ((StatePrototype)property.Prototype).States;
                    // Each state takes 8 bytes: the event handler id at offset 0 and the control
                    // id at offset 4. A property with 2 states gets 16 bytes, and one with none
                    // gets an empty entry.
                    var buffer = new byte[states.Count * 8];

                    for (var stateIndex = 0; stateIndex < states.Count; stateIndex++)
                    {
                        var state = states[stateIndex];
                        var myState = buffer.AsSpan(stateIndex * 8, 8);

                        var eventHandlerId = ControllerTable.GetSetPropertyEventHandlerId(property, state);
                        CopyTo(eventHandlerId, myState[..]);

                        var propertyControlId = ControllerTable.GetSetPropertyControlId(property, state);
                        CopyTo(propertyControlId, myState[4..]);
                    }

                    builder.AddContent(id, buffer);
                }
            }

            image = builder.Finalize();
            return true;
        }
    }
}
