/*
 * Keeps the editor's style library: a model element that can be filled from, compared with and
 * written back to a theme document in the shared theme library. The constructor reads the stored
 * Theme and ThemeVariant attributes to decide whether the local contents still match the selected
 * theme, then builds the swatch, font and button-style children from the model. While the library
 * matches its theme and the node is loaded, it listens to its own model. The first change clears
 * the match and removes the variant attribute, and for user themes it enables UpdateTheme.
 * ResetLibrary re-imports a theme's payload and reports colour and font differences to dependents.
 * Font edits are staged in LiveFont until ApplyDeferredUpdates or CancelDeferredUpdates.
 */
using System.CodeDom;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Controls.Types;

namespace BelroTra.ViewModels.Theming;

internal class StyleLibrary : NodeBase, IEditorNode
{
    public static readonly XName MyXName = nameof(StyleLibrary);
    /// <summary>
    /// Attribute that stores the selected theme's Key. ThemeVariant stores its VariantGuid as text
    /// and is removed as soon as local edits make the library differ from the theme.
    /// </summary>
    private static readonly XName ThemeXName = "Theme";
    private static readonly XName ThemeVariantXName = "ThemeVariant";
    private const string MyTitle = "Styles";

    private ThemeDocument? selectedTheme_;
    /// <summary>
    /// True only while the model contents are known to equal the selected theme at the stored
    /// variant. While loaded, this flag decides whether Model_Changed is subscribed.
    /// </summary>
    private bool libraryMatchTheme_;
    /// <summary>
    /// Set when the selected theme is a UserTheme whose contents differ from this library, so
    /// UpdateTheme may write the library back into it.
    /// </summary>
    private bool canUpdateTheme_;
    /// <summary>
    /// Records whether Model_Changed is subscribed, so attaching and detaching never add or remove
    /// the handler twice.
    /// </summary>
    private bool attachedModelChanged_;
    private bool hasDeferredUpdates_;
    private bool editTheme_;
    private bool editSwatch_;
    private bool editGlobalStyles_;
    /// <summary>
    /// font_ is the committed font stored in the model. liveFont_ is a preview value that differs
    /// from it only while deferred updates are pending.
    /// </summary>
    private FontFamily font_;
    private FontFamily liveFont_;
    /// <summary>
    /// Created on first read of FallbackVisualState.
    /// </summary>
    private VisualState? fallbackVisualState_;

