/*
 * Adds or removes error counts at a severity level, one Error by default.
 */
namespace BelroTra.ViewModels.TreeStructure;

internal interface INodeErrorAPI
{
    void AddError(StatusLevel level = StatusLevel.Error, int count = 1);
    void RemoveError(StatusLevel level = StatusLevel.Error, int count = 1);
}
