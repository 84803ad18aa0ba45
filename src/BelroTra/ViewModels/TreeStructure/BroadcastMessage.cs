namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// One queued broadcast: the node it concerns, what happened to it and the operation's payload.
/// </summary>
internal readonly record struct BroadcastMessage
{
    public required INode Node { get; init; }
    public required BroadcastOperation Operation { get; init; }
    public required BroadcastArgs Args { get; init; }

    public void Deconstruct(out INode node, out BroadcastOperation operation, out BroadcastArgs args)
    {
        node = Node;
        operation = Operation;
        args = Args;
    }
}