    public StyleLibrary(SecondaryEditorContainer parent, NodeModel parentModel, XElement? element = null)
        : base(new NodeModel(MyXName, element), parent, MyTitle)
    {
        // The model has to be connected before any attribute below is read or defaulted.
        Model.InitAndConnect(this, parentModel);

        ThemeLibrary = ThemeLibrary.GetInstance();
        AsyncChangeEventManager<UserTheme>.AddHandler(ThemeLibrary, OnThemeLibraryAsyncChange);

        string? themeS = Model.DefineAttributeSetDefault(ThemeXName);
        string? variantS = Model.DefineAttributeSetDefault(ThemeVariantXName);
        if (themeS is null)
        {
            // Library is unaware of a theme. The returned theme will be our default.
            selectedTheme_ = ThemeLibrary.GetDefaultTheme();

            // A new element has no content of its own yet, so the default theme's payload is
            // imported without overwriting anything (the false argument).
            if (Model.IsNewElement)
            {
                // Only relevant for new elements: Take theme element payload
                // and apply in a "non-destructive update".
                Model.ImportAttributesAndElements(selectedTheme_.GetElement(), false);

                // This is flagged as matching as we know the contents after import
                // have to match this libraries default theme.
                libraryMatchTheme_ = true;

                // And apply selected theme id to this node.
                Model.SetAttribute(ThemeXName, selectedTheme_.Key);
                Model.SetAttribute(ThemeVariantXName, selectedTheme_.GetVariantAsString());
            }
        }
        else
        {
            // String == is an ordinal, case-sensitive comparison, so this lookup is stricter than
            // ThemeDocument.MatchesKey, which ignores case.
            selectedTheme_ = ThemeLibrary.Themes.FirstOrDefault(theme => theme.Key == themeS);
            if (selectedTheme_ is not null)
            {
                // A theme was found.
                Guid guid;
                // A match needs a variant attribute that parses as a Guid equal to the theme's
                // current VariantGuid. If the theme's variant has changed since the attribute was
                // written, the library starts out unmatched.
                libraryMatchTheme_ = variantS is not null
                                     && Guid.TryParse(variantS, out guid)
                                     && guid == selectedTheme_.VariantGuid;
            }
            else
            {
                // No known <see cref="ThemeDocument"/> named '<c>themeS</c>'.
                // Resetting to local values is a good idea.
                Model.ClearAttribute(ThemeXName);
                // selectedTheme_ stays null here, so CanUpdateTheme below becomes false and
                // ResetLibrary() does nothing.
                Model.ClearAttribute(ThemeVariantXName);
            }
        }
        // If a user theme is active and the library doesn't match the theme,
        // allow the user to update the theme document with the local library contents.
        canUpdateTheme_ = selectedTheme_ is UserTheme && !libraryMatchTheme_;

        // Passing null when there is no Swatch child makes Swatch create and attach a new element.
        Swatch = new Swatch(this, Model, Model.GetChildElement(Swatch.MyXName));

        string? fontS = Model.DefineAttributeSetDefault(FontXName);
        // Both fonts start equal, so a freshly built library has no deferred updates.
        liveFont_ = font_ = fontS is null ? FallbackFont : SearchOperatonalFonts(fontS, FallbackFont);

        ButtonStyleContainer = new ButtonStyleContainer(this, Model, Model.GetChildElement(ButtonStyleContainer.MyXName));
        AddChild(ButtonStyleContainer);
    }

    /// <summary>
    /// Raised by ThemeLibrary for user themes. Changes to any theme other than the selected one are
    /// ignored.
    /// </summary>
    private void OnThemeLibraryAsyncChange(object? sender, AsyncChangeEventArgs<UserTheme> e)
    {
        if (!ReferenceEquals(e.Item, selectedTheme_)) return;

        if (e.ChangeType == AsyncChangeType.ItemUpdated)
        {
            // An updated theme no longer matches the local contents, which is handled like a local
            // model edit.
            ThemeOrModelChanged();
        }
        else if (e.ChangeType is AsyncChangeType.ItemRemoved)
        {
            // The theme is gone: nothing is selected, nothing matches, and there is nothing to
            // write back to.
            selectedTheme_ = null;
            SetLibraryMatchTheme(false);
            CanUpdateTheme = false;
            RaisePropertyChanged(nameof(SelectedTheme));
        }
    }

    protected override void OnLoaded(SolutionDocument solution)
    {
        base.OnLoaded(solution);

        // The callback is only attached while the node is loaded. SetLibraryMatchTheme skips
        // attaching for an unloaded node, so loading has to do it here.
        if (LibraryMatchTheme)
            SetModelChangedCallback(true);
    }

    protected override void OnUnloaded(SolutionDocument solution)
    {
        base.OnUnloaded(solution);

        SetModelChangedCallback(false);
    }

    /// <summary>
    /// Subscribes or unsubscribes Model_Changed. The flag makes repeated calls in the same
    /// direction harmless.
    /// </summary>
    private void SetModelChangedCallback(bool addNotRemove)
    {
        if (addNotRemove)
        {
            if (attachedModelChanged_) return;

            attachedModelChanged_ = true;

            Model.Changed += Model_Changed;
        }
        else
        {
            if (!attachedModelChanged_) return;

            attachedModelChanged_ = false;

            Model.Changed -= Model_Changed;
        }
    }

    private void Model_Changed(object sender, XObjectChangeEventArgs e)
    {
        ThemeOrModelChanged();
    }

