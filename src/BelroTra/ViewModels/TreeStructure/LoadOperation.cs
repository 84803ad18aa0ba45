/*
 * Requested load actions: load, load existing, or unload.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal enum LoadOperation
{
    Load,
    LoadExisting,
    Unload
}
