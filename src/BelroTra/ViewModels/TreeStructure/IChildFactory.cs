using System.Threading.Tasks;

namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// A TreeNode, that has this interface, supports creation of it's children (<see cref="IContainerNode"/>) that may not derive from<br/>
/// the parents child type but may create children from multiple sources.<br/>
/// <br/> 
/// (example: A Page can create a Button which goes on the Pages Children but it doesn't derive from an Embedded Page)<br/>
/// </summary>
internal interface IChildFactory
{
    /// <summary>
    /// Template the factory builds new children from.
    /// </summary>
    object FactoryBlueprint { get; }
    /// <summary>
    /// bringToFront asks for the new child to be made the focused one.
    /// </summary>
    Task<INode> FactoryCreateChildAsync(bool bringToFront);
}
