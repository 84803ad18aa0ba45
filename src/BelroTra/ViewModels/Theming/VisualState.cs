/*
 * Holds one visual state of a style library as a tree node: its name, its font, background and
 * foreground colour channels with optional alternates, label texts and flash settings. Each value
 * is kept twice, as a committed value backed by the XML model and as a live value that the editor
 * changes. When a live value differs from its committed one, HasDeferredUpdates is set.
 * ApplyDeferredUpdates then pushes live values through the committed setters, which write the
 * model, and CancelDeferredUpdates copies committed values back. The nested Color class repeats
 * this scheme per channel and bubbles its pending flag up to the state. Marking pending updates
 * throws until LoadState is Loaded, so constructors set each committed value before its live twin.
 */
namespace BelroTra.ViewModels.Theming;
using Models;
using WpfFramework.Mvvm;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using System.Xml.Linq;
using TreeStructure;
using WpfFramework.Controls.Types;
using WpfFramework.Utilities;

/// <summary>
/// A state node that is renamed only through the deferred LiveName path. CanEdit is false only for
/// the default state built from a StyleLibrary.
/// </summary>
internal sealed class VisualState : NodeBase, ISupportRename
{
    #region Construction

    /// <summary>
    /// Element name of a state in the model, used by the constructors that create a new model.
    /// </summary>
    public static readonly XName MyXName = "VisualState";

    // Constructor used only for the style library's default state
    public VisualState(StyleLibrary parent) : base(default, parent, string.Empty)
    { 
        StyleLibrary = parent;
        Swatch = parent.Swatch;

        // The default state can't be edited, so SetUserCanDelete throws on it.
        CanEdit = false;
        this.liveName_ = this.name_ = string.Empty;

        // not forwarded to nullableModel_ as styleLibrary will never save
        this.liveFont_ = this.font_ = parent.Font;
        // Both fonts start flagged as default, so OnDefaultFontChanged keeps them in step with the
        // library font.
        this.FontIsDefault = this.liveFontIsDefault_ = true;

        // Channels take swatch entries 0 and 1 as their colours, with alternates off and no model
        // to write.
        this.Background = new(this, BgXName, AltBgXName, parent, 0);
        this.Foreground = new(this, FgXName, AltFgXName, parent, 1);
    }

    // Construct a new VisualState for a new VisualStateContainer. The data not assigned here is assigned through the Model and automatically identified later via VisualStateContainer.AddChild.
    public VisualState(VisualStateContainer parent, NodeModel parentModel, string name) : this(new(MyXName), parent, parentModel, name) { }

    // Construct a new VisualState from an element.
    public VisualState(VisualStateContainer parent, NodeModel parentModel, XElement element) : this(new(MyXName, element), parent, parentModel, "Unnamed") { }

    // Common constructor. Don't call directly, use one of the other cosntructors
    private VisualState(NodeModel model, INode parent, NodeModel parentModel, string name) : base(model, parent, string.Empty)
    {
        model.InitAndConnect(this, parentModel);

        // The style library is found by walking this node's ancestors, and its Swatch is read at
        // once, so parent must sit beneath one.
        StyleLibrary = SolutionSupport.GetAncestor<StyleLibrary>(this);
        Swatch = StyleLibrary.Swatch;

        this.CanEdit = true;

        this.liveName_ = this.name_ = Model.DefineAttribute(StateXName, name, true);
        var fontName = model.DefineAttributeSetDefault(FontXName, emptyIsNull: true);
        // A missing or empty Font attribute means the library font, flagged default. Otherwise the
        // stored name is looked up among the library's fonts.
        this.liveFont_ = this.font_ = (fontName is null) ? StyleLibrary.Font : StyleLibrary.SearchOperatonalFonts(fontName);
        this.FontIsDefault = this.liveFontIsDefault_ = fontName is null;

        this.Background = new(this, model, BgXName, AltBgXName, StyleLibrary, 0);
        this.Foreground = new(this, model, FgXName, AltFgXName, StyleLibrary, 1);

        // Alternates count as on for the state when either channel had an alternate attribute, and
        // then both channels are switched on. A channel without one gets an alternate seeded from
        // its main colour and written to the model; e.g. a stored AlternativeBackground alone
        // gives Foreground an alternate equal to its Foreground colour.
        this.liveAltColorsEnabled_ = this.altColorsEnabled_ = (Background.GetAltEnabled() || Foreground.GetAltEnabled());
        if (this.altColorsEnabled_)
        {
            Background.SetAltEnabled();
            Foreground.SetAltEnabled();
        }

        this.liveLabel_ = this.label_ = model.DefineAttributeSetDefault(LabelXName, emptyIsNull: true);
        this.liveSubLabel_ = this.subLabel_ = model.DefineAttributeSetDefault(SubLabelXName, emptyIsNull: true);

        // An absent, empty or unparsable FlashMode falls back to None, which also leaves flashing
        // disabled.
        if (!Enum.TryParse(model.DefineAttributeSetDefault(FlashModeXName, emptyIsNull: true), out this.flashMode_))
        {
            this.flashMode_ = FlashMode.None;
        }
        this.liveFlashMode_ = this.flashMode_;
        this.flashEnabled_ = this.flashMode_ != FlashMode.None;

        // The period is accepted only in 0 to 2 and the duration only when non-negative, with 0 as
        // the default for both. A zero duration shows as empty live text.
        this.liveFlashPeriod_ = this.flashPeriod_ = model.DefineAttributeSetDefault(FlashPeriodXName, 0, v => v is >= 0 and < 3);
        this.liveFlashDurationAsValue_ = this.flashDuration_ = model.DefineAttributeSetDefault(FlashDurationXName, 0, v => v >= 0);
        this.liveFlashDuration_ = (this.liveFlashDurationAsValue_ == 0) ? null : this.liveFlashDurationAsValue_.ToString();
    }

