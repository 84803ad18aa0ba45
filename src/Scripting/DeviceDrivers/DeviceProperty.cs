/*
 * Describes one named device property built from its client code lines. Its prototype is inferred
 * from those lines. Any line that sets a state or answers a state query makes it a state
 * prototype. Otherwise the first range setter or range response supplies a range prototype.
 * Definition renders as "name: prototype-definition". A missing section falls back to
 * "Properties", and IsDefaultSection records that fallback.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Scripting.DeviceClients;

namespace Scripting.DeviceDrivers;

internal sealed class DeviceProperty : IDeviceElement
{
    public const string DefaultSection = "Properties";

    private readonly ImmutableArray<ClientCode> clientCodes_;
    private string? sourceCode_;

    public bool IsDefaultSection { get; }
    public string Section { get; }
    public string Name { get; }
    public string Definition { get; }

    public PrototypeType GetPrototypeType()
        => Prototype.PrototypeType;

    public Prototype Prototype { get; }

    public ImmutableArray<ClientCode> ClientCodes => clientCodes_;

    public string SourceCode
    {
        // Joins every formatted line, each ending with '\n', on first use and caches the text for
        // later calls.
        get
        {
            if (sourceCode_ != null)
                return sourceCode_;

            var builder = new StringBuilder();
            foreach (var line in clientCodes_)
                builder.Append(line.FormattedLine).Append('\n');

            return sourceCode_ = builder.ToString();
        }
    }

    public DeviceProperty(string name, IEnumerable<ClientCode> clientCodes)
        : this(null, name, clientCodes)
    { }

    public DeviceProperty(string? section, string name, IEnumerable<ClientCode> clientCodes)
    {
        // The client codes are copied once into an immutable array, so the source sequence is not
        // enumerated again.
        clientCodes_ = ImmutableArray.CreateRange(clientCodes);

        Prototype prototype;
        if (clientCodes_.Any(cc => cc.Type is ClientCodeType.SetStateProperty
            or ClientCodeType.GetStatePropertyResponse))
        {
            var states = new List<string>();
            foreach (var cc in clientCodes_)
            {
                // A state can come from both a setter and a getter response; it is listed once.
                if (cc.Type is ClientCodeType.SetStateProperty or ClientCodeType.GetStatePropertyResponse
                    && !states.Contains(cc.State))
                    states.Add(cc.State);
            }

            prototype = StatePrototype.Create(states, false);
        }
        else
        {
            // First throws InvalidOperationException when there is no range line. So a property
            // with neither state nor range lines cannot be built.
            prototype = new RangePrototype(
                clientCodes_.First(
                    cc => cc.Type is ClientCodeType.SetRangeProperty
                    or ClientCodeType.GetRangePropertyResponse).FirstRange);
        }

        // Null selects the default section and sets IsDefaultSection. Passing "Properties"
        // explicitly leaves it false.
        IsDefaultSection = section == null;
        Section = section ?? DefaultSection;
        Name = name;
        Definition = MakeDefinition(name, prototype);
        Prototype = prototype;
    }

    public static string MakeDefinition(string name, Prototype prototype)
    {
        var definition = new StringBuilder();
        definition.Append(name).Append(": ").Append(prototype.GetDefinition());

        return definition.ToString();
    }
}
