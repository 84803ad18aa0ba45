/*
 * Kinds of tree-node change that a broadcast operation can report.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal enum BroadcastOperation
{
    Add,
    Remove,
    Rename,
    Changed,
    SelectionChanged,
    ValueChanged
}
