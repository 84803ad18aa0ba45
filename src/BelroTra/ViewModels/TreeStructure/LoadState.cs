/*
 * Load lifecycle states, including transitional loading and unloading.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal enum LoadState
{
    Unloaded,
    Loading,
    Loaded,
    Unloading
}
