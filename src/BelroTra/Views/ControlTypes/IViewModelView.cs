namespace BelroTra.Views.ControlTypes;

/// <summary>
/// Marks the views registered as the editor view of a node.
/// </summary>
internal interface IViewModelView
{
}
