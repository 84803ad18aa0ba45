using BelroTra.ViewModels.Scripting;

namespace BelroTra.ViewModels.ControlNodes;

/// <summary>
/// An action of a controller or a device, which scripts can fire.
/// </summary>
internal interface IAction: IElement, IInvokeFromScript
{
}
