/*
 * Core tree-node contract: name, description, icon, delete permission and selection, and parent
 * lookup with a nullable-aware try pattern. It also covers a load lifecycle driven by a solution
 * and the receipt of batched broadcast messages.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace BelroTra.ViewModels.TreeStructure;

/// <summary>A tree view root node.</summary>
internal interface INode: ISupportName, ISupportNameEx
{
    string Description { get; }
    object Icon { get; }
    bool UserCanDelete { get; }
    bool IsSelected { get; set; }
    void OnChildIsSelectedChanged(INode child, bool isSelected);
    
    INode Parent { get; }
    bool TryGetParent([NotNullWhen(true)] out INode? parent);

    LoadState LoadState { get; }
    void OnLoad(SolutionDocument solution, LoadOperation operation);
    
    
    void OnNodeBroadcast(IReadOnlyCollection<BroadcastMessage> messages);

}
