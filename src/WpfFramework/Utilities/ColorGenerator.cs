/*
 * Hands out colors by cycling through fourteen fixed palettes of related hues and picking one
 * color at random from the current palette, so consecutive calls draw from different palettes.
 */
using System;
using System.Windows.Media;

namespace WpfFramework.Utilities;

internal class ColorGenerator {
  public ColorGenerator() {
  }

  /// <summary>
  /// nextPalette_ advances round-robin and wraps after the last palette, so calls 1 and 15 draw
  /// from the same palette; alpha replaces the chosen color's opacity, e.g. 0x80 for about half.
  /// </summary>
  public Color GetRandomColor(byte alpha = 0xFF) {
    Color[] palette = colorPalette_[nextPalette_];
    int nextIndex = nextPalette_ + 1;
    if (nextIndex < colorPalette_.Length)
      nextPalette_ = nextIndex;
    else
      nextPalette_ = 0;
    // Random.Next(n) returns 0 to n - 1, so any palette entry can be chosen; Color is a struct, so
    // setting A changes only this copy, not the shared palette.
    Color color = palette[random_.Next(palette.Length)];
    color.A = alpha;
    return color;
  }

  /// <summary>
  /// Palettes hold four to eight colors each; they are static and shared by all generators, while
  /// each instance keeps its own position and Random.
  /// </summary>
  static readonly Color[][] colorPalette_ = new Color[][] {
    new Color [] { //  1
      Colors.Crimson,
      Colors.DarkRed,
      Colors.DarkSalmon,
      Colors.DeepPink,
      Colors.Firebrick,
      Colors.Fuchsia,
    },
    new Color[] { //  2
      Colors.Aqua,
      Colors.Aquamarine,
      Colors.DarkCyan,
      Colors.DarkTurquoise,
      Colors.MediumAquamarine,
      Colors.MediumTurquoise,
      Colors.PaleTurquoise,
      Colors.Turquoise,
    },
    new Color[] { //  3
      Colors.Brown,
      Colors.BurlyWood,
      Colors.Chocolate,
      Colors.Coral,
      Colors.PeachPuff,
      Colors.Peru,
    },
    new Color[] { //  4
      Colors.DarkGreen,
      Colors.DarkKhaki,
      Colors.DarkOliveGreen,
      Colors.DarkSeaGreen,
      Colors.ForestGreen,
      Colors.Green,
      Colors.LightGreen,
      Colors.LightSeaGreen,
    },
    new Color[] { //  5
      Colors.IndianRed,
      Colors.LightCoral,
      Colors.LightSalmon,
      Colors.Magenta,
      Colors.Maroon,
      Colors.MediumVioletRed,
    },
    new Color[] { //  6
      Colors.LightSteelBlue,
      Colors.MediumBlue,
      Colors.MidnightBlue,
      Colors.Navy,
      Colors.RoyalBlue,
      Colors.SkyBlue,
      Colors.SteelBlue,
      Colors.Teal,
    },
    new Color[] { //  7
      Colors.DarkOrange,
      Colors.Gold,
      Colors.Goldenrod,
      Colors.Khaki,
      Colors.Orange,
      Colors.Yellow,
    },
    new Color[] { //  8
      Colors.BlueViolet,
      Colors.DarkMagenta,
      Colors.DarkOrchid,
      Colors.DarkViolet,
      Colors.Indigo,
      Colors.MediumOrchid,
    },
    new Color[] { //  9
      Colors.MediumSeaGreen,
      Colors.MediumSpringGreen,
      Colors.Olive,
      Colors.OliveDrab,
      Colors.PaleGreen,
      Colors.SeaGreen,
      Colors.SpringGreen,
      Colors.YellowGreen,
    },
    new Color[] { // 10
      Colors.OrangeRed,
      Colors.Orchid,
      Colors.PaleVioletRed,
      Colors.Pink,
      Colors.Plum,
      Colors.Red,
      Colors.Tomato,
      Colors.Violet,
    },
    new Color[] { // 11
      Colors.CadetBlue,
      Colors.CornflowerBlue,
      Colors.DarkBlue,
      Colors.DarkSlateBlue,
      Colors.DeepSkyBlue,
      Colors.DodgerBlue,
      Colors.LightBlue,
      Colors.LightSkyBlue,
    },
    new Color[] { // 12
      Colors.RosyBrown,
      Colors.SaddleBrown,
      Colors.Salmon,
      Colors.SandyBrown,
      Colors.Sienna,
      Colors.Tan,
    },
    new Color[] { // 13
      Colors.MediumPurple,
      Colors.MediumSlateBlue,
      Colors.PowderBlue,
      Colors.Purple,
      Colors.SlateBlue,
      Colors.Thistle,
    },
    new Color[] { // 14
      Colors.GreenYellow,
      Colors.LawnGreen,
      Colors.Lime,
      Colors.LimeGreen,
    }
  };

  /// <summary>
  /// Starts at 0, so every new generator begins with the first palette.
  /// </summary>
  int nextPalette_;
  readonly Random random_ = new Random();
}
