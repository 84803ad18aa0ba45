/*
 * Node that can bring a chosen node, or a promoted one, to the front.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface IFocusNode: INode
{
    INode PromoteToFront();
    void BringToFront(INode node);
}
