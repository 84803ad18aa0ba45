/*
 * Base for buttons with a style, a visual state and an optional background colour override. The
 * constructor adds a ButtonStylePointer as a child. Its changes come back through
 * OnStyleUpdatedCallback, which passes the style to the VisualStatePointer and then to the
 * OnStyleChanged hook. The override is stored in one attribute holding a swatch index and a
 * colour. The current visual state is brought to front on clicks, selection changes,
 * bring-to-front and visual state updates, but only while the button is selected to the root.
 * Event handlers are fetched by position and checked against the Press, Repeat and Release names.
 */
using System.Windows.Media;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Controls.Types;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Buttons;

internal abstract class CoreButtonDocument : ButtonDocument
{
    private static readonly XName BgXName = "Background";

    private static readonly NameValueClass<ButtonType>[] standardTypesList_ =
    {
        new ("Basic", ButtonType.Basic),
        new ("Basic (Multi-Level)", ButtonType.MultiLevel),
        new ("Action", ButtonType.Action),
        new ("Action (Multi-Level)", ButtonType.MultiAction),
        new ("Toggle", ButtonType.Toggle),
        new ("Radio", ButtonType.Radio),
        new ("Spin", ButtonType.HalfSpin),
        new ("Switch-Page", ButtonType.SwitchPage),
    };

    private static readonly string[] eventHandlerNames_ = { "Press", "Repeat", "Release" };

    public static CoreButtonDocument Create(ButtonContainer parent, NodeModel parentModel, int pagePosition,
        string name)
    {
        // Create builds a BasicButton whatever the parent or name.
        return new BasicButton(parent, parentModel, pagePosition, name);
    }

    private Swatch swatch_;
    private bool bgSet_;
    private int bgIndex_;
    private Color bgArgb_ = Colors.Black;

    protected CoreButtonDocument(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition,
        ButtonType type, string name, string defaultStyleName) :
            base(parent, parentModel, model, pagePosition, type, name)
    {
        StylePointer = new ButtonStylePointer(this, model, defaultStyleName);

        // BackgroundSet depends only on whether the raw attribute exists, not on its value.
        bgSet_ = model.ContainsRawAttribute(BgXName);
        // The index and colour are read together from one attribute through Swatch, with index 0
        // as the default.
        bgIndex_ = model.DefineAttributeSetDefault(BgXName,
            0, Swatch, out bgArgb_);

        AddChild(StylePointer);
    }

    public abstract VisualStatePointerBase VisualStatePointer { get; }
    public abstract bool BackgroundEnabled { get; }
    public override NameValueClass<ButtonType>[] TypesList => standardTypesList_;

    public ButtonStylePointer StylePointer { get; }

    public ButtonStyle GetStyle() => StylePointer.Style;

    public VisualState GetVisualState() => VisualStatePointer.GetVisualState();

    /// <summary>
    /// Follows the VisualStatePointer's own AutoUpdate flag: when it is off, the state is assigned
    /// directly; when on, the automatic path is used.
    /// </summary>
    protected void SetVisualState(VisualState visualState)
    {
        if (!VisualStatePointer.AutoUpdate)
        {
            VisualStatePointer.VisualState = visualState;
            return;
        }

        VisualStatePointer.SetAutoUpdateVisualState(visualState);
    }

    /// <summary>
    /// The caller chooses the path; a direct assignment is made whenever autoUpdate is false,
    /// regardless of the pointer's flag.
    /// </summary>
    protected void SetVisualState(VisualState visualState, bool autoUpdate)
    {
        if (!autoUpdate)
        {
            VisualStatePointer.VisualState = visualState;
            return;
        }

        VisualStatePointer.SetAutoUpdateVisualState(visualState);
    }

    internal void OnVisualStateUpdatedCallback(VisualState visualState)
    {
        OnVisualStateChanged(visualState);
        BringVisualStateToFront(visualState);
    }

    protected virtual void OnVisualStateChanged(VisualState visualState)
    {
    }

    protected override void OnBringToFront(INode node)
    {
        base.OnBringToFront(node);

        BringVisualStateToFront(GetVisualState());
    }

    public override void OnClick()
    {
        base.OnClick();
        BringVisualStateToFront(GetVisualState());
    }

    #region IsSelected

    protected override void OnIsSelectedChanged(bool isSelected)
    {
        base.OnIsSelectedChanged(isSelected);

        BringVisualStateToFront(GetVisualState());
    }

    #endregion

    private void BringVisualStateToFront(VisualState visualState)
    {
        if (visualState == null || !SolutionSupport.GetIsSelectedToRoot(this))
        {
            return;
        }

        Solution.BringToFront(visualState);
    }

    /// <summary>
    /// Fetched from the solution's style library on first use and cached afterwards.
    /// </summary>
    public Swatch Swatch => swatch_ ??= Solution.StyleLibrary.Swatch;