    // Construct a copy of source, intented for use in visual state sets.
    public VisualState(VisualStateContainer parent, NodeModel parentModel, string name, VisualState source) : base(new(MyXName), parent, string.Empty)
    {
        // Here attributes are first declared empty and then filled by the committed setters, which
        // write through NullableModel. Each committed value is set before its live twin, so no
        // live setter sees a difference and marks pending updates during construction.
        var model = Model;
        model.InitAndConnect(this, parentModel);

        StyleLibrary = SolutionSupport.GetAncestor<StyleLibrary>(this);
        Swatch = StyleLibrary.Swatch;

        this.CanEdit = true;

        this.liveName_ = this.name_ = Model.DefineAttribute(StateXName, name, true);
        model.DefineAttributeSetDefault(FontXName, emptyIsNull: true);
        SetFont(source.Font, source.FontIsDefault);
        SetLiveFont(source.Font, source.FontIsDefault);

        // Channels copy the source's indices, colours and alternate state, storing an index or,
        // for index -1, the raw colour.
        this.Background = new(this, model, StyleLibrary, source.Background);
        this.Foreground = new(this, model, StyleLibrary, source.Foreground);

        this.liveAltColorsEnabled_ = this.altColorsEnabled_ = (Background.GetAltEnabled() || Foreground.GetAltEnabled());

        model.DefineAttributeSetDefault(LabelXName, emptyIsNull: true);
        // SetLabel returns the value it stores, so the committed and live labels end up equal.
        this.LiveLabel = SetLabel(source.Label);
        model.DefineAttributeSetDefault(SubLabelXName, emptyIsNull: true);
        this.LiveSubLabel = SetSubLabel(source.SubLabel);

        model.DefineAttributeSetDefault(FlashModeXName, emptyIsNull: true);
        ((ModelBase)model).DefineAttributeSetDefault(FlashPeriodXName, 0, null);
        ((ModelBase)model).DefineAttributeSetDefault(FlashDurationXName, 0, null);
        // Assignment runs right to left, so the committed FlashMode is set first. LiveFlashMode
        // then sets FlashEnabled, so the period and duration setters below write their attributes
        // when the mode isn't None.
        this.LiveFlashMode = this.FlashMode = source.FlashMode;
        this.LiveFlashPeriod = this.FlashPeriod = source.FlashPeriod;
        this.LiveFlashDurationAsValue = this.FlashDuration = source.FlashDuration;
        this.flashEnabled_ = source.flashEnabled_;

        // Returns at once unless a setter above marked pending updates.
        ApplyDeferredUpdates();
    }

    #endregion

    #region Properties

    public StyleLibrary StyleLibrary { get; }
    public Swatch Swatch { get; }

    #endregion

    #region User-modifiable properties

    private bool userCanDelete_;
    public override bool UserCanDelete => this.userCanDelete_;
    public bool CanEdit { get; }
    /// <summary>
    /// Throws on a non-editable state before touching the flag.
    /// </summary>
    public void SetUserCanDelete(bool value) { if (!CanEdit) throw new InvalidOperationException(); this.UpdateProperty(ref this.userCanDelete_, value, nameof(UserCanDelete)); }

    #endregion

    #region Deferrance

    /// <summary>
    /// Raised with the new value only on a real transition of HasDeferredUpdates, not on repeated
    /// sets.
    /// </summary>
    public event Action<VisualState, bool>? HasDeferredUpdatesChanged;