    /// <summary>
    /// With the node loaded, switching the match off first detaches Model_Changed. Later edits,
    /// including the attribute removal below, are then not handled again until a match is restored.
    /// </summary>
    private void ThemeOrModelChanged()
    {
        // This resets the library match state.
        SetLibraryMatchTheme(false);
        if (selectedTheme_ is UserTheme)
            CanUpdateTheme = true;

        // When this library is no longer in sync with its theme...
        Model.ClearAttribute(ThemeVariantXName);
    }

    public ThemeLibrary ThemeLibrary { get; }

    public ThemeDocument? SelectedTheme
    {
        get => selectedTheme_;

        set
        {
            // Choosing a different theme replaces the library contents with that theme's payload.
            if (ReferenceEquals(value, selectedTheme_)) return;

            selectedTheme_ = value;

            ResetLibrary(value);

            RaisePropertyChanged(nameof(SelectedTheme));
        }
    }

    public bool LibraryMatchTheme => libraryMatchTheme_;

    /// <summary>
    /// ResetLibrary passes false so it can attach the callback itself after it has finished editing
    /// the model.
    /// </summary>
    private void SetLibraryMatchTheme(bool value, bool addOrRemoveModelCallback = true)
    {
        if (value == libraryMatchTheme_) return;

        libraryMatchTheme_ = value;
        if (addOrRemoveModelCallback
            && LoadState == LoadState.Loaded)
        {
            SetModelChangedCallback(value);
        }
        RaisePropertyChanged(nameof(LibraryMatchTheme));
    }

    public bool CanUpdateTheme
    {
        get => canUpdateTheme_;

        private set
        {
            if (value == canUpdateTheme_) return;

            canUpdateTheme_ = value;
            RaisePropertyChanged(nameof(CanUpdateTheme));
        }
    }

    /// <summary>
    /// Forcibly resets style library to currently selected theme.
    /// </summary>
    public void ResetLibrary()
    {
        // Nothing to do when the contents already match or no theme is selected.
        if (LibraryMatchTheme || SelectedTheme is null) return;

        ResetLibrary(SelectedTheme);
    }

    /// <summary>
    /// Updates the source <see cref="UserTheme"/> with the contents of this library.
    /// A new hash will be created and associated.
    /// </summary>
    /// <exception cref="InvalidOperationException">If this library does not contain
    /// a theme derived from a custom user theme.</exception>
    public void UpdateTheme()
    {
        // Callers must check CanUpdateTheme first. It holds only for a UserTheme that differs from
        // the library, which is why the cast below is valid.
        if (!CanUpdateTheme) throw new InvalidOperationException();

        UserTheme theme = (UserTheme)SelectedTheme!;
        // The exported clone leaves out the Theme and ThemeVariant attributes, so the theme
        // payload never refers back to itself.
        theme.UpdateTheme(GetExportCloneElement(Model));

        if (attachedModelChanged_) // Supress this library resetting from occurring.
            throw new InvalidOperationException();

        // Stores the theme's current variant so that a later construction from this element sees a
        // match.
        Model.SetAttribute(ThemeVariantXName, theme.GetVariantAsString());
        SetLibraryMatchTheme(true);
        CanUpdateTheme = false;
    }

    /// <summary>
    /// Saves the current library contents as a new user theme under a unique key, then selects it
    /// as a matching theme. If UserTheme.CreateNew returns null, nothing changes.
    /// </summary>
    public void CreateAndUseNewTheme(string key)
    {
        key = ThemeLibrary.GetUniqueKey(key);

        XElement element = GetExportCloneElement(Model);
        UserTheme? theme = UserTheme.CreateNew(key, element);
        if (theme is null) return;

        ThemeLibrary.Add(theme);

        selectedTheme_ = theme;

        // The handler is detached while the two attributes are written so that writing them does
        // not run ThemeOrModelChanged and undo the match. It is then put back as it was.
        bool cbActive = attachedModelChanged_;
        if (cbActive) SetModelChangedCallback(false);

        Model.SetAttribute(ThemeXName, theme.Key);
        Model.SetAttribute(ThemeVariantXName, theme.GetVariantAsString());

        if (cbActive) SetModelChangedCallback(true);

        SetLibraryMatchTheme(true);
        CanUpdateTheme = false;

        RaisePropertyChanged(nameof(SelectedTheme));
    }

