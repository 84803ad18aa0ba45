/*
 * Contract for objects that expose an extended name alongside the plain one.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface ISupportNameEx
{
    string ExtendedName { get; }
}
