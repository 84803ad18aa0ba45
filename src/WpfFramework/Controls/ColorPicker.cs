/*
 * Implements a drop-down color picker built around the SelectedARGB color. That color is kept in
 * step with three double RGB component properties, which the template's sliders drive, and with a
 * swatch index that is reset to -1 whenever the color comes from anything but a swatch.
 * OnApplyTemplate hooks up the optional named parts. Choosing an item in a selector sets the color
 * and closes the popup, while slider moves pass through the shared sliderUpdate_ flag so that
 * slider and component changes do not echo each other forever. Opening the popup captures the
 * mouse over the subtree and records the color; closing it promotes a changed color into the
 * recent-color table and releases capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using WpfFramework.Controls.Types;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using WpfFramework.Controls.Helpers;

namespace WpfFramework.Controls
{
    /// <summary>
    /// Template parts are looked up by name in OnApplyTemplate; any part that is missing or of the
    /// wrong type stays null, and the code that uses it is skipped.
    /// </summary>
    [TemplatePart(Name = "PART_SwatchSelector", Type = typeof(Selector))]
    [TemplatePart(Name = "PART_PaletteSelector", Type = typeof(Selector))]
    [TemplatePart(Name = "PART_RecentColorSelector", Type = typeof(Selector))]
    [TemplatePart(Name = "PART_RedSlider", Type = typeof(Slider))]
    [TemplatePart(Name = "PART_GreenSlider", Type = typeof(Slider))]
    [TemplatePart(Name = "PART_BlueSlider", Type = typeof(Slider))]
    internal class ColorPicker : Control
    {
        /// <summary>
        /// -1 means no swatch: a swatch selection writes the swatch's Index, while palette,
        /// recent-color and slider choices write -1 back.
        /// </summary>
        public static readonly DependencyProperty SelectedSwatchIndexProperty =
            DependencyProperty.Register("SelectedSwatchIndex", typeof(int), typeof(ColorPicker),
                new FrameworkPropertyMetadata(-1, OnSelectedSwatchIndexChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        /// <summary>
        /// Defaults to black. Each change fans out to the three component properties, whose
        /// callbacks write the color back, so one write settles after a second round that leaves
        /// the RGB channels unchanged.
        /// </summary>
        public static readonly DependencyProperty SelectedARGBProperty =
            DependencyProperty.Register("SelectedARGB", typeof(Color), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Colors.Black, OnSelectedARGBChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        /// <summary>
        /// Components are doubles so sliders can drive them directly. They are rounded to bytes
        /// only when combined into SelectedARGB, so a component can briefly hold a fraction such as
        /// 127.6 before it snaps to 128.
        /// </summary>
        public static readonly DependencyProperty RedComponentProperty =
            DependencyProperty.Register("RedComponent", typeof(double), typeof(ColorPicker),
                new FrameworkPropertyMetadata(0.0, OnRedComponentChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty GreenComponentProperty =
            DependencyProperty.Register("GreenComponent", typeof(double), typeof(ColorPicker),
                new FrameworkPropertyMetadata(0.0, OnGreenComponentChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty BlueComponentProperty =
            DependencyProperty.Register("BlueComponent", typeof(double), typeof(ColorPicker),
                new FrameworkPropertyMetadata(0.0, OnBlueComponentChanged)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

        public static readonly DependencyProperty SelectorColumnsProperty =
            DependencyProperty.Register("SelectorColumns", typeof(int), typeof(ColorPicker),
                new FrameworkPropertyMetadata(13));

        private static readonly DependencyProperty CustomColorEnabledProperty =
            DependencyProperty.Register("CustomColorEnabled", typeof(bool), typeof(ColorPicker),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty SwatchProperty =
            DependencyProperty.Register("Swatch", typeof(ISwatchColorTable), typeof(ColorPicker),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// A null palette is rejected by the change callback, which throws.
        /// </summary>
        public static readonly DependencyProperty PaletteProperty =
            DependencyProperty.Register("Palette", typeof(IReadOnlyCollection<Color>), typeof(ColorPicker),
                new FrameworkPropertyMetadata(ColorTable.DefaultPalette, OnPaletteChanged));

        /// <summary>
        /// The default value is a single object fixed at registration, so every picker without its
        /// own table promotes into the same RecentColorTable.Default.
        /// </summary>
        public static readonly DependencyProperty RecentColorTableProperty =
            DependencyProperty.Register("RecentColorTable", typeof(IRecentColorTable), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Types.RecentColorTable.Default, OnRecentColorTableChanged));

        /// <summary>
        /// The coercion callback collapses this whenever the recent-color table is empty, and
        /// changes to the table's collection re-run that coercion.
        /// </summary>
        private static readonly DependencyProperty RecentColorTableVisibilityProperty =
            DependencyProperty.Register("RecentColorTableVisibility", typeof(Visibility), typeof(ColorPicker),
                new FrameworkPropertyMetadata(Visibility.Visible, null, CoerceRecentColorTableVisibility));

        /// <summary>
        /// Captured when the popup opens and compared on close to decide whether the color changed
        /// and should be promoted.
        /// </summary>
        private Color prePopupOpenColor_;

        /// <summary>
        /// The change callback carries all open and close side effects, so ClosePopup only needs to
        /// set this value.
        /// </summary>
        public static readonly DependencyProperty IsPopupOpenProperty =
            DependencyProperty.Register("IsPopupOpen", typeof(bool), typeof(ColorPicker),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsPopupOpenChanged));

        private Selector swatchSelector_;
        private Selector paletteSelector_;
        private Selector recentColorSelector_;
        private Slider redSlider_;
        private Slider greenSlider_;
        private Slider blueSlider_;
        /// <summary>
        /// Shared by the three sliders and the three component callbacks: Neutral when nothing is
        /// pending, SliderFirst after a slider move was pushed into a component, ValueFirst after a
        /// component change that the slider still has to echo.
        /// </summary>
        private SliderUpdateType sliderUpdate_;

        static ColorPicker()
        {
            // Makes the control use the default style keyed on this type, which supplies the
            // template holding the named parts.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorPicker),
                new FrameworkPropertyMetadata(typeof(ColorPicker)));

            // Class handlers run for every instance and, together with subtree capture, close the
            // open popup when the user clicks outside the control.
            EventManager.RegisterClassHandler(typeof(ColorPicker), Mouse.LostMouseCaptureEvent,
                new MouseEventHandler((sender, e) =>
                    OnLostMouseCapture((ColorPicker)sender, e)));
            // The final true also delivers MouseDown events already marked handled by inner
            // elements such as sliders or list items.
            EventManager.RegisterClassHandler(typeof(ColorPicker), Mouse.MouseDownEvent,
                new MouseButtonEventHandler((sender, e) =>
                    OnMouseButtonDown((ColorPicker)sender, e)), true);
        }

        public ColorPicker()
        {
            // Assigning the default RecentColorTable does not invoke OnRecentColorTableChanged, so
            // the constructor subscribes here; the weak event manager stops the shared table from
            // holding this picker alive.
            CollectionChangedEventManager.AddHandler(RecentColorTable, RecentColorTable_CollectionChanged);
            // Runs coercion once so an initially empty table hides its section from the start.
            this.CoerceValue(RecentColorTableVisibilityProperty);
        }

        /// <summary>
        /// While the popup is open, this keeps subtree capture on the picker. If the picker itself
        /// loses capture, the popup closes unless the new holder lies inside the picker, as when a
        /// slider thumb captures the mouse to drag. If a descendant loses capture, for example when
        /// a thumb ends its drag, the picker takes capture back so the next outside click is still
        /// seen.
        /// </summary>
        private static void OnLostMouseCapture(ColorPicker sender, MouseEventArgs e)
        {
            var colorPicker = sender;

            if (colorPicker.IsPopupOpen &&
                Mouse.Captured != colorPicker)
            {
                if (e.OriginalSource == colorPicker)
                {
                    if (!ControlHelper.IsVisualAncestorOf(colorPicker, (DependencyObject)Mouse.Captured))
                        colorPicker.ClosePopup();
                }
                else if (ControlHelper.IsVisualAncestorOf(colorPicker, (DependencyObject)e.OriginalSource))
                {
                    Mouse.Capture(colorPicker, CaptureMode.SubTree);
                }
            }
        }

        /// <summary>
        /// Every press inside the control, or outside it while the picker holds capture, arrives
        /// here. The picker takes keyboard focus if focus is elsewhere, and the event is marked
        /// handled so it goes no further.
        /// </summary>
        private static void OnMouseButtonDown(ColorPicker sender, MouseButtonEventArgs e)
        {
            var colorPicker = sender;

            if (!colorPicker.IsKeyboardFocusWithin)
                colorPicker.Focus();

            e.Handled = true;
            // With subtree capture, a press outside the control is reported with the picker itself
            // as original source, so this case means an outside click. Presses on elements inside
            // the template carry those elements as source and leave the popup open.
            if (Mouse.Captured == colorPicker && e.OriginalSource == colorPicker)
                colorPicker.ClosePopup();
        }

        public int SelectedSwatchIndex
        {
            get => (int)GetValue(SelectedSwatchIndexProperty);
            set => SetValue(SelectedSwatchIndexProperty, value);
        }

        private static void OnSelectedSwatchIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public Color SelectedARGB
        {
            get => (Color)GetValue(SelectedARGBProperty);
            set => SetValue(SelectedARGBProperty, value);
        }

        private static void OnSelectedARGBChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker colorPicker = (ColorPicker)d;
            Color color = (Color)e.NewValue;

            // Each component callback rebuilds the color from the current SelectedARGB, which
            // already holds the new value, so these writes give back the same RGB.
            colorPicker.RedComponent = color.R;
            colorPicker.GreenComponent = color.G;
            colorPicker.BlueComponent = color.B;
        }

        public double RedComponent
        {
            get => (double)GetValue(RedComponentProperty);
            set => SetValue(RedComponentProperty, value);
        }

        /// <summary>
        /// Rounds the component to a byte and writes it into SelectedARGB, keeping the other two
        /// channels. Example: a slider at 127.6 gives red 128; SelectedARGB then sets RedComponent
        /// to 128, which re-enters here without changing the color. Math.Round rounds halves to
        /// even, so 127.5 and 128.5 both give 128.
        /// </summary>
        private static void OnRedComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker colorPicker = (ColorPicker)d;
            Color color = colorPicker.SelectedARGB;
            byte red = (byte)Math.Round((double)e.NewValue);

            if (colorPicker.redSlider_ is not null)
            {
                // Paired with RedSlider_ValueChanged to stop the slider and the property feeding
                // each other. Only when the template supplies the slider does a component change
                // move it, so only then is the flag advanced. Any other state here means the two
                // sides went out of step, so this throws rather than loop. ValueFirst here means the
                // rounded value is written back before the slider caught up, so the flag stays.
                switch (colorPicker.sliderUpdate_)
                {
                    case SliderUpdateType.ValueFirst:
                        break;

                    case SliderUpdateType.Neutral:
                        colorPicker.sliderUpdate_ = SliderUpdateType.ValueFirst;
                        break;

                    case SliderUpdateType.SliderFirst:
                        colorPicker.sliderUpdate_ = SliderUpdateType.Neutral;
                        break;

                    default:
                        throw new InvalidOperationException();
                }
            }

            // Color.FromRgb builds an opaque color, so alpha comes out as 255 whatever it was
            // before.
            colorPicker.SelectedARGB = Color.FromRgb(red, color.G, color.B);
        }

        public double GreenComponent
        {
            get => (double)GetValue(GreenComponentProperty);
            set => SetValue(GreenComponentProperty, value);
        }

        /// <summary>
        /// Same scheme as OnRedComponentChanged for the green channel, with the flag advanced only
        /// when the green slider exists.
        /// </summary>
        private static void OnGreenComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker colorPicker = (ColorPicker)d;
            Color color = colorPicker.SelectedARGB;
            byte green = (byte)Math.Round((double)e.NewValue);

            if (colorPicker.greenSlider_ is not null)
            {
                switch (colorPicker.sliderUpdate_)
                {
                    case SliderUpdateType.ValueFirst:
                        break;

                    case SliderUpdateType.Neutral:
                        colorPicker.sliderUpdate_ = SliderUpdateType.ValueFirst;
                        break;

                    case SliderUpdateType.SliderFirst:
                        colorPicker.sliderUpdate_ = SliderUpdateType.Neutral;
                        break;

                    default:
                        throw new InvalidOperationException();
                }
            }

            colorPicker.SelectedARGB = Color.FromRgb(color.R, green, color.B);
        }

        public double BlueComponent
        {
            get => (double)GetValue(BlueComponentProperty);
            set => SetValue(BlueComponentProperty, value);
        }

        /// <summary>
        /// Same scheme as OnRedComponentChanged for the blue channel, with the flag advanced only
        /// when the blue slider exists.
        /// </summary>
        private static void OnBlueComponentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ColorPicker colorPicker = (ColorPicker)d;
            Color color = colorPicker.SelectedARGB;
            byte blue = (byte)Math.Round((double)e.NewValue);

            if (colorPicker.blueSlider_ is not null)
            {
                switch (colorPicker.sliderUpdate_)
                {
                    case SliderUpdateType.ValueFirst:
                        break;

                    case SliderUpdateType.Neutral:
                        colorPicker.sliderUpdate_ = SliderUpdateType.ValueFirst;
                        break;

                    case SliderUpdateType.SliderFirst:
                        colorPicker.sliderUpdate_ = SliderUpdateType.Neutral;
                        break;

                    default:
                        throw new InvalidOperationException();
                }
            }

            colorPicker.SelectedARGB = Color.FromRgb(color.R, color.G, blue);
        }

        public int SelectorColumns
        {
            get => (int)GetValue(SelectorColumnsProperty);
            set => SetValue(SelectorColumnsProperty, value);
        }

        public bool CustomColorEnabled
        {
            get => (bool)GetValue(CustomColorEnabledProperty);
            set => SetValue(CustomColorEnabledProperty, value);
        }

        public ISwatchColorTable Swatch
        {
            get => (ISwatchColorTable)GetValue(SwatchProperty);
            set => SetValue(SwatchProperty, value);
        }

        public IReadOnlyCollection<Color> Palette
        {
            get => (IReadOnlyCollection<Color>)GetValue(PaletteProperty);
            set => SetValue(PaletteProperty, value);
        }

        private static void OnPaletteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is null)
                throw new ArgumentNullException(nameof(Palette));
        }

        public IRecentColorTable RecentColorTable
        {
            get => (IRecentColorTable)GetValue(RecentColorTableProperty);
            set => SetValue(RecentColorTableProperty, value);
        }

        /// <summary>
        /// Moves the collection-changed subscription from the old table to the new one, then
        /// re-coerces visibility for the new contents.
        /// </summary>
        private static void OnRecentColorTableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is null)
                throw new ArgumentNullException(nameof(RecentColorTable));

            ColorPicker colorPicker = (ColorPicker)d;

            // Dropping the old subscription means a replaced table no longer re-coerces this
            // picker when it changes.
            CollectionChangedEventManager.RemoveHandler((IRecentColorTable)e.OldValue, colorPicker.RecentColorTable_CollectionChanged);
            CollectionChangedEventManager.AddHandler((IRecentColorTable)e.NewValue, colorPicker.RecentColorTable_CollectionChanged);

            colorPicker.CoerceValue(RecentColorTableVisibilityProperty);
        }

        /// <summary>
        /// Any add, remove or move can change whether the table is empty, so visibility is
        /// recomputed.
        /// </summary>
        private void RecentColorTable_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.CoerceValue(RecentColorTableVisibilityProperty);
        }

        public Visibility RecentColorTableVisibility
        {
            get => (Visibility)GetValue(RecentColorTableVisibilityProperty);
            set => SetValue(RecentColorTableVisibilityProperty, value);
        }

        /// <summary>
        /// Visible is kept only when it is requested and the table holds at least one color; Hidden
        /// or an empty table both yield Collapsed. Example: with a base of Visible and an empty
        /// table the result is Collapsed, and the first color added raises CollectionChanged and
        /// shows the section.
        /// </summary>
        private static object CoerceRecentColorTableVisibility(DependencyObject d, object baseValue)
        {
            ColorPicker colorPicker = (ColorPicker)d;
            var recentColorTable = colorPicker.RecentColorTable;

            if ((Visibility)baseValue == Visibility.Visible && recentColorTable.Any())
                return baseValue;
            else
                return Visibility.Collapsed;
        }

        public bool IsPopupOpen
        {
            get => (bool)GetValue(IsPopupOpenProperty);
            set => SetValue(IsPopupOpenProperty, value);
        }

        /// <summary>
        /// SetCurrentValue changes the value without replacing a binding on IsPopupOpen, so a
        /// two-way bound owner still sees the popup close.
        /// </summary>
        private void ClosePopup()
        {
            if (IsPopupOpen)
                SetCurrentValue(IsPopupOpenProperty, false);
        }

        private static void OnIsPopupOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ColorPicker)d).OnIsPopupOpenChanged((bool)e.NewValue);
        }

        private void OnIsPopupOpenChanged(bool isPopupOpen)
        {
            if (isPopupOpen)
            {
                // Subtree capture routes mouse input outside the control to the picker while inner
                // elements still get their own input, which lets OnMouseButtonDown close the popup
                // on outside clicks.
                Mouse.Capture(this, CaptureMode.SubTree);
                prePopupOpenColor_ = this.SelectedARGB;

                // Clearing each selector means that choosing the item that was already selected
                // still raises SelectionChanged. The null selections this produces are ignored by
                // the handlers.
                if (this.swatchSelector_ is not null)
                    this.swatchSelector_.SelectedItem = null;
                if (this.paletteSelector_ is not null)
                    this.paletteSelector_.SelectedItem = null;
                if (this.recentColorSelector_ is not null)
                    this.recentColorSelector_.SelectedItem = null;
            }
            else
            {
                // Only an actual color change is promoted, so opening and closing without a choice
                // leaves the recent order alone.
                if (this.SelectedARGB != this.prePopupOpenColor_)
                    this.RecentColorTable?.PromoteColor(this.SelectedARGB);

                if (this.IsKeyboardFocusWithin)
                    this.Focus();

                // Capture is released only if the picker still holds it, so capture taken by
                // another element is left alone.
                if (Mouse.Captured == this)
                    Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Each part is unhooked from the previous template before the new one is fetched, so
        /// re-templating leaves no old part raising events into this picker. sliderUpdate_ is reset
        /// last so that a flag left pending by the old sliders cannot make the new ones throw.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (this.swatchSelector_ is not null)
                this.swatchSelector_.SelectionChanged -= this.SwatchColorSelector_SelectionChanged;
            this.swatchSelector_ = this.GetTemplateChild("PART_SwatchSelector") as Selector;
            if (this.swatchSelector_ is not null)
                this.swatchSelector_.SelectionChanged += this.SwatchColorSelector_SelectionChanged;

            if (this.paletteSelector_ is not null)
                this.paletteSelector_.SelectionChanged -= this.ColorSelector_SelectionChanged;
            this.paletteSelector_ = this.GetTemplateChild("PART_PaletteSelector") as Selector;
            if (this.paletteSelector_ is not null)
                this.paletteSelector_.SelectionChanged += this.ColorSelector_SelectionChanged;

            if (this.recentColorSelector_ is not null)
                this.recentColorSelector_.SelectionChanged -= this.ColorSelector_SelectionChanged;
            this.recentColorSelector_ = this.GetTemplateChild("PART_RecentColorSelector") as Selector;
            if (this.recentColorSelector_ is not null)
                this.recentColorSelector_.SelectionChanged += this.ColorSelector_SelectionChanged;

            if (this.redSlider_ is not null)
                this.redSlider_.ValueChanged -= this.RedSlider_ValueChanged;
            this.redSlider_ = this.GetTemplateChild("PART_RedSlider") as Slider;
            if (this.redSlider_ is not null)
                this.redSlider_.ValueChanged += this.RedSlider_ValueChanged;

            if (this.greenSlider_ is not null)
                this.greenSlider_.ValueChanged -= this.GreenSlider_ValueChanged;
            this.greenSlider_ = this.GetTemplateChild("PART_GreenSlider") as Slider;
            if (this.greenSlider_ is not null)
                this.greenSlider_.ValueChanged += this.GreenSlider_ValueChanged;

            if (this.blueSlider_ is not null)
                this.blueSlider_.ValueChanged -= this.BlueSlider_ValueChanged;
            this.blueSlider_ = this.GetTemplateChild("PART_BlueSlider") as Slider;
            if (this.blueSlider_ is not null)
                this.blueSlider_.ValueChanged += this.BlueSlider_ValueChanged;

            this.sliderUpdate_ = SliderUpdateType.Neutral;
        }

        /// <summary>
        /// Takes the swatch's index and color from the chosen swatch, then closes the popup. A null
        /// SelectedItem comes from the clearing done when the popup opens and is skipped.
        /// </summary>
        private void SwatchColorSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selector listBox = (Selector)sender;

            if (listBox.SelectedItem is not null)
            {
                ISwatchColor swatchColor = (ISwatchColor)listBox.SelectedItem;

                this.SelectedSwatchIndex = swatchColor.Index;
                this.SelectedARGB = swatchColor.ARGB;

                this.ClosePopup();
            }
        }

        /// <summary>
        /// Shared by the palette and recent-color selectors, whose items are plain Colors; these
        /// choices are not swatches, so the index becomes -1.
        /// </summary>
        private void ColorSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selector listBox = (Selector)sender;

            if (listBox.SelectedItem is not null)
            {
                this.SelectedSwatchIndex = -1;
                this.SelectedARGB = (Color)listBox.SelectedItem;

                this.ClosePopup();
            }
        }

        /// <summary>
        /// Neutral means the user moved the slider: the flag becomes SliderFirst before the write,
        /// so OnRedComponentChanged recognizes the echo and returns it to Neutral. ValueFirst means
        /// the slider only followed a component change, so nothing is written back. Any other state
        /// throws.
        /// </summary>
        private void RedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            switch (sliderUpdate_)
            {
                case SliderUpdateType.Neutral:
                    sliderUpdate_ = SliderUpdateType.SliderFirst;
                    // A color made with the sliders no longer matches any swatch.
                    SelectedSwatchIndex = -1;
                    RedComponent = e.NewValue;
                    break;

                case SliderUpdateType.ValueFirst:
                    sliderUpdate_ = SliderUpdateType.Neutral;
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Green counterpart of RedSlider_ValueChanged, using the same flag transitions.
        /// </summary>
        private void GreenSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            switch (sliderUpdate_)
            {
                case SliderUpdateType.Neutral:
                    sliderUpdate_ = SliderUpdateType.SliderFirst;
                    SelectedSwatchIndex = -1;
                    GreenComponent = e.NewValue;
                    break;

                case SliderUpdateType.ValueFirst:
                    sliderUpdate_ = SliderUpdateType.Neutral;
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Blue counterpart of RedSlider_ValueChanged, using the same flag transitions.
        /// </summary>
        private void BlueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            switch (sliderUpdate_)
            {
                case SliderUpdateType.Neutral:
                    sliderUpdate_ = SliderUpdateType.SliderFirst;
                    SelectedSwatchIndex = -1;
                    BlueComponent = e.NewValue;
                    break;

                case SliderUpdateType.ValueFirst:
                    sliderUpdate_ = SliderUpdateType.Neutral;
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Neutral is the zero value, so the flag starts as Neutral even before OnApplyTemplate
        /// resets it.
        /// </summary>
        private enum SliderUpdateType
        {
            Neutral,
            ValueFirst,
            SliderFirst,
        }
    }
}
