/*
 * Builds one 12-byte record for each visual state of each button style in the solution's style
 * library. Each record is keyed by an id made from the visual state and its style's id, and the
 * builder is sized for the total count across all styles. ToRgb888 supplies the colour bytes, and
 * ToRgb565 packs a colour into 16 bits.
 */
using System.Buffers.Binary;
using System.Windows.Media;
using BelroTra.ViewModels.Theming;

namespace BelroTra.ViewModels.MetaCompiler
{
    internal class VisualStateImageBuilder : ImageBuilder
    {
        public VisualStateImageBuilder(ControllerBinary binary, ControllerTable controllerTable) : base(binary,
            controllerTable)
        {
        }

        public override bool Build(int capacity, out ReadOnlyMemory<byte> image)
        {
            var styles = Solution.StyleLibrary.ButtonStyles;
            var visualStateCount = styles.Sum(style => style.VisualStates.Count);
            var builder = new IndexedContentBuilder(new byte[capacity], visualStateCount);

            foreach (var style in styles)
            {
                var styleId = ControllerTable.GetStyleId(style);

                foreach (var visualState in style.VisualStates)
                {
                    var (id, memory) = BuildVisualStateRecord(visualState, styleId);
                    builder.AddContent(id, memory.Span);
                }
            }

            image = builder.Finalize();
            return true;
        }

        /// <summary>
        /// Byte 0 is zero. Bytes 1–3 and 4–6 hold the background and alternate colours in blue,
        /// green, red order, and byte 7 is zero. Byte 8 holds the flash mode code, byte 9 the flash
        /// period and bytes 10–11 the flash duration. With FlashMode.None, bytes 8–11 stay zero,
        /// and an unlisted mode throws.
        /// </summary>
        private static (uint id, ReadOnlyMemory<byte> memory) BuildVisualStateRecord(VisualState visualState, uint styleId)
        {
            var id = ControllerTable.GetVisualStateId(visualState, styleId);

            var buffer = new byte[12];
            var span = buffer.AsSpan();
            span.Fill(0);

            CopyTo(ToRgb888(visualState.Background.ARGB), span.Slice(1, 3));
            CopyTo(ToRgb888(visualState.Background.AltARGB), span.Slice(4, 3));

            if (visualState.FlashMode != FlashMode.None)
            {
                span[8] = visualState.FlashMode switch
                {
                    FlashMode.OnOff => 1,
                    FlashMode.BrightDim => 2,
                    FlashMode.ColorAltColor => 3,
                    _ => throw new NotImplementedException()
                };
                span[9] = (byte)visualState.FlashPeriod;

                var flashDuration = (int)visualState.FlashDuration;
                // Durations over 65535 are clamped, so 70000 is written as 65535.
                if (flashDuration > ushort.MaxValue)
                    flashDuration = ushort.MaxValue;

                CopyTo((ushort)flashDuration, span[10..]);
            }

            return (id, buffer);
        }

        /// <summary>
        /// Puts the top 5 bits of red in bits 11–15, the top 6 bits of green in bits 5–10 and the
        /// top 5 bits of blue in bits 0–4. White (255, 255, 255) gives 0xF800 | 0x7E0 | 0x1F =
        /// 0xFFFF.
        /// </summary>
        public static ushort ToRgb565(Color color)
        {
            var r = (color.R << 8) & 0xf800;
            var g = (((uint)color.G << 3) & 0x7e0);
            var b = (((uint)color.B >> 3) & 0x1f);
            return (ushort)(r | g | b);
        }

        /// <summary>
        /// Converts a Color to a 3-byte array in blue, green, red order.
        /// </summary>
        public static byte[] ToRgb888(Color color)
        {
            // Alpha is dropped.
            return new byte[] { color.B, color.G, color.R };
        }
    }
}
