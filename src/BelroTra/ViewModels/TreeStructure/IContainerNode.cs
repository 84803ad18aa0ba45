using System.Threading.Tasks;

namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// A TreeNode, that has multiple Children<br/>
/// <br/> 
/// (example: A Tool contains a Page)<br/>
/// </summary>
internal interface IContainerNode: ISectionNode
{
    /// <summary>
    /// bringToFront defaults to true, so a new child is focused unless the caller asks otherwise.
    /// </summary>
    Task<INode> CreateChildAsync(bool bringToFront = true);
    void RemoveChild(INode child);
}
