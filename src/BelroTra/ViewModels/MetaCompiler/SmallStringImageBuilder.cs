/*
 * Writes each distinct state name used by this controller's tracked state properties as a string
 * entry keyed by ControllerTable.CreateStringId. Names are compared exactly, so "On" and "on"
 * become two entries. With no state names, it returns an empty image without allocating a buffer
 * and still reports success.
 */
using global::Scripting.DeviceDrivers;

namespace BelroTra.ViewModels.MetaCompiler
{
    internal class SmallStringImageBuilder : ImageBuilder
    {
        public SmallStringImageBuilder(ControllerBinary binary, ControllerTable controllerTable) : base(binary,
            controllerTable)
        {
        }

        public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
        {
            var properties = controllerTable_.TrackedProperties;
            var states = new HashSet<string>(StringComparer.InvariantCulture);
            foreach (var property in properties)
                if (property.Prototype is StatePrototype statePrototype)
                    foreach (var state in statePrototype.States)
                        states.Add(state);

            if (states.Count == 0)
            {
                image = ReadOnlyMemory<byte>.Empty;
                return true;
            }

            var builder = new IndexedContentBuilder(new byte[capacity], states.Count);

            foreach (var state in states)
            {
                var id = ControllerTable.CreateStringId(state);
                builder.AddContent(id, state);
            }

            image = builder.Finalize();

            return true;
        }
    }
}