    public bool BackgroundSet
    {
        get => bgSet_;
        set
        {
            if (value == bgSet_)
            {
                return;
            }

            // When BackgroundEnabled is false, the field is left unchanged but the change is still
            // raised, so bound views read the old value back.
            if (BackgroundEnabled)
            {
                bgSet_ = value;

                // Turning the override on copies the visual state's live index and colour first,
                // so the shown background stays the same, and then persists both.
                if (value)
                {
                    if (bgIndex_ != VisualStatePointer.VisualState.Background.LiveIndex)
                    {
                        bgIndex_ = VisualStatePointer.VisualState.Background.LiveIndex;
                        RaisePropertyChanged(nameof(BackgroundIndex));
                    }

                    if (bgArgb_ != VisualStatePointer.VisualState.Background.LiveARGB)
                    {
                        bgArgb_ = VisualStatePointer.VisualState.Background.LiveARGB;
                        RaisePropertyChanged(nameof(Background));
                    }

                    NullableModel?.SetAttribute(BgXName, bgIndex_, bgArgb_);
                }
                else
                {
                    NullableModel?.ClearAttribute(BgXName);
                }
            }

            RaisePropertyChanged(nameof(BackgroundSet));
        }
    }

    public int BackgroundIndex
    {
        get => bgIndex_;
        set
        {
            if (value == bgIndex_)
            {
                return;
            }

            bgIndex_ = value;

            // The index is persisted only while the override is on.
            if (BackgroundSet)
            {
                NullableModel?.SetAttribute(BgXName, value, bgArgb_);
            }

            RaisePropertyChanged(nameof(BackgroundIndex));
        }
    }

    public Color Background
    {
        get => bgArgb_;
        set
        {
            if (value == bgArgb_)
            {
                return;
            }

            bgArgb_ = value;

            // The colour is persisted only for index -1; for other indexes the colour follows the
            // swatch through OnSwatchColorChanged.
            if (BackgroundSet && bgIndex_ == -1)
            {
                NullableModel?.SetAttribute(BgXName, -1, value);
            }

            RaisePropertyChanged(nameof(Background));
        }
    }

    internal void OnSwatchColorChanged(int index, Color argb)
    {
        // Only a change to the swatch entry this override uses, with a new colour, is taken up;
        // nothing is written to the model here.
        if (!BackgroundSet || index != bgIndex_ || argb == bgArgb_)
        {
            return;
        }

        bgArgb_ = argb;
        RaisePropertyChanged(nameof(Background));
    }

    public virtual Color GetVisualStateBackground()
    {
        return BackgroundSet ? Background : VisualStatePointer.VisualState.Background.ARGB;
    }

    #region StyleChanged

    protected void SetStyle(ButtonStyle style)
    {
        if (!StylePointer.AutoUpdate)
        {
            StylePointer.Style = style;
            return;
        }

        StylePointer.SetAutoUpdateStyle(style);
    }

    protected void SetStyle(ButtonStyle style, bool autoUpdate)
    {
        if (!autoUpdate)
        {
            StylePointer.Style = style;
            return;
        }

        StylePointer.SetAutoUpdateStyle(style);
    }

    internal void OnStyleUpdatedCallback(ButtonStyle style)
    {
        // The visual state pointer receives the style before the subclass hook runs.
        VisualStatePointer.SetStyle(style);
        OnStyleChanged(style);
    }

    protected virtual void OnStyleChanged(ButtonStyle style)
    {
    }

    #endregion

    internal static string[] GetEventHandlerNames() => eventHandlerNames_;

    public EventHandlerDocument GetOnPress()
    {
        // Each getter returns null when the section has too few handlers or the handler in its
        // slot has another name. A section holding only "Release" yields null from GetOnPress and
        // GetOnRelease.
        if (EventHandlerSection.ChildCount < 1)
        {
            return null;
        }

        EventHandlerDocument eventHandlerDocument = EventHandlerSection.EventHandlers[0];
        return eventHandlerDocument.Name != eventHandlerNames_[0] ? null : eventHandlerDocument;
    }

    public EventHandlerDocument GetOnRepeat()
    {
        if (EventHandlerSection.ChildCount < 2)
        {
            return null;
        }

        EventHandlerDocument eventHandlerDocument = EventHandlerSection.EventHandlers[1];
        return eventHandlerDocument.Name != eventHandlerNames_[1] ? null : eventHandlerDocument;
    }

    public EventHandlerDocument GetOnRelease()
    {
        if (EventHandlerSection.ChildCount < 3)
        {
            return null;
        }

        EventHandlerDocument eventHandlerDocument = EventHandlerSection.EventHandlers[2];
        return eventHandlerDocument.Name != eventHandlerNames_[2] ? null : eventHandlerDocument;
    }
}
