namespace BelroTra.ViewModels.Buttons;

/// <summary>A Button object that can be placed on a Page. The visual object and it's events can be dispatched to a defined Tool or Page.</summary>
internal interface IButtonDocument
{
    /// <summary>
    /// A view of a button for clicking; OnClick is expected to respect IsEnabled.
    /// </summary>
    bool IsEnabled { get; }
    string Label { get; }
    void OnClick();
}
