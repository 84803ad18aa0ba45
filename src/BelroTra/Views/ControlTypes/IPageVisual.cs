namespace BelroTra.Views.ControlTypes;

/// <summary>
/// Marks the views registered as the visual of a controller's page.
/// </summary>
internal interface IPageVisual
{
}
