/*
 * Presents a library's Swatch XML element as a read-only indexed list of colours, each SwatchColor
 * bound to the Name and ARGB attributes of one Color child. Construction either reads the existing
 * Color children in document order or creates an empty Swatch element on the library model, then
 * pads the list to at least 16 colours with built-in defaults written into the XML. Setting a
 * colour's ARGB writes its attribute and calls back into the owning Swatch, which passes the index
 * and colour to the library's fallback visual state, its button style container and every core
 * button in the solution. The non-generic IList members allow reads and throw on every mutation.
 */
using System.Collections;
using System.Xml.Linq;
using BelroTra.Models;
using System.Windows.Media;
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm;
using BelroTra.ViewModels.Buttons;
using WpfFramework.Controls.Types;

namespace BelroTra.ViewModels.Theming;

internal class Swatch : ObservableObject, ISwatchColorTable, IReadOnlyList<ISwatchColor>, IList
{
    public static readonly XName MyXName = nameof(Swatch);

    /// <summary>
    /// Fixed positions read by Background, Foreground and Accent. The padding to at least 16
    /// colours guarantees these indices exist.
    /// </summary>
    public const int BackgroundIndex = 0;
    public const int ForegroundIndex = 1;
    public const int AccentIndex = 2;

    /// <summary>Primarily for editor features, constrains a swatch (library)
    /// to contain a minimum of 16 colors.</summary>
    private const int MinimumColorCount = 16;

    private readonly SolutionDocument solution_;
    private readonly StyleLibrary library_;
    private readonly XElement element_;

    /// <summary>
    /// Order equals the order of the Color child elements, and each SwatchColor's Index equals its
    /// position here.
    /// </summary>
    private readonly List<SwatchColor> colors_ = new();

    public Swatch(StyleLibrary library, NodeModel libraryModel, XElement? element = null)
    {
        solution_ = library.Solution;
        library_ = library;

        if (element is null)
        {
            // A new element is attached straight to the library model, so the padding colours
            // below are persisted too.
            element_ = element = new XElement(MyXName);

            libraryModel.GetElement().Add(element);
        }
        else
        {
            element_ = element;

            IEnumerable<XElement> colorElements = element.Elements(SwatchColor.MyXName);

            // Index is the position among the Color children only. For example, the third Color
            // child gets index 2 even if other elements come before it.
            colors_.AddRange(colorElements
                                       .Select((e, i) => new SwatchColor(this, element, i, e)));
        }

        // 'Populate' contents with builtin theme colors.
        if (colors_.Count < MinimumColorCount)
        {
            // Feels proper to populate the element here,
            // however, I I realize that I should do this only because it
            // feels like a good idea for the hardcoded case when no library is defined.

            for (var i = colors_.Count; i < MinimumColorCount; i++)
            {
                // Each padding colour appends its own Color element carrying the built-in name and
                // colour for that index.
                colors_.Add(new SwatchColor(this, element, i));
            }
        }
    }

    /// <summary>
    /// Removes the swatch element from its parent. The SwatchColor objects stay in memory.
    /// </summary>
    public void Unload()
    {
        element_.Remove();
    }

    public SwatchColor Background => colors_[BackgroundIndex];

    public SwatchColor Foreground => colors_[ForegroundIndex];

    public SwatchColor Accent => colors_[AccentIndex];

    public int Count => colors_.Count;

    public ISwatchColor this[int index] => colors_[index];

    public IEnumerator<ISwatchColor> GetEnumerator()
    {
        return colors_.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Fans a single colour change out to every dependent that draws with swatch colours.
    /// </summary>
    internal void OnSwatchColorUpdated(int index, Color argb)
    {
        library_.FallbackVisualState.OnSwatchColorChanged(index, argb);

        library_.ButtonStyleContainer.OnSwatchColorChanged(index, argb);

        // Inform all nested buttons their colors may need to update.
        foreach (CoreButtonDocument button in solution_.GetAllCoreButtons())
        {
            button.OnSwatchColorChanged(index, argb);
        }
    }

    /// <summary>
    /// Both flags report the list as neither growable nor editable, which matches the throwing
    /// members below.
    /// </summary>
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    bool ICollection.IsSynchronized => ((ICollection)colors_).IsSynchronized;
    object ICollection.SyncRoot => ((ICollection)colors_).SyncRoot;

    object? IList.this[int index]
    {
        get => colors_[index];
        set => throw new InvalidOperationException();
    }

    int IList.Add(object? value)
    {
        throw new InvalidOperationException();
    }

    void IList.Insert(int index, object? value)
    {
        throw new InvalidOperationException();
    }

    void IList.Remove(object? value)
    {
        throw new InvalidOperationException();
    }

    void IList.RemoveAt(int index)
    {
        throw new InvalidOperationException();
    }

    void IList.Clear()
    {
        throw new InvalidOperationException();
    }

    bool IList.Contains(object? value)
    {
        // Only SwatchColor values can be found. Any other value gives false here and -1 from
        // IndexOf.
        return value is SwatchColor color && colors_.Contains(color);
    }

    int IList.IndexOf(object? value)
    {
        return value is SwatchColor color ? colors_.IndexOf(color) : -1;
    }

    void ICollection.CopyTo(Array array, int index)
    {
        ((ICollection)colors_).CopyTo(array, index);
    }
}

internal class SwatchColor : ObservableObject, ISwatchColor
{
    /// <summary>
    /// Matches the 16 entries of both built-in tables below.
    /// </summary>
    public const int BuiltinThemeColorCount = 16;

