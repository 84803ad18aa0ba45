/*
 * Named item that can produce a snippet invoking it from script.
 */
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Scripting;

internal interface IInvokeFromScript: ISupportName
{
    string GetInvokeSnippet();
}
