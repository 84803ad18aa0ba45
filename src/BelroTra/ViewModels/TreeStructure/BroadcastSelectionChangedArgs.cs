/*
 * Carries the new and previous selection for a SelectionChanged broadcast, sent when a child's
 * IsSelected flips.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal record BroadcastSelectionChangedArgs(INode? Selection, INode? PreviousSelection) : BroadcastArgs;
