using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.ControlNodes;

/// <summary>
/// The node of a controller that holds the event handlers of a property: the controller's own
/// property, or a listener for a property of another controller or device.
/// </summary>
internal interface IPropertyProxy: INode, IHaveEventHandlers
{
}
