/*
 * Tree node with read-only children, a child count and an optional selected child.
 */
using System.Collections.Generic;

namespace BelroTra.ViewModels.TreeStructure;

internal interface ISectionNode: INode
{
    IReadOnlyCollection<INode> Children { get; }
    int ChildCount { get; }
    
    INode? SelectedChild { get; set; }
}
