namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// A node that the document history records when it is brought to front, so the user can go back
/// and forward between such nodes.
/// </summary>
internal interface IDocumentNode : INode
{
}
