/*
 * Keeps a solution's list of controller documents and builds each one either from its saved XML
 * element or from a descriptor and a name. The constructor connects this node's model to the
 * parent's model and then loads the children, each built through the XML factory. New controllers
 * come from CreateController or the factory-node hook, and both go through the descriptor-and-name
 * factory. GetOtherControllers caches, per controller, a list of every other controller, and the
 * child insert and remove hooks edit each cached list so views bound to them follow changes.
 */
using System.Xml.Linq;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Models;
using Scripting.Controllers;
using WpfFramework.Mvvm.Collections;
using WpfFramework.Utilities;

namespace BelroTra.ViewModels.Controllers;

internal class ControllerContainer :
    FactoryContainerNode<ControllerDocument, ControllerBlueprint>
{
    public static XName GetXName() => MyXName;

    private const string MyTitle = "Controllers";
    private static readonly XName MyXName = "Controllers";

    public ControllerContainer(SolutionDocument parent, NodeModel parentModel, XElement element) :
        base(new NodeModel(MyXName, element), parent, MyTitle)
    {
        // The model is connected before LoadChildren because each child receives this node's Model
        // as its parent model.
        Model.InitAndConnect(this, parentModel);

        LoadChildren(Create);
    }

    public IReadOnlyList<ControllerDocument> Controllers => Children;

    // Standard separate controller, no references to others.
    private ControllerDocument? Create(XElement element)
    {
        // An element with no Model attribute, or one whose value ControllerDesc.Create cannot
        // resolve, yields null rather than an exception.
        var modelAttribute = element.Attribute(ControllerDocument.GetModelXName());
        if (modelAttribute is null)
          return null;
        var descriptor = ControllerDesc.Create(modelAttribute.Value);
        if (descriptor is null)
          return null;

        // The family picks the concrete class, and the cast on the KCS arm gives the switch
        // expression a common ControllerDocument type. An unlisted family throws
        // NotSupportedException instead of returning null.
        var controller = descriptor.Family switch
        {
            ControllerFamily.KD => new KDController(this, Model, descriptor, element),
            ControllerFamily.KC => new KCController(this, Model, descriptor, element),
            ControllerFamily.KCS => (ControllerDocument)new KCSController(this, Model, descriptor, element),
            _ => throw new NotSupportedException(),
        };
        return controller;
    }

    // Factory used for new controllers, either from builder or a project from scratch.
    private ControllerDocument Create(ControllerDesc descriptor, string name)
    {
        // The KD arm ignores the given descriptor and uses the fixed one inside KDController.
        var controller =  descriptor.Family switch
        {
            ControllerFamily.KD => new KDController(this, Model, name),
            ControllerFamily.KC => new KCController(this, Model, descriptor, name),
            ControllerFamily.KCS => (ControllerDocument)new KCSController(this, Model, descriptor, name),
            _ => throw new NotSupportedException()
        };
        return controller;
    }

    /// <summary>
    /// Builds the controller and appends it as a child. The caller gets the same instance that now
    /// sits in the tree.
    /// </summary>
    public ControllerDocument CreateController(ControllerDesc descriptor, string name)
    {
        var controller = Create(descriptor, name);
        AddChild(controller);
        return controller;
    }

    // FactoryNode implementations
    protected override ControllerBlueprint GetFactoryBlueprint() => new(Children);
    protected override ControllerDocument FactoryCreate(ControllerBlueprint blueprint)
    {
        // The descriptor comes from the static ControllerBlueprint.GetControllerDesc, and only the
        // name is read from the blueprint instance.
        var descriptor = ControllerBlueprint.GetControllerDesc();
        return Create(descriptor, blueprint.Name);
    }

    // Cross-Document support
    private readonly Dictionary<ControllerDocument, (NotifyingList<ControllerDocument> Base, ObservableList<ControllerDocument> Read)>
        otherControllers_ = new();

    /// <summary>
    /// The list is built on first request and cached, so later calls return the same object. For
    /// example, with children A, B and C, GetOtherControllers(B) gives [A, C], and inserting D
    /// afterwards appends D to that list.
    /// </summary>
    public IReadOnlyList<ControllerDocument> GetOtherControllers(ControllerDocument controller)
    {
        if (otherControllers_.TryGetValue(controller, out var tuple))
            return tuple.Read;

        var @base = new NotifyingList<ControllerDocument>();
        foreach (var c in Controllers)
        {
            if (c != controller)
                @base.Add(c);
        }
        // The ObservableList wraps @base and is handed out, while @base is kept in the tuple so
        // the insert and remove hooks can edit it.
        var read = new ObservableList<ControllerDocument>(@base);
        otherControllers_.Add(controller, (@base, read));
        return read;
    }

    // Callback to build dependency synchronization lists. 
    protected override void OnChildInserted(int index, ControllerDocument child, int count)
    {
        base.OnChildInserted(index, child, count);
        foreach ((var controller, var lists) in otherControllers_)
        {
            // A controller is never added to its own list, and only controllers that have already
            // requested a list have an entry.
            if (controller != child)
                lists.Base.Add(child);
        }
    }

    protected override void OnChildRemoved(int index, ControllerDocument child, int count)
    {
        base.OnChildRemoved(index, child, count);
        foreach ((var controller, var lists) in otherControllers_)
        {
            // The removed controller's own cached entry is dropped, and it is taken out of every
            // other controller's list.
            if (controller == child)
                otherControllers_.Remove(controller);
            else
                lists.Base.Remove(child);
        }
    }
}