    /// <summary>
    /// Create an element that contains all local descendants without
    /// any themeing attributes associated with it.
    /// </summary>
    private static XElement GetExportCloneElement(IXmlElement model)
    {
        // The XElement copy constructor makes a deep copy, so removing attributes below leaves the
        // live model untouched.
        XElement element = new(model.GetElement());

        element.Attribute(ThemeXName)?.Remove();
        if (element.Attribute(ThemeVariantXName) is XAttribute variant)
        {
            variant.Remove();
        }

        return element;
    }

    /// <summary>
    /// The order matters. Detach the handler, mark the library as matching, import and tag the
    /// model, rebuild the swatch and button styles from the imported elements, and only then
    /// re-attach the handler. This way the import's own edits never count as divergence.
    /// </summary>
    private void ResetLibrary(ThemeDocument theme)
    {
        // Obviously, make sure we aren't listening to our model changing while we
        // make edits to it.
        if (attachedModelChanged_) SetModelChangedCallback(false);

        // Marks the library as matching without touching the handler, which is re-attached at the
        // end.
        SetLibraryMatchTheme(true, false);
        CanUpdateTheme = false;

        // Transfer theming resources into the editor model.

        IReadOnlyCollection<XElement> importedElements = Model.ImportAttributesAndElements(theme.GetElement(), true);

        // Assign selected theme key so we can find it again.
        Model.SetAttribute(ThemeXName, theme.Key);
        Model.SetAttribute(ThemeVariantXName, theme.GetVariantAsString());

        // Update Swatch properties, individual colors should trigger update events against nested nodes
        var oldSwatch = Swatch;
        // If the theme has no Swatch element, Swatch receives null and creates a fresh default
        // element.
        Swatch = new Swatch(this, Model, importedElements.FirstOrDefault(element => element.Name == Swatch.MyXName));
        // Only indices present in both swatches are compared. For example, with 20 old colours and
        // 16 new ones, only indices 0–15 can raise notifications.
        var swatchLength = Math.Min(Swatch.Count, oldSwatch.Count);
        for (var i = 0; i < swatchLength; i++)
        {
            Color colorv = Swatch[i].ARGB;
            if (colorv != oldSwatch[i].ARGB)
                SwatchColorUpdated(i, colorv);
        }
        // Detaches the previous swatch's element from its parent.
        oldSwatch.Unload();

        var fontS = Model.GetAttributeValue(FontXName);
        var font = fontS is null ? FallbackFont : SearchOperatonalFonts(fontS, FallbackFont);
        // Fonts are compared by reference. Found fonts come from the cached system font list, so
        // the same name yields the same instance.
        if (!ReferenceEquals(font, font_)) FontUpdated(font);

        XElement? buttonStyleElements = importedElements.FirstOrDefault(element => element.Name == ButtonStyleContainer.MyXName);

        ButtonStyleContainer oldButtonStyleContainer = ButtonStyleContainer;
        ButtonStyleContainer = new ButtonStyleContainer(this, Model, buttonStyleElements);

        // Unlike Swatch.OnSwatchColorUpdated, this skips ButtonStyleContainer, which is replaced
        // from the imported elements below.
        void SwatchColorUpdated(int index, Color argb)
        {
            FallbackVisualState.OnSwatchColorChanged(index, argb);

            // Inform all nested buttons their colors may need to update.
            foreach (CoreButtonDocument button in Solution.GetAllCoreButtons())
            {
                button.OnSwatchColorChanged(index, argb);
            }
        }

        // Sets font_ directly instead of going through Font, because the model already holds the
        // imported font attribute and the old button style container is being replaced.
        void FontUpdated(FontFamily font)
        {
            font_ = font;
            RaisePropertyChanged(nameof(Font));
            FallbackVisualState.OnDefaultFontChanged(font);
        }

        RemoveChild(oldButtonStyleContainer);
        if (LoadState == LoadState.Loaded)
            SetModelChangedCallback(true);
        AddChild(ButtonStyleContainer);

        // Forced, so that LiveFont follows the newly imported Font and any pending deferred flag
        // is cleared.
        CancelDeferredUpdates(true);

        RaisePropertyChanged(nameof(Swatch));
        RaisePropertyChanged(nameof(ButtonStyleContainer));
        RaisePropertyChanged(nameof(ButtonStyles));
    }

