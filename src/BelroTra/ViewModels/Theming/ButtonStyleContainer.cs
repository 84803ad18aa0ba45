/*
 * Holds a style library's button styles as children, loaded from the child elements of its XML
 * element, and relays swatch color and font changes to each style in turn. When loading yields no
 * styles, it creates one called Default, so a new container starts with at least one style.
 * Whichever style is inserted at index 0 is marked not deletable.
 */
using Scripting.DeviceDrivers;

using System.Windows.Media;
using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Theming {
    internal class ButtonStyleContainer : ContainerNode<ButtonStyle> {
        public static readonly XName MyXName = "ButtonStyles";

        private const string MyTitle = "Button Styles";

        public ButtonStyleContainer(StyleLibrary parent, NodeModel parentModel, XElement element) : base(new NodeModel(MyXName, element), parent, MyTitle) {
            Model.InitAndConnect(this, parentModel);
            LoadChildren(Create);
            if (ChildCount != 0) {
                return;
            }

            _ = CreateChild("Default", DefaultVisualStateMode.Blank);
        }

        public IReadOnlyList<ButtonStyle> ButtonStyles => Children;

        /// <summary>
        /// Factory passed to LoadChildren; an element with any other name gives null instead of a
        /// style.
        /// </summary>
        private ButtonStyle Create(int index, XElement element) {
            if (element.Name != ButtonStyle.MyXName) {
                return null!;
            }

            return new ButtonStyle(this, Model, element);
        }

        /// <summary>
        /// Picks a name unique among the current children, starting from Unnamed, and returns an
        /// already-completed task. Unlike CreateChild, it does not add the style itself.
        /// </summary>
        protected override Task<ButtonStyle> CreateAsync() {
            string name = SolutionSupport.GetUniqueName("Unnamed", Children);
            return Task.FromResult(new ButtonStyle(this, Model, name, DefaultVisualStateMode.Normal));
        }

        public ButtonStyle CreateChild(string name, DefaultVisualStateMode defaultVisualStateMode = DefaultVisualStateMode.Normal) {
            ButtonStyle buttonStyle = new ButtonStyle(this, Model, name, defaultVisualStateMode);
            AddChild(buttonStyle);
            return buttonStyle;
        }

        /// <summary>
        /// Only the inserted child's flag is set: a style inserted at 0 becomes non-deletable,
        /// while one inserted at 2 becomes deletable.
        /// </summary>
        protected override void OnChildInserted(int index, ButtonStyle child, int count) {
            base.OnChildInserted(index, child, count);
            child.SetUserCanDelete(index != 0);
        }

        internal void OnSwatchColorChanged(int index, Color argb) {
            foreach (ButtonStyle child in Children) {
                child.OnSwatchColorChanged(index, argb);
            }
        }

        internal void OnDefaultFontChanged(FontFamily font) {
            foreach (ButtonStyle child in Children) {
                child.OnDefaultFontChanged(font);
            }
        }

        internal void UseDefaultFont(FontFamily font) {
            foreach (ButtonStyle child in Children) {
                child.UseDefaultFont(font);
            }
        }
    }
}
