/*
 * Carries the new and previous name for a Rename broadcast, unpacked in NodeBase.OnNodeBroadcast.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal record BroadcastRenameArgs(string? Name, string? PreviousName) : BroadcastArgs;
