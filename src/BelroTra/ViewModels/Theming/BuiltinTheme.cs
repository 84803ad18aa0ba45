/*
 * Supplies a fixed theme as an XML tree built in code. The tree holds a swatch of sixteen named
 * colors given as ARGB hex strings, and a button-style container with four styles: Default,
 * Action, Switch-Page and Power. GetElement builds the tree on the first call and keeps it in a
 * static field, so every instance of the class returns the same XElement object after that. Key,
 * Name and VariantGuid are constants, so this theme can be told apart without reading its XML.
 */
using System.Xml.Linq;

namespace BelroTra.ViewModels.Theming {
    internal sealed class BuiltinTheme : ThemeDocument {
        /// <summary>
        /// Parsed once for the type, so VariantGuid reports the same value for every instance.
        /// </summary>
        static readonly Guid variantGuid_ = Guid.Parse("0c0c6e2e-fe72-4ab3-af57-9eca0811dbbe");

        /// <summary>
        /// Shared cache for the built tree, null until the first GetElement call. The one instance
        /// is handed out on every call, so any edit a caller makes to it is seen by all later
        /// callers.
        /// </summary>
        private static XElement element_;

        public BuiltinTheme() {}

        /// <summary>
        /// Key and Name are get-only auto-properties with initializers, so they cannot change after
        /// construction and are equal for every instance.
        /// </summary>
        public override string Key { get; } = "Basic";

        public override string Name { get; } = "Basic (built-in)";

        public override Guid VariantGuid => variantGuid_;

        /// <summary>
        /// The null-coalescing assignment runs BuildTheme only while the cache is empty, so the
        /// tree is built once and later calls just return the cached element.
        /// </summary>
        public override XElement GetElement() => element_ ?? (element_ = BuildTheme());

        /// <summary>
        /// Builds the root under MyXName with two children in this order. First comes a Swatch
        /// element whose SwatchColor children each carry a name and an ARGB string. Then comes a
        /// ButtonStyleContainer element whose ButtonStyle children each list VisualState elements.
        /// Default, Action and Switch-Page each get one state named Base, labelled Button, matching
        /// ButtonStyleFactory's DefaultStateName and DefaultLabel. Power gets four states, Warming,
        /// On, Cooling and Off. Each is labelled Power, takes its state name as sub-label, and has
        /// Bg and Fg values written as decimal strings, for example Bg 10 and Fg 7 for Warming.
        /// </summary>
        private static XElement BuildTheme() => new XElement(
            MyXName,
            new XElement(
                Swatch.MyXName,
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Background"), new XAttribute(SwatchColor.ArgbXName, "#FF000000")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Foreground"), new XAttribute(SwatchColor.ArgbXName, "#FFFFFFFF")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Accent"), new XAttribute(SwatchColor.ArgbXName, "#FF808080")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Four"), new XAttribute(SwatchColor.ArgbXName, "#FFD3D3D3")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Five"), new XAttribute(SwatchColor.ArgbXName, "FF1E90FF")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Six"), new XAttribute(SwatchColor.ArgbXName, "#FF00BFFF")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Seven"), new XAttribute(SwatchColor.ArgbXName, "#FFB0E0E6")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Eight"), new XAttribute(SwatchColor.ArgbXName, "#FFFFFFFF")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Nine"), new XAttribute(SwatchColor.ArgbXName, "FF00FF00")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Ten"), new XAttribute(SwatchColor.ArgbXName, "#FFFF0000")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Eleven"), new XAttribute(SwatchColor.ArgbXName, "#FFFF8C00")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Twelve"), new XAttribute(SwatchColor.ArgbXName, "#FFFFFF00")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Thirteen"), new XAttribute(SwatchColor.ArgbXName, "#FF8B0000")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Fourteen"), new XAttribute(SwatchColor.ArgbXName, "#FF006400")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Fifteen"), new XAttribute(SwatchColor.ArgbXName, "#FF00008B")),
                new XElement(SwatchColor.MyXName, new XAttribute(SwatchColor.NameXName, "Sixteen"), new XAttribute(SwatchColor.ArgbXName, "#FF8B008B"))
            ),
            new XElement(
                ButtonStyleContainer.MyXName,
                new XElement(
                    ButtonStyle.MyXName,
                    new XAttribute(ButtonStyle.NameXName, "Default"),
                    new XElement(VisualState.MyXName, new XAttribute(VisualState.StateXName, "Base"), new XAttribute(VisualState.LabelXName, "Button"))
                ),
                new XElement(
                    ButtonStyle.MyXName,
                    new XAttribute(ButtonStyle.NameXName, "Action"),
                    new XElement(VisualState.MyXName, new XAttribute(VisualState.StateXName, "Base"), new XAttribute(VisualState.LabelXName, "Button"))
                ),
                new XElement(
                    ButtonStyle.MyXName,
                    new XAttribute(ButtonStyle.NameXName, "Switch-Page"),
                    new XElement(VisualState.MyXName, new XAttribute(VisualState.StateXName, "Base"), new XAttribute(VisualState.LabelXName, "Button"))
                ),
                new XElement(
                    ButtonStyle.MyXName,
                    new XAttribute(ButtonStyle.NameXName, "Power"),
                    new XElement(
                        VisualState.MyXName,
                        new XAttribute(VisualState.StateXName, "Warming"),
                        new XAttribute(VisualState.LabelXName, "Power"),
                        new XAttribute(VisualState.SubLabelXName, "Warming"),
                        new XAttribute(VisualState.BgXName, "10"),
                        new XAttribute(VisualState.FgXName, "7")
                    ),
                    new XElement(
                        VisualState.MyXName,
                        new XAttribute(VisualState.StateXName, "On"),
                        new XAttribute(VisualState.LabelXName, "Power"),
                        new XAttribute(VisualState.SubLabelXName, "On"),
                        new XAttribute(VisualState.BgXName, "8"),
                        new XAttribute(VisualState.FgXName, "7")
                    ),
                    new XElement(
                        VisualState.MyXName,
                        new XAttribute(VisualState.StateXName, "Cooling"),
                        new XAttribute(VisualState.LabelXName, "Power"),
                        new XAttribute(VisualState.SubLabelXName, "Cooling"),
                        new XAttribute(VisualState.BgXName, "11"),
                        new XAttribute(VisualState.FgXName, "7")
                    ),
                    new XElement(
                        VisualState.MyXName,
                        new XAttribute(VisualState.StateXName, "Off"),
                        new XAttribute(VisualState.LabelXName, "Power"),
                        new XAttribute(VisualState.SubLabelXName, "Off"),
                        new XAttribute(VisualState.BgXName, "9"),
                        new XAttribute(VisualState.FgXName, "7")
                    )
                )
            )
        );
    }
}
