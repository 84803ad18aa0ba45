/*
 * Named tree node that lists its elements, properties and actions separately.
 */
using System.Collections.Generic;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.ControlNodes;

internal interface IControlNode: INode, ISupportName, ISupportNameEx
{
    IEnumerable<IElement> GetElements();
    IEnumerable<IProperty> GetProperties();
    IEnumerable<IAction> GetActions();
}
