/*
 * Flash styles. Description attributes give the display text for each non-None mode.
 */
using System.ComponentModel;

namespace BelroTra.ViewModels.Theming;

internal enum FlashMode
{
    None,
    [Description("On/ Off")] OnOff,
    [Description("Bright/ Dim")] BrightDim,
    [Description("Colour/ Alternative Colour")] ColorAltColor
}
