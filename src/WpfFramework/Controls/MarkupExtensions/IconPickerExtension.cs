/*
 * Markup extension that loads an image file that can hold several frames and supplies the frame
 * closest to a requested Size without going over it.
 */
using System;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
namespace WpfFramework.Controls.MarkupExtensions;

// https://stackoverflow.com/questions/289720/can-you-skip-a-given-resolution-size-when-loading-ico-files-in-wpf
public class IconPickerExtension : MarkupExtension {
  private string? source_;

  public IconPickerExtension(string source, int size) {
    Source = source;
    Size = size;
  }
  public IconPickerExtension() {
  }
  /// <summary>
  /// Path to the source icon file. If the source is not prefixed with the pack: uri schema, it will be added automatically.
  /// </summary>
  public string? Source {
    get => source_;
    set {
      // A path without a pack scheme is treated as an application resource: the pack application
      // prefix is added in front of it.
      if (value != null && !value.StartsWith("pack:", StringComparison.InvariantCultureIgnoreCase)) {
        value = "pack://application:,,," + value;
      }

      source_ = value;
    }
  }

  public int Size { get; set; }

  public override object ProvideValue(IServiceProvider serviceProvider) {
    if (Source == null) {
      return null!;
    }

    var decoder = BitmapDecoder.Create(
        new Uri(Source),
        BitmapCreateOptions.DelayCreation,
        BitmapCacheOption.Default);
    // Picks the widest frame no wider than Size. With frames 16, 32 and 48 wide and Size 24, the
    // 16-wide frame is chosen.
    var bitmapFrame = decoder.Frames
        .Where(f => f.Width <= Size)
        .OrderByDescending(f => f.Width)
        .FirstOrDefault();
    // When every frame is wider than Size, this falls back to the narrowest frame instead of
    // returning nothing.
    if (bitmapFrame == null) {
      bitmapFrame = decoder.Frames.OrderBy(f => f.Width).FirstOrDefault();
    }

    return bitmapFrame!;
  }
}
