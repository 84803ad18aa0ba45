/*
 * Minimal contract for objects that expose a read-only name.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface ISupportName
{
    string Name { get; }
}
