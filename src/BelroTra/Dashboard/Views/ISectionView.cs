namespace BelroTra.Dashboard.Views;

/// <summary>
/// Marks the views that show a dashboard section.
/// </summary>
internal interface ISectionView
{
}
