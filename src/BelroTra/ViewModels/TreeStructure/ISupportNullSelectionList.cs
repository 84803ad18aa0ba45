/*
 * Supplies read-only name-value entries of a node type for selection lists.
 */
using System.Collections.Generic;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.TreeStructure;

internal interface ISupportNullSelectionList<T>
    where T : class, INode
{
    IReadOnlyList<NameValueClass<T>> NullSelectionList { get; }
}
