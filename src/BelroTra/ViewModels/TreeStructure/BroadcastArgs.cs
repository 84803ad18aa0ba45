namespace BelroTra.ViewModels.TreeStructure;

/// <summary>
/// Base of the payloads that travel with a broadcast message; Empty is for operations that carry
/// none.
/// </summary>
internal record BroadcastArgs
{
    public static BroadcastArgs Empty { get; } = new();
}
