namespace BelroTra.Views.ControlTypes;

/// <summary>
/// Marks the views registered as the visual of a button on a KC or KCS controller.
/// </summary>
internal interface IKCButtonVisual
{
}