    private bool hasDeferredUpdates_;
    public bool HasDeferredUpdates
    {
        get => this.hasDeferredUpdates_;
        // Setting true throws unless the node is loaded. Setting false is allowed at any time.
        private set
        {
            if (value)
            {
                if (LoadState != LoadState.Loaded) throw new InvalidOperationException();
                if (this.hasDeferredUpdates_) return;
                this.hasDeferredUpdates_ = true;
                RaisePropertyChanged(nameof(HasDeferredUpdates));
                HasDeferredUpdatesChanged?.Invoke(this, value);
            }
            else
            {
                if (!this.hasDeferredUpdates_) return;
                this.hasDeferredUpdates_ = false;
                RaisePropertyChanged(nameof(HasDeferredUpdates));
                HasDeferredUpdatesChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Each committed setter writes the model only when its value changes. Channels apply before
    /// AltColorsEnabled is stored, and FlashMode before period and duration. A mode of None then
    /// clears both attributes, and any other mode writes the values that the following setters
    /// update.
    /// </summary>
    public void ApplyDeferredUpdates()
    {
        if (!HasDeferredUpdates) return;

        SetName(LiveName); // SetName forwards to Model

        SetFont(LiveFont, LiveFontIsDefault);

        Background.ApplyDeferredUpdates();
        Foreground.ApplyDeferredUpdates();
        // Only the flag is stored here; the channels switched their alternates when the live flag
        // changed.
        AltColorsEnabled = LiveAltColorsEnabled;

        SetLabel(LiveLabel);
        SetSubLabel(LiveSubLabel);

        FlashMode = LiveFlashMode;
        FlashPeriod = LiveFlashPeriod;
        FlashDuration = LiveFlashDurationAsValue;

        HasDeferredUpdates = false;
    }

    /// <summary>
    /// Resets every live value to its committed value. The model is left untouched, except for
    /// the alternate attributes, which switching alternates writes at once and which are put back.
    /// </summary>
    public void CancelDeferredUpdates()
    {
        if (!HasDeferredUpdates) return;

        LiveName = Name;
        SetLiveFont(Font, FontIsDefault);

        // Before the channels reset, so that restored alternates reset their live colours too.
        LiveAltColorsEnabled = AltColorsEnabled;

        Background.CancelDeferredUpdates();
        Foreground.CancelDeferredUpdates();

        LiveLabel = Label;
        LiveSubLabel = SubLabel;

        LiveFlashMode = FlashMode;
        LiveFlashPeriod = FlashPeriod;
        LiveFlashDurationAsValue = FlashDuration;

        HasDeferredUpdates = false;
    }

    #endregion

    #region Model-centric properties

    public static readonly XName StateXName = "State";

    private string name_;
    public override string Name => this.name_;
    /// <summary>
    /// Writes the State attribute, notifies Name and ExtendedName, then broadcasts the rename to
    /// the solution with the new name first and the old one second.
    /// </summary>
    private void SetName(string value)
    {
        if (value == this.name_) return;
        var oldName = this.name_;
        this.name_ = value;
        NullableModel?.SetAttribute(StateXName, value);

        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(ExtendedName));
        Solution.OnNodeBroadcast(this, BroadcastOperation.Rename, new BroadcastRenameArgs(value, oldName));
    }

    private string liveName_;
    public string LiveName
    {
        get => this.liveName_;
        set
        {
            if (value == this.liveName_) return;
            this.liveName_ = value;
            RaisePropertyChanged(nameof(LiveName));
            // Typing the committed name back doesn't clear the pending flag; only apply or cancel
            // clears it, and the same holds for every live setter.
            if (value != Name) HasDeferredUpdates = true;
        }
    }
    /// <summary>
    /// Renaming goes through LiveName and ApplyDeferredUpdates, so the direct commit members of
    /// ISupportRename throw.
    /// </summary>
    public bool CommitLiveNameRequired => throw new NotSupportedException();
    public void CommitLiveName() => throw new NotSupportedException();

    private static readonly XName FontXName = "Font";
    private FontFamily font_; // referencing an existing object in styleLibrary.Fonts
    /// <summary>
    /// The setter always marks the font as non-default.
    /// </summary>
    public FontFamily Font { get => this.font_; private set => SetFont(value, false); }
    public bool FontIsDefault { get; private set; }
    [MemberNotNull(nameof(font_))]
    private void SetFont(FontFamily font, bool isDefault)
    {
        var fontChanged = !ReferenceEquals(font, this.font_);
        this.font_ = font; // Live object reference is unchanged
        if (fontChanged) RaisePropertyChanged(nameof(Font));

        var isDefaultChanged = (isDefault != FontIsDefault);
        FontIsDefault = isDefault;
        if (isDefaultChanged) RaisePropertyChanged(nameof(FontIsDefault));

        // Switching to default clears the attribute, and a non-default change writes the font's
        // name. Swapping one default font for another, as OnDefaultFontChanged does, changes font_
        // but leaves the model alone, since no attribute is stored for defaults.
        if (isDefaultChanged && isDefault) NullableModel?.ClearAttribute(FontXName);
        else if (isDefaultChanged || (!isDefault && fontChanged)) NullableModel?.SetAttribute(FontXName, SolutionSupport.GetName(font));
    }

    private FontFamily liveFont_; // is separate because a font being selected for change is normal but must be confirmable (deferrable). Live font may not be the same visually as font_ at certain times
    /// <summary>
    /// The setter always marks the live font as non-default.
    /// </summary>
    public FontFamily LiveFont { get => this.liveFont_; set => SetLiveFont(value, false); }
    private bool liveFontIsDefault_;
    public bool LiveFontIsDefault
    {
        get => this.liveFontIsDefault_;
        set
        {
            if (value == this.liveFontIsDefault_) return;
            // Either way the live font becomes the library font, so turning default off keeps that
            // font but as an explicit choice.
            SetLiveFont(StyleLibrary.Font, value);
        }
    }
    [MemberNotNull(nameof(liveFont_))]
    private void SetLiveFont(FontFamily font, bool isDefault)
    {
        var fontChanged = !ReferenceEquals(font, this.liveFont_);
        this.liveFont_ = font;
        if (fontChanged) RaisePropertyChanged(nameof(LiveFont));

        var isDefaultChanged = isDefault != this.liveFontIsDefault_;
        this.liveFontIsDefault_ = isDefault;
        if (isDefaultChanged) RaisePropertyChanged(nameof(LiveFontIsDefault));

        // Fonts are compared by reference, so an equal but distinct FontFamily object still counts
        // as a change.
        if (!ReferenceEquals(font, this.font_) || isDefault != FontIsDefault) HasDeferredUpdates = true;
    }

    internal void OnDefaultFontChanged(FontFamily font)
    {
        // Defaults are committed at this time, so also changed LiveFont
        if (FontIsDefault) SetFont(font, true);
        // Committed is updated before live, so a state flagged default in both places gains no
        // pending update here.
        if (LiveFontIsDefault) SetLiveFont(font, true);
    }

    internal void UseDefaultFont() => UseDefaultFont(StyleLibrary.Font);

    /// <summary>
    /// Committed first, then live, so this call itself raises no pending update.
    /// </summary>
    internal void UseDefaultFont(FontFamily font)
    {
        SetFont(font, true);
        SetLiveFont(font, true);
    }

    public static readonly XName BgXName = "Background";
    public static readonly XName AltBgXName = "AlternativeBackground";
    public static readonly XName FgXName = "Foreground";
    public static readonly XName AltFgXName = "AlternativeForeground";

    /// <summary>
    /// Channels are created in the constructors and never replaced; each keeps its own committed
    /// and live values.
    /// </summary>
    public Color Background { get; }
    public Color Foreground { get; }

    private bool altColorsEnabled_, liveAltColorsEnabled_;
    public bool AltColorsEnabled { get => this.altColorsEnabled_; private set { if (value == this.altColorsEnabled_) return; this.altColorsEnabled_ = value; RaisePropertyChanged(nameof(AltColorsEnabled)); } }
    public bool LiveAltColorsEnabled
    {
        get => this.liveAltColorsEnabled_;
        set
        {
            if (value == this.liveAltColorsEnabled_) return;
            this.liveAltColorsEnabled_ = value;
            // Turning alternates on seeds each channel's alternate with its main colour, or gives
            // back the committed alternates while those are on. Turning them off removes the
            // alternate attributes from the model straight away.
            if (value) { Background.SetAltEnabled(seed: !this.altColorsEnabled_); Foreground.SetAltEnabled(seed: !this.altColorsEnabled_); }
            else { Background.ClearAltEnabled(); Foreground.ClearAltEnabled(); }
            RaisePropertyChanged(nameof(LiveAltColorsEnabled));
            // Turning live alternates off and on again before applying never clears the pending
            // mark here; only apply or cancel does.
            if (value != this.altColorsEnabled_) HasDeferredUpdates = true;
        }
    }

    /// <summary>
    /// A recoloured swatch entry reaches both channels, which update the colours that use that
    /// index directly, without pending updates.
    /// </summary>
    internal void OnSwatchColorChanged(int index, System.Windows.Media.Color argb)
    {
        Background.OnSwatchColorChanged(index, argb);
        Foreground.OnSwatchColorChanged(index, argb);
    }

    public static readonly XName LabelXName = "Label";
    public static readonly XName SubLabelXName = "SubLabel";

    private string? label_; // designed to be nullable instead of name issue
    public string? Label { get => this.label_; init => this.liveLabel_ = SetLabel(value); }
    /// <summary>
    /// Returns value so the caller can assign it to the live label in the same statement. A null
    /// value is passed on to SetAttribute.
    /// </summary>
    private string? SetLabel(string? value)
    {
        if (value != this.label_) { this.label_ = value; NullableModel?.SetAttribute(LabelXName, value); RaisePropertyChanged(nameof(Label)); }
        return value;
    }

    private string? liveLabel_; // is separate because a label being typed is normal but must be confirmable (deferrable). Live label may not be the same as label_ at certain times
    public string? LiveLabel
    {
        get => this.liveLabel_;
        set
        {
            if (value == this.liveLabel_) return;
            this.liveLabel_ = value;
            RaisePropertyChanged(nameof(LiveLabel));
            // Only the committed Label is compared, so the pending mark is set as soon as the
            // typed text leaves it.
            if (value != Label) HasDeferredUpdates = true;
        }
    }

    private string? subLabel_;
    public string? SubLabel { get => this.subLabel_; init => this.liveSubLabel_ = SetSubLabel(value); }
    private string? SetSubLabel(string? value)
    {
        if (value != this.subLabel_) { this.subLabel_ = value; NullableModel?.SetAttribute(SubLabelXName, value); RaisePropertyChanged(nameof(SubLabel)); }
        return value;
    }

    private string? liveSubLabel_;
    public string? LiveSubLabel
    {
        get => this.liveSubLabel_;
        set
        {
            if (value == this.liveSubLabel_) return;
            this.liveSubLabel_ = value;
            RaisePropertyChanged(nameof(LiveSubLabel));
            if (value != SubLabel) HasDeferredUpdates = true;
        }
    }

    private FlashMode flashMode_, liveFlashMode_;
    private bool flashEnabled_;
    public FlashMode FlashMode
    {
        get => this.flashMode_;
        // None clears the period and duration attributes along with FlashMode. Any other mode
        // writes them from the committed fields, which ApplyDeferredUpdates may update right
        // after.
        private set
        {
            if (value == this.flashMode_) return;
            this.flashMode_ = value;
            if (NullableModel is not null)
            {
                NullableModel.SetAttribute(FlashModeXName, (value == FlashMode.None) ? null : this.FlashMode.ToString());
                if (value != FlashMode.None)
                {
                    NullableModel.SetAttribute(FlashPeriodXName, this.flashPeriod_);
                    NullableModel.SetAttribute(FlashDurationXName, this.flashDuration_);
                }
                else
                {
                    NullableModel.ClearAttribute(FlashPeriodXName);
                    NullableModel.ClearAttribute(FlashDurationXName);
                }
            }
            RaisePropertyChanged(nameof(FlashMode));
        }
    }
    public FlashMode LiveFlashMode
    {
        get => this.liveFlashMode_;
        set
        {
            if (value == this.liveFlashMode_) return;
            this.liveFlashMode_ = value;
            RaisePropertyChanged(nameof(LiveFlashMode));
            // FlashEnabled follows the live mode, not the committed one, and it gates the period
            // and duration model writes.
            FlashEnabled = value != FlashMode.None;
            // Choosing ColorAltColor turns live alternates on, seeding them if the committed ones
            // are off. Choosing another mode doesn't turn them off.
            if (value == FlashMode.ColorAltColor) LiveAltColorsEnabled = true; // convenience
            if (value != this.flashMode_) HasDeferredUpdates = true;
        }
    }
    public bool FlashEnabled
    {
        get => this.flashEnabled_;
        private set
        {
            if (value == this.flashEnabled_) return;
            this.flashEnabled_ = value;
            RaisePropertyChanged(nameof(FlashEnabled));
        }
    }

    public static readonly XName FlashModeXName = "FlashMode";

    public static readonly XName FlashPeriodXName = "FlashPeriod";
    private int flashPeriod_, liveFlashPeriod_;
    public int FlashPeriod
    {
        get => this.flashPeriod_;
        private set
        {
            if (value == this.flashPeriod_) return;
            this.flashPeriod_ = value;
            // Written only while FlashEnabled, so a period edited under mode None stays out of the
            // model.
            if (FlashEnabled) NullableModel?.SetAttribute(FlashPeriodXName, value);
            RaisePropertyChanged(nameof(FlashPeriod));
        }
    }
    public int LiveFlashPeriod
    {
        get => this.liveFlashPeriod_;
        set
        {
            if (value == this.liveFlashPeriod_) return;
            this.liveFlashPeriod_ = value;
            RaisePropertyChanged(nameof(LiveFlashPeriod));
            if (value != this.flashPeriod_) HasDeferredUpdates = true;
        }
    }
    /// <summary>
    /// The stored period is an exponent of two: 0, 1 and 2 give 1, 2 and 4. Math.Pow returns a
    /// double that Convert turns into an int.
    /// </summary>
    public int GetFlashPeriod() => Convert.ToInt32(Math.Pow(2, this.flashPeriod_));

    public static readonly XName FlashDurationXName = "FlashDuration";
    private int flashDuration_;
    public int FlashDuration
    {
        get => this.flashDuration_;
        private set
        {
            if (value == this.flashDuration_) return;
            this.flashDuration_ = value;
            if (FlashEnabled) NullableModel?.SetAttribute(FlashDurationXName, value);
            RaisePropertyChanged(nameof(FlashDuration));
        }
    }
    private string? liveFlashDuration_;
    public string? LiveFlashDuration
    {
        get => this.liveFlashDuration_;
        set
        {
            if (value == this.liveFlashDuration_) return;
            int parsed;
            // Null or empty text counts as 0; e.g. "250" stores the text "250" and the value 250.
            // Non-numeric text throws before any field changes.
            if (value is null || value.Length == 0) parsed = 0;
            else if (!int.TryParse(value, out parsed)) throw new ArgumentException("Not a number"); // may crash the biolerplate but it is impossible as the text entry is restricted to numberic input.
            this.liveFlashDuration_ = value;
            RaisePropertyChanged(nameof(LiveFlashDuration));
            this.liveFlashDurationAsValue_ = parsed;
            RaisePropertyChanged(nameof(LiveFlashDurationAsValue));
            if (parsed != this.flashDuration_) HasDeferredUpdates = true;
        }
    }
    private int liveFlashDurationAsValue_;
    /// <summary>
    /// Private numeric twin of LiveFlashDuration. Setting it rewrites the text, and 0 becomes null
    /// so the entry shows empty.
    /// </summary>
    private int LiveFlashDurationAsValue
    {
        get => this.liveFlashDurationAsValue_;
        set
        {
            if (value == this.liveFlashDurationAsValue_) return;
            this.liveFlashDuration_ = (value == 0) ? null : value.ToString();
            RaisePropertyChanged(nameof(LiveFlashDuration));
            this.liveFlashDurationAsValue_ = value;
            RaisePropertyChanged(nameof(LiveFlashDurationAsValue));
            if (value != this.flashDuration_) HasDeferredUpdates = true;
        }
    }

    #endregion

    #region Model and TreeNode methods 

    /// <summary>
    /// Removal is handed to the container. A state whose parent isn't a VisualStateContainer
    /// throws.
    /// </summary>
    public void Remove()
    {
        if (Parent is not VisualStateContainer container) throw new InvalidOperationException();
        container.RemoveChild(this);
    }

    /// <summary>
    /// Swaps with the previous entry; e.g. index 3 moves to 2, while index 0 does nothing.
    /// </summary>
    public void MoveUp()
    {
        if (Parent is not VisualStateContainer container) throw new InvalidOperationException();
        var thisIndex = container.VisualStates.IndexOf(this);
        if (thisIndex > 0) container.MoveChild(thisIndex, thisIndex - 1);
    }

    #endregion

    /// <summary>
    /// One colour channel of a state: a swatch index, or -1 for a raw ARGB value, plus an alternate
    /// that reads as the main colour while disabled. Live values change freely, and pending marks
    /// bubble up to the owning state.
    /// </summary>
    public sealed class Color : ObservableObject
    {
        #region Construction and cleanup 

        /// <summary>
        /// Channel without a model, for the default state. Its colour comes from swatch entry
        /// index, alternates are off and the alternate fields keep their initial values.
        /// </summary>
        public Color(VisualState parent, XName attribute, XName altAttribute, StyleLibrary styleLibrary, int index)
        {
            this.parent_ = parent; this.attribute_ = attribute; this.altAttribute_ = altAttribute;
            var swatch = styleLibrary.Swatch;
            this.index_ = this.liveIndex_ = index;
            this.argb_ = this.liveArgb_ = swatch[index].ARGB;
            // parentModel_ unused by this constructor
            this.altEnabled_ = false;
        }

        public Color(VisualState parent, NodeModel parentModel, StyleLibrary styleLibrary, Color source)
        {
            this.parent_ = parent; this.parentModel_ = parentModel; this.attribute_ = source.attribute_; this.altAttribute_ = source.altAttribute_;

            var swatch = styleLibrary.Swatch;

            this.liveIndex_ = this.index_ = source.index_;
            this.liveArgb_ = this.argb_ = source.argb_;
            // Index -1 means the source holds a raw colour, so the colour is stored instead of an
            // index.
            if (this.index_ != -1) _ = parentModel.DefineAttributeSetDefault(attribute_, this.index_, swatch, out _);
            else _ = parentModel.DefineAttributeSetDefault(attribute_, this.argb_, swatch, out _);

            this.liveAltIndex_ = this.altIndex_ = source.altIndex_;
            this.liveAltArgb_ = this.altArgb_ = source.altArgb_;
            if (this.altIndex_ != -1) _ = parentModel.DefineAttributeSetDefault(altAttribute_, this.altIndex_, swatch, out _);
            else _ = parentModel.DefineAttributeSetDefault(altAttribute_, this.altArgb_, swatch, out _);

            // The alternate attribute stays in the model only when the source had alternates on.
            this.altEnabled_ = source.altEnabled_;
            if (!this.altEnabled_)
            {
                parentModel.ClearAttribute(altAttribute_);
            }
        }

        public Color(VisualState parent, NodeModel parentModel, XName attribute, XName altAttribute, StyleLibrary styleLibrary, int defaultIndex)
        {
            this.parent_ = parent; this.parentModel_ = parentModel; this.attribute_ = attribute; this.altAttribute_ = altAttribute;

            var swatch = styleLibrary.Swatch;

            // Alternates count as on only when the alternate attribute was already present before
            // the defaults below are defined.
            this.altEnabled_ = parentModel.ContainsRawAttribute(altAttribute);

            this.liveIndex_ = this.index_ = parentModel.DefineAttributeSetDefault(attribute, defaultIndex, swatch, out var liveIndexDefArgb);
            this.liveArgb_ = this.argb_ = liveIndexDefArgb;

            // The alternate defaults to the same swatch index as the main colour.
            this.liveAltIndex_ = this.altIndex_ = parentModel.DefineAttributeSetDefault(altAttribute, defaultIndex, swatch, out var liveAltIndexDefArgb);
            this.liveAltArgb_ = this.altArgb_ = liveAltIndexDefArgb;

            if (!this.altEnabled_)
            {
                parentModel.ClearAttribute(altAttribute);
            }
        }
        #endregion

        private readonly VisualState parent_;
        private readonly NodeModel? parentModel_;
        private readonly XName attribute_;
        private readonly XName altAttribute_;

        #region Deferrance

        private bool hasDeferredUpdates_;
        public bool HasDeferredUpdates
        {
            get => this.hasDeferredUpdates_;
            private set
            {
                if (value)
                {
                    // Setting true bubbles up to the owning state, which therefore must be loaded.
                    // Clearing doesn't bubble, since the state clears its own flag after applying
                    // or cancelling.
                    if (this.parent_.LoadState != LoadState.Loaded) throw new InvalidOperationException();
                    if (this.hasDeferredUpdates_) return;
                    this.hasDeferredUpdates_ = true;
                    RaisePropertyChanged(nameof(HasDeferredUpdates));
                    this.parent_.HasDeferredUpdates = true; // Allow bubbling up
                }
                else
                {
                    if (!this.hasDeferredUpdates_) return;
                    this.hasDeferredUpdates_ = false;
                    RaisePropertyChanged(nameof(HasDeferredUpdates));
                }
            }
        }

        public void ApplyDeferredUpdates()
        {
            if (!HasDeferredUpdates) return;

            // Index is set before ARGB: a new index writes the model with the current colour, and
            // ARGB then rewrites it only for a raw colour (index -1).
            Index = LiveIndex;
            ARGB = LiveARGB;
            // Alternates are copied only while enabled; while disabled, the alternate getters read
            // the main values anyway.
            if (GetAltEnabled())
            {
                AltIndex = LiveAltIndex;
                AltARGB = LiveAltARGB;
            }
            HasDeferredUpdates = false;
        }

        public void CancelDeferredUpdates()
        {
            if (!HasDeferredUpdates) return;

            LiveIndex = Index;
            LiveARGB = ARGB;
            if (GetAltEnabled())
            {
                LiveAltIndex = AltIndex;
                LiveAltARGB = AltARGB;
            }
            HasDeferredUpdates = false;
        }

        #endregion

        #region Model-centric properties

        private int index_, liveIndex_;
        private int altIndex_, liveAltIndex_;
        private System.Windows.Media.Color argb_ = Colors.Black, liveArgb_ = Colors.Black;
        private System.Windows.Media.Color altArgb_ = Colors.Black, liveAltArgb_ = Colors.Black;

        public int Index
        {
            get => this.index_;
            private set
            {
                if (value == this.index_) return;
                this.index_ = value;
                // The index is written together with the current committed colour.
                this.parentModel_?.SetAttribute(attribute_, value, this.argb_);
                RaisePropertyChanged(nameof(Index));
                // While alternates are off, AltIndex reads Index, so its listeners are told as
                // well.
                if (!GetAltEnabled()) RaisePropertyChanged(nameof(AltIndex));
            }
        }
        public int LiveIndex
        {
            get => this.liveIndex_;
            set
            {
                if (value == this.liveIndex_) return;

                this.liveIndex_ = value;
                RaisePropertyChanged(nameof(LiveIndex));
                if (!GetAltEnabled()) RaisePropertyChanged(nameof(LiveAltIndex));
                if (value != this.index_) HasDeferredUpdates = true;
            }
        }

        public System.Windows.Media.Color ARGB
        {
            get => this.argb_;
            private set
            {
                if (value == this.argb_) return;
                this.argb_ = value;
                // Swatch colours are stored by index, so only a raw colour (index -1) is written.
                if (this.index_ == -1) this.parentModel_?.SetAttribute(attribute_, -1, value);
                RaisePropertyChanged(nameof(ARGB));
                if (!GetAltEnabled()) RaisePropertyChanged(nameof(AltARGB));
            }
        }
        public System.Windows.Media.Color LiveARGB
        {
            get => this.liveArgb_;
            set
            {
                if (value == this.liveArgb_) return;
                this.liveArgb_ = value;
                RaisePropertyChanged(nameof(LiveARGB));

                if (!GetAltEnabled()) RaisePropertyChanged(nameof(LiveAltARGB));
                if (value != this.argb_) HasDeferredUpdates = true;

            }
        }

        public int AltIndex
        {
            get => this.altEnabled_ ? this.altIndex_ : Index;
            private set
            {
                if (value == this.altIndex_) return;
                if (this.altEnabled_)
                {
                    this.altIndex_ = value;
                    this.parentModel_?.SetAttribute(this.altAttribute_, value, this.altArgb_);
                }
                RaisePropertyChanged(nameof(AltIndex));
            }
        }
        public int LiveAltIndex
        {
            // While alternates are off, the setter drops the value but still raises the change, so
            // bindings re-read the mirrored main index.
            get => this.altEnabled_ ? this.liveAltIndex_ : LiveIndex;
            set
            {
                if (value == this.liveAltIndex_) return;
                if (this.altEnabled_)
                {
                    this.liveAltIndex_ = value;
                    if (value != this.altIndex_) HasDeferredUpdates = true;
                }
                RaisePropertyChanged(nameof(LiveAltIndex));
            }
        }

        public System.Windows.Media.Color AltARGB
        {
            get => this.altEnabled_ ? this.altArgb_ : ARGB;
            private set
            {
                if (value == this.altArgb_) return;
                if (this.altEnabled_)
                {
                    this.altArgb_ = value;
                    if (this.altIndex_ == -1) this.parentModel_?.SetAttribute(this.altAttribute_, -1, value);
                }
                RaisePropertyChanged(nameof(AltARGB));
            }
        }
        public System.Windows.Media.Color LiveAltARGB
        {
            get => this.altEnabled_ ? this.liveAltArgb_ : LiveARGB;
            set
            {
                if (value == this.liveAltArgb_) return;
                if (this.altEnabled_)
                {
                    this.liveAltArgb_ = value;
                    if (value != this.altArgb_) HasDeferredUpdates = true;
                }
                RaisePropertyChanged(nameof(LiveAltARGB));
            }
        }

        #endregion

        #region Public AltIsEnabled State

        private bool altEnabled_;

        public bool GetAltEnabled() => this.altEnabled_;

        /// <summary>
        /// seed false is used by the live toggle to bring back alternates kept from before they
        /// were switched off. The attribute written is always the committed alternate, not the live
        /// one.
        /// </summary>
        internal void SetAltEnabled(bool seed = true)
        {
            if (this.altEnabled_) return;
            this.altEnabled_ = true;
            // The alternate colour starts as a copy of the main colour, unless the kept alternate
            // is restored, and the model gets the alternate attribute straight away.
            if (seed)
            {
                this.altIndex_ = this.index_;
                this.liveAltIndex_ = this.liveIndex_;
                this.altArgb_ = this.argb_;
                this.liveAltArgb_ = this.liveArgb_;
            }
            else
            {
                // As in ClearAltEnabled, only the values that no longer read as the main colour
                // are announced.
                if (this.altIndex_ != this.index_) RaisePropertyChanged(nameof(AltIndex));
                if (this.altArgb_ != this.argb_) RaisePropertyChanged(nameof(AltARGB));
                if (this.liveAltIndex_ != this.liveIndex_) RaisePropertyChanged(nameof(LiveAltIndex));
                if (this.liveAltArgb_ != this.liveArgb_) RaisePropertyChanged(nameof(LiveAltARGB));
            }
            this.parentModel_?.SetAttribute(this.altAttribute_, this.altIndex_, this.altArgb_);
        }

        /// <summary>
        /// Keeps the alternate fields so that SetAltEnabled(seed: false) can restore them. Only the
        /// values whose reading changes back to the main colour are notified.
        /// </summary>
        internal void ClearAltEnabled()
        {
            if (!this.altEnabled_) return;
            this.altEnabled_ = false;
            this.parentModel_?.ClearAttribute(this.altAttribute_);
            if (this.altIndex_ != this.index_) RaisePropertyChanged(nameof(AltIndex));
            if (this.altArgb_ != this.argb_) RaisePropertyChanged(nameof(AltARGB));
            if (this.liveAltIndex_ != this.liveIndex_) RaisePropertyChanged(nameof(LiveAltIndex));
            if (this.liveAltArgb_ != this.liveArgb_) RaisePropertyChanged(nameof(LiveAltARGB));
        }

        #endregion

        /// <summary>
        /// Only the committed index is matched, for the live colours as well as the committed ones.
        /// The model isn't written, since swatch colours are stored by index.
        /// </summary>
        internal void OnSwatchColorChanged(int index, System.Windows.Media.Color argb)
        {
            if (index == this.index_)
            {
                if (argb != this.argb_)
                {
                    this.argb_ = argb;
                    RaisePropertyChanged(nameof(ARGB));
                }
                if (argb != this.liveArgb_)
                {
                    this.liveArgb_ = argb;
                    RaisePropertyChanged(nameof(LiveARGB));
                }
            }
            if (GetAltEnabled() && index == altIndex_)
            {
                if (argb != this.altArgb_)
                {
                    this.altArgb_ = argb;
                    RaisePropertyChanged(nameof(AltARGB));
                }
                if (argb != this.liveAltArgb_)
                {
                    this.liveAltArgb_ = argb;
                    RaisePropertyChanged(nameof(LiveAltARGB));
                }
            }
        }
    } // end class Color
}