    public static readonly XName MyXName = "Color";
    public static readonly XName NameXName = nameof(Name);
    public static readonly XName ArgbXName = nameof(ARGB);

    private readonly Swatch swatch_;

    public SwatchColor(Swatch swatch, XElement swatchElement, int index, XElement? element = null)
    {
        swatch_ = swatch;
        Index = index;

        // The modulo keeps indexes past the 16 built-in colours in range: index 17 defaults to
        // White, the colour at 1. The built-in name lookup for a stored colour wraps the same way.
        argb_ = BuiltinThemeColors[index % BuiltinThemeColors.Length];

        // A colour without an element creates one, appends it to the swatch element, and stores
        // the built-in name and default colour for its index.
        if (element is null)
        {
            element = new XElement(MyXName);

            swatchElement.Add(element);

            nameAttribute_ = new XAttribute(NameXName, BuiltinThemeNames[index]);
            element.Add(nameAttribute_);

            argbAttribute_ = new XAttribute(ArgbXName, ModelBase.ToValue(argb_));
            element.Add(argbAttribute_);
        }
        else
        {
            var nameAttribute = element.Attribute(NameXName);
            if (nameAttribute is null)
            {
                // A missing name is filled in from the built-in names, wrapping the index the same
                // way as the colour.
                nameAttribute_ = new XAttribute(NameXName, BuiltinThemeNames[index % BuiltinThemeNames.Length]);
                element.Add(nameAttribute_);
            }
            else
            {
                nameAttribute_ = nameAttribute;
            }

            var argbAttribute = element.Attribute(ArgbXName);
            if (argbAttribute is null)
            {
                argbAttribute_ = new XAttribute(ArgbXName, ModelBase.ToValue(argb_));
                element.Add(argbAttribute_);
            }
            else
            {
                argbAttribute_ = argbAttribute;
                try
                {
                    // An ARGB value that cannot be parsed keeps the built-in default in memory
                    // while the attribute text stays as written.
                    argb_ = (Color)ColorConverter.ConvertFromString(argbAttribute_.Value);
                }
                catch (FormatException) { }
            }
        }
    }

    public int Index { get; }
    public int OneBasedIndex => Index + 1;

    private readonly XAttribute nameAttribute_;
    public string Name
    {
        get => nameAttribute_.Value;
        set
        {
            if (value == Name) return;

            nameAttribute_.Value = value;
            RaisePropertyChanged(nameof(Name));
        }
    }

    private readonly XAttribute argbAttribute_;
    private Color argb_;
    public Color ARGB
    {
        get => argb_;
        set
        {
            // UpdateProperty returns false for an unchanged value, so no attribute write or
            // notification happens in that case.
            if (!UpdateProperty(ref argb_, value)) return;

            argbAttribute_.Value = ModelBase.ToValue(value);

            // Inform observers something changed.
            swatch_.OnSwatchColorUpdated(Index, value);
        }
    }

    /// <summary>
    /// Parallel to BuiltinThemeColors: the name and colour at the same index form one default
    /// entry.
    /// </summary>
    private static readonly string[] BuiltinThemeNames =
    {
        "One",
        "Two",
        "Three",
        "Four",
        "Five",
        "Six",
        "Seven",
        "Eight",
        "Nine",
        "Ten",
        "Eleven",
        "Twelve",
        "Thirteen",
        "Fourteen",
        "Fifteen",
        "Sixteen"
    };

    private static readonly Color[] BuiltinThemeColors =
    {
        Colors.Black,
        Colors.White,
        Colors.Gray,
        Colors.LightGray,
        Colors.DodgerBlue,
        Colors.DeepSkyBlue,
        Colors.PowderBlue,
        Colors.White,
        Colors.Lime,
        Colors.Red,
        Colors.DarkOrange,
        Colors.Yellow,
        Colors.DarkRed,
        Colors.DarkGreen,
        Colors.DarkBlue,
        Colors.DarkMagenta,
    };
}
