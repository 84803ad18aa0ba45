namespace BelroTra.Views.ControlTypes;

/// <summary>
/// Marks the views registered as the visual of a button on a KD controller.
/// </summary>
internal interface IKDButtonVisual
{
}
