/*
 * Builds the background brush for a controller button view from a list of bound values: pressed
 * state, an optional first-button flag, a flash mode, a colour-selection flag and three colours.
 * The pressed state picks a transparency level, which is applied as the alpha of every colour. The
 * flash mode then picks either a plain colour or a brush split diagonally into two colours. If any
 * value is missing or of the wrong type, the brush is black.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using BelroTra.ViewModels.Theming;

namespace BelroTra.Views.ControllerSpecific;

internal class BackgroundSelector : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Fewer than six values cannot fill the single layout, so the brush falls back to black.
        if (values.Length < 6) return Brushes.Black;

        // Seven or more values select the dual layout, in which the first-button flag sits at
        // index 1 and every later index moves up by one.
        var dual = values.Length > 6;

        if (values[0] is not bool isButtonPressed) return Brushes.Black;

        // The scale becomes the alpha byte in ScaleColor: 0.7 gives 178 (255 × 0.7 = 178.5,
        // truncated) and 0.2 gives 51.
        double scale = isButtonPressed ? 0.7 : 0.2;

        bool swapColors = false;

        if (dual)
        {
            if (values[1] is not bool firstButtonPressed) return Brushes.Black;

            // In dual mode a pressed button is fully opaque (255) when the first button is pressed
            // and 102 when it is not.
            if (isButtonPressed) scale = firstButtonPressed ? 1.0 : 0.4;

            // The colours swap whenever the first button is not pressed, whether or not this
            // button is pressed.
            if (!firstButtonPressed) swapColors = true;
        }

        if (values[1 + (dual ? 1 : 0)] is not FlashMode flashMode) return Brushes.Black;
        if (values[2 + (dual ? 1 : 0)] is not bool isColorOn) return Brushes.Black;
        // The colour flag picks index 3 when set and index 4 when not, so colorOn holds whichever
        // colour is currently shown.
        if (values[3 + (isColorOn ? 0 : 1) + (dual ? 1 : 0)] is not Color colorOn) return Brushes.Black;

        colorOn = ScaleColor(colorOn, scale);

        if (values[5 + (dual ? 1 : 0)] is not Color colorOff) return Brushes.Black;
        colorOff = ScaleColor(colorOff, scale);

        if (swapColors)
        {
            (colorOn, colorOff) = (colorOff, colorOn);
        }

        if (flashMode == FlashMode.OnOff)
        {
            // The black half gets the same alpha as the colour half, so both triangles share one
            // transparency.
            Color black = ScaleColor(Color.FromRgb(0, 0, 0), scale);
            return GetTwoColorBrush(new SolidColorBrush(colorOn), new SolidColorBrush(black));
        }

        if (flashMode == FlashMode.BrightDim)
        {
            // ScaleColor replaces alpha rather than multiplying it, so the dim half is always
            // alpha 102, whatever the pressed state.
            return GetTwoColorBrush(new SolidColorBrush(colorOn), new SolidColorBrush(ScaleColor(colorOn, 0.4)));
        }

        if (flashMode == FlashMode.ColorAltColor)
        {
            return GetTwoColorBrush(new SolidColorBrush(colorOn), new SolidColorBrush(colorOff));
        }

        // Any other flash mode gives a single solid colour.
        return new SolidColorBrush(colorOn);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static Color ScaleColor(Color color, double scale)
    {
        // Only alpha changes; the RGB channels are copied unchanged, so "scaling" here means
        // fading toward transparency, not darkening.
        return Color.FromArgb((byte)(255d * scale), (byte)(color.R * 1d), (byte)(color.G * 1d), (byte)(color.B * 1d));
    }

    /// <summary>
    /// The drawing has two triangles in a unit square, split along the diagonal from top-right to
    /// bottom-left: brushOne fills the upper-left half and brushTwo the lower-right. The
    /// DrawingBrush stretches the drawing to the painted area.
    /// </summary>
    private static DrawingBrush GetTwoColorBrush(Brush brushOne, Brush brushTwo)
    {
        var drawingGroup = new DrawingGroup();
        DrawingCollection children = drawingGroup.Children;

        children.Add(new GeometryDrawing
        {
            Brush = brushOne,
            Geometry = Geometry.Parse("M 0,0 L 1,0 0,1 0,0")
        });
        children.Add(new GeometryDrawing
        {
            Brush = brushTwo,
            Geometry = Geometry.Parse("M 1,1 L 0,1 1,0 1,1")
        });

        return new DrawingBrush
        {
            Drawing = drawingGroup
        };
    }
}
