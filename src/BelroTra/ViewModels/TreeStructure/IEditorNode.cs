namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// A node that has an editor view of its own; only nodes under one can be brought to front.
/// </summary>
internal interface IEditorNode : INode
{
}