    // Caches available system fonts.
    public static IReadOnlyList<FontFamily> SystemFonts => systemFonts_.Value;

    /// <summary>
    /// Currently the same list as SystemFonts, so both search families give identical results.
    /// </summary>
    public static IReadOnlyList<FontFamily> OperatonalFonts => SystemFonts;

    /// <summary>
    /// Sorted ordinally by ToString so that the name index can be binary-searched.
    /// </summary>
    private static readonly Lazy<ImmutableArray<FontFamily>> systemFonts_ = new(() =>
    {
        ImmutableArray<FontFamily>.Builder systemFonts_ = ImmutableArray.CreateBuilder<FontFamily>();
        systemFonts_.AddRange(Fonts.SystemFontFamilies.OrderBy(f => f.ToString(), StringComparer.Ordinal));
        return systemFonts_.ToImmutable();
    });

    /// <summary>
    /// Font names at the same positions as systemFonts_, so an index found here also selects the
    /// matching FontFamily there.
    /// </summary>
    private static readonly Lazy<ImmutableArray<string>> systemFontsIndex_ = new(() =>
    {
        ImmutableArray<string>.Builder keys_ = ImmutableArray.CreateBuilder<string>();
        keys_.AddRange(systemFonts_.Value.Select(font => font.GetName()));
        return keys_.ToImmutable();
    });

    public static FontFamily FallbackFont => fallbackFont_.Value;

    private static readonly Lazy<FontFamily> fallbackFont_ = new(() =>
    {
        // Target order is: Cascadia Code, Segoe UI,
        // otherwise select the first available font.
        var index = systemFontsIndex_.Value.BinarySearch("Cascadia Code", StringComparer.Ordinal);
        if (index >= 0) return systemFonts_.Value[index];

        index = systemFontsIndex_.Value.BinarySearch("Segoe UI", StringComparer.Ordinal);
        if (index >= 0) return systemFonts_.Value[index];

        // Falls back to the first font in ordinal order when neither preferred font is installed.
        return systemFonts_.Value[0];
    });

    /// <summary>
    /// Exact, case-sensitive ordinal match. For example, "segoe ui" does not find "Segoe UI", and
    /// the fallback is returned.
    /// </summary>
    public static FontFamily SearchSystemFonts(string name, FontFamily fallbackFont)
    {
        var index = systemFontsIndex_.Value.BinarySearch(name, StringComparer.Ordinal);
        if (index >= 0) return systemFonts_.Value[index];

        return fallbackFont;
    }

    public FontFamily SearchSystemFonts(string name)
    {
        // The instance overload falls back to the committed Font, not to LiveFont.
        return SearchSystemFonts(name, Font);
    }

    public static FontFamily SearchOperatonalFonts(string name, FontFamily fallbackFont)
    {
        return SearchSystemFonts(name, fallbackFont);
    }

    public FontFamily SearchOperatonalFonts(string name)
    {
        return SearchSystemFonts(name);
    }

