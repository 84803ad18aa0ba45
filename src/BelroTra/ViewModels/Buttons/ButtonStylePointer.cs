/*
 * Tracks which named button style a button uses, keeping the name in the button's model attribute
 * and the matching ButtonStyle object in memory. On load the name is looked up in the style
 * library. While loaded, tree notifications resolve it when a matching style is added to the style
 * container, drop it when that style is removed, and follow renames by rewriting the stored name.
 * Every change of the resolved style goes through SetStyle, which updates the name and error when
 * asked, then calls the owning button's OnStyleUpdatedCallback. An explicit Style assignment turns
 * AutoUpdate off, after which SetAutoUpdateStyle does nothing.
 */
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Buttons;

internal sealed class ButtonStylePointer : NodeLeaf
{
    private static readonly XName StyleXName = "Style";
    private static readonly XName AutoUpdateXName = "AutoUpdateStyle";

    private readonly NodeModel buttonModel_;
    private string styleName_;
    private ButtonStyle style_;
    private bool autoUpdate_;
    private string errorMessage_;

    public ButtonStylePointer(CoreButtonDocument button, NodeModel buttonModel,
        string defaultStyleName) :
            base(button)
    {
        buttonModel_ = buttonModel;

        Button = button;
        SolutionDocument solution = button.Solution;
        StyleLibrary = solution.StyleLibrary;

        styleName_ = buttonModel.DefineAttribute(StyleXName, defaultStyleName, true);
        autoUpdate_ = buttonModel.DefineAttributeSetDefault(AutoUpdateXName, true);
    }

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);

        // A null name skips the lookup, and UpdateErrorMessage then reports that no style is set.
        // When no library style has the name, FirstOrDefault yields null, and the stored name is
        // kept because updateStyleName defaults to false.
        if (StyleName != null)
        {
            SetStyle(StyleLibrary.ButtonStyles.
                FirstOrDefault((style) => style.Name == StyleName), false);
        }

        // Needed even after SetStyle, because SetStyle returns early when the style is unchanged
        // (for example null to null) and then skips its own error update.
        UpdateErrorMessage();
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);
        // The style is cleared without an error update; clearing ErrorMessage afterwards removes
        // the error count this pointer added on the button. StyleName is kept, so a later load can
        // resolve it again.
        SetStyle(null, false, false, false);
        ErrorMessage = null;
    }

    protected override void OnNodeAdded(INode node, bool renameAdd)
    {
        base.OnNodeAdded(node, renameAdd);

        // Only a reference that has a name but no resolved style yet is resolved here.
        if (Style != null || StyleName == null)
        {
            return;
        }

        BelroTra.ViewModels.Theming.ButtonStyleContainer buttonStyleContainer = StyleLibrary.ButtonStyleContainer;
        // A node with the same name elsewhere in the tree is ignored; it must be a direct child of
        // the library's ButtonStyleContainer.
        if (!ReferenceEquals(node.Parent, buttonStyleContainer) || node.Name != StyleName)
        {
            return;
        }

        SetStyle((ButtonStyle)node, false, false);
    }

    protected override void OnNodeRemoved(INode node)
    {
        base.OnNodeRemoved(node);

        if (!ReferenceEquals(node, Style))
        {
            return;
        }

        // StyleName is kept, so the error becomes "Unable to locate style: name" until a style
        // with that name is added again.
        SetStyle(null, false);
    }

    protected override void OnNodeRenamed(INode node, string name, string previousName)
    {
        base.OnNodeRenamed(node, name, previousName);

        if (!ReferenceEquals(node, Style))
        {
            return;
        }

        // The reference follows the rename by rewriting the stored name, which also persists it to
        // the model.
        StyleName = name;
    }

    public CoreButtonDocument Button { get; }
    public StyleLibrary StyleLibrary { get; }

    public ButtonStyle Style
    {
        get => style_;
        // A direct assignment turns AutoUpdate off and stores the new style's name, or null when
        // cleared.
        set => SetStyle(value, true, true);
    }

    public void SetAutoUpdateStyle(ButtonStyle style)
    {
        if (!AutoUpdate)
        {
            return;
        }

        SetStyle(style, updateStyleName: true);
    }

    private void SetStyle(ButtonStyle style, bool disableAutoUpdate = false, bool updateStyleName = false,
        bool updateErrorMessage = true)
    {
        // Same instance by reference means no callback, no property change and no error update.
        if (ReferenceEquals(style, style_))
        {
            return;
        }

        style_ = style;

        if (disableAutoUpdate)
        {
            AutoUpdate = false;
        }

        if (updateStyleName)
        {
            StyleName = style?.Name;
        }

        if (updateErrorMessage)
        {
            UpdateErrorMessage();
        }

        // Runs after the name and error message are updated, so the button sees a consistent
        // pointer state.
        Button.OnStyleUpdatedCallback(style);
        RaisePropertyChanged(nameof(Style));
    }

    public string StyleName
    {
        get => styleName_;
        private set
        {
            if (value == styleName_)
            {
                return;
            }

            styleName_ = value;
            buttonModel_.SetAttribute(StyleXName, value);
            RaisePropertyChanged(nameof(StyleName));
        }
    }

    public bool AutoUpdate
    {
        get => autoUpdate_;
        set
        {
            if (value == autoUpdate_)
            {
                return;
            }

            autoUpdate_ = value;
            buttonModel_.SetAttributeClearOnDefault(AutoUpdateXName, value);
            RaisePropertyChanged(nameof(AutoUpdate));
        }
    }

    public string ErrorMessage
    {
        get => errorMessage_;
        private set
        {
            if (value == errorMessage_)
            {
                return;
            }

            string prevValue = errorMessage_;
            errorMessage_ = value;

            // The error count on the button is added only on a null-to-text change and removed
            // only on a text-to-null change, so switching between two messages leaves the count at
            // one.
            if (prevValue == null)
            {
                ((INodeErrorAPI)Button).AddError(StatusLevel.Error, 1);
            }

            if (errorMessage_ == null)
            {
                ((INodeErrorAPI)Button).RemoveError(StatusLevel.Error, 1);
            }

            RaisePropertyChanged(nameof(ErrorMessage));
        }
    }

    private void UpdateErrorMessage()
    {
        if (StyleName == null)
        {
            ErrorMessage = "Style not set";
            return;
        }

        if (Style == null)
        {
            ErrorMessage = "Unable to locate style: " + StyleName;
            return;
        }

        ErrorMessage = null;
    }
}
