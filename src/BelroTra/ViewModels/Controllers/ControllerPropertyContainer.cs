/*
 * The properties section of a controller. It loads ControllerProperty children from XML and
 * creates new ones from a ControllerPropertyBlueprint, picking a range or state prototype by the
 * blueprint's kind. The ControllerDocument constructor argument is discarded.
 */
using System.Xml.Linq;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.Models;
using Scripting.DeviceDrivers;

namespace BelroTra.ViewModels.Controllers;

internal class ControllerPropertyContainer :
    FactoryContainerNode<ControllerProperty, ControllerPropertyBlueprint>
{
    private static readonly XName MyXName = "Properties";
    public static XName GetXName() => MyXName;
    private const string MyTitle = "Properties";

    public ControllerPropertyContainer(ModuleOuterContainer parent, ControllerDocument _, NodeModel controllerModel,
        XElement element) :
        base(new NodeModel(MyXName, element), parent, MyTitle)
    {
        Model.InitAndConnect(this, controllerModel);

       LoadChildren(Create);
    }

    public IReadOnlyList<ControllerProperty> Properties => Children;

    private ControllerProperty? Create(XElement element)
    {
        // Only elements named Property reach ControllerProperty.Create, other elements give null,
        // and Create itself can also return null.
        return element.Name == ControllerProperty.GetXName() ? ControllerProperty.Create(this, Model, element) : null;
    }

    // FactoryNode Implementations
    protected override ControllerPropertyBlueprint GetFactoryBlueprint() => new(Children);

    /// <summary>
    /// Range builds a RangePrototype from the blueprint's min, max and step. State is parsed from
    /// the States text, and any other kind throws.
    /// </summary>
    protected override ControllerProperty FactoryCreate(ControllerPropertyBlueprint blueprint) => blueprint.PrototypeType switch
    {
        PrototypeType.Range => new ControllerProperty(this, Model,
            new RangePrototype(blueprint.RangeMin, blueprint.RangeMax, blueprint.RangeStep), blueprint.Name),
        PrototypeType.State => CreateControllerState(blueprint),
        _ => throw new InvalidOperationException()
    };

    private ControllerProperty CreateControllerState(ControllerPropertyBlueprint blueprint)
    {
        // For example, "On, Off,,Warm " gives On, Off and Warm, while an empty or comma-only
        // string gives nothing and throws.
        var states = from s in blueprint.States.Split(',', StringSplitOptions.RemoveEmptyEntries) select s.Trim();
        if (!states.Any())
            throw new InvalidOperationException();
        return new ControllerProperty(this, Model, StatePrototype.Create(states), blueprint.Name);
    }
}