    /// <summary>
    /// The early returns make each transition happen once. A message-level status entry is added
    /// while updates are pending and removed when they are cleared.
    /// </summary>
    public bool HasDeferredUpdates
    {
        get => hasDeferredUpdates_;
        private set
        {
            if (value)
            {
                if (hasDeferredUpdates_) return;

                hasDeferredUpdates_ = true;
                RaisePropertyChanged(nameof(HasDeferredUpdates));
                AddError(StatusLevel.Message, 1);
            }
            else
            {
                if (!hasDeferredUpdates_) return;

                hasDeferredUpdates_ = false;
                RaisePropertyChanged(nameof(HasDeferredUpdates));
                RemoveError(StatusLevel.Message, 1);
            }
        }
    }

    public void ApplyDeferredUpdates()
    {
        if (!HasDeferredUpdates) return;

        // Commits through the Font setter, which writes the model attribute and notifies the
        // fallback visual state and button styles.
        Font = LiveFont;

        HasDeferredUpdates = false;
    }

    public void CancelDeferredUpdates()
    {
        CancelDeferredUpdates(false);
    }

    private void CancelDeferredUpdates(bool force)
    {
        // Without force this does nothing unless updates are pending.
        if (!(force || HasDeferredUpdates)) return;

        LiveFont = Font;

        HasDeferredUpdates = false;
    }

    public bool EditTheme
    {
        get => editTheme_;
        set => UpdateProperty(ref editTheme_, value);
    }

    public bool EditSwatch
    {
        get => editSwatch_;
        set => UpdateProperty(ref editSwatch_, value);
    }

    public bool EditGlobalStyles
    {
        get => editGlobalStyles_;
        set => UpdateProperty(ref editGlobalStyles_, value);
    }

    public Swatch Swatch { get; private set; }

    public static readonly XName FontXName = nameof(Font);
    /// <summary>
    /// Committed font. The setter is the only path here that writes FontXName, storing the family's
    /// ToString text.
    /// </summary>
    public FontFamily Font
    {
        get => font_;
        private set
        {
            if (ReferenceEquals(value, Font)) return;

            Model.SetAttribute(FontXName, value.ToString());
            font_ = value;
            RaisePropertyChanged(nameof(Font));
            FallbackVisualState.OnDefaultFontChanged(value);
            ButtonStyleContainer.OnDefaultFontChanged(value);
        }
    }

    /// <summary>
    /// Preview font. Setting a value other than Font marks deferred updates, but setting it back to
    /// Font leaves the flag set until the updates are applied or cancelled.
    /// </summary>
    public FontFamily LiveFont
    {
        get => liveFont_;
        set
        {
            if (ReferenceEquals(value, liveFont_)) return;

            liveFont_ = value;
            RaisePropertyChanged(nameof(LiveFont));

            if (!ReferenceEquals(value, font_))
            {
                HasDeferredUpdates = true;
            }
        }
    }

    /// <summary>
    /// Font changes and swatch-colour notifications both read this property, so the first of them
    /// creates the instance.
    /// </summary>
    public VisualState FallbackVisualState
    {
        get
        {
            if (fallbackVisualState_ is not null) return fallbackVisualState_;
            // Default style is updated from the ThemeDocument,
            // allow creation of instance via property getter for "just-in-time" approach.
            fallbackVisualState_ = new VisualState(this) { Label = "hello,", SubLabel = "world" };
            // This is a bit of a hack so sub node is loaded.
            AddChild(FallbackVisualState);
            return fallbackVisualState_;
        }
    }

    public ButtonStyleContainer ButtonStyleContainer { get; private set; }

    public IReadOnlyList<ButtonStyle> ButtonStyles => ButtonStyleContainer.ButtonStyles;

    /// <summary>
    /// Pushes the committed font, not LiveFont, as the default into the fallback state and every
    /// button style.
    /// </summary>
    public void ResetAllStylesFont()
    {
        var font = Font;
        FallbackVisualState.UseDefaultFont(font);
        ButtonStyleContainer.UseDefaultFont(font);
    }
}
