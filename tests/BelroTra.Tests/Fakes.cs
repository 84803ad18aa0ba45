using System.Diagnostics.CodeAnalysis;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.TreeStructure;
using Scripting.DeviceDrivers;

namespace BelroTra.Tests;

/// <summary>
/// A detached node with a name: a model's owner, a control node, a sibling.
/// </summary>
class FakeNode(string name) : IControlNode
{
    public string Name => name;
    public string ExtendedName => name;
    public string Description => name;
    public object Icon => null!;
    public bool UserCanDelete => false;
    public bool IsSelected { get; set; }
    public void OnChildIsSelectedChanged(INode child, bool isSelected) { }
    public INode Parent => throw new InvalidOperationException();
    public bool TryGetParent([NotNullWhen(true)] out INode? parent) { parent = null; return false; }
    public LoadState LoadState => LoadState.Unloaded;
    public void OnLoad(SolutionDocument solution, LoadOperation operation) { }
    public void OnNodeBroadcast(IReadOnlyCollection<BroadcastMessage> messages) { }
    public IEnumerable<IElement> GetElements() => [];
    public IEnumerable<IProperty> GetProperties() => [];
    public IEnumerable<IAction> GetActions() => [];
}

/// <summary>
/// A property or an action of a control node, as the id tables and the global references see it.
/// </summary>
class FakeElement(IControlNode node, string name) : IProperty, IAction
{
    public string Name => name;
    public IControlNode ControlNode => node;
    public string Section => "";
    public Prototype Prototype => StatePrototype.Create("On", "Off");
    public PrototypeType GetPrototypeType() => PrototypeType.State;
    public PropertyValue Value { get; set; } = "On";
    public void SetValue(double number) { }
    public void SetValue(string state) { }
    public string GetInvokeSnippet() => "";
}
