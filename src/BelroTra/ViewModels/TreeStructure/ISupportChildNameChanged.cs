/*
 * Receives notice when a child node's name changes.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface ISupportChildNameChanged
{
    void OnChildNameChanged(INode child, string name);
}
