/*
 * Button that points at a page through a PagePointer stored under the Page attribute and brings
 * that page to the front when clicked. Its look follows the target page. When the page changes and
 * auto-update is on, the shared Switch-Page style is used unless the current style already has a
 * visual state named after the page. A visual state named after the page is then got or created in
 * the style.
 */
using System.ComponentModel;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.Controllers;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons
{
    [DisplayName("Switch-Page Button")]
    internal class SwitchPageButton : SingleStateButton
    {
        private static readonly XName MyXName = "SwitchPageButton";
        private static readonly XName NextPageXName = "Page";

        public const string DefaultStyleName = "Switch-Page";

        public static XName GetXName() => MyXName;
        public static string GetDefaultStyleName() => DefaultStyleName;

        public SwitchPageButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, string name)
            : base(parent, parentModel, new NodeModel(MyXName), pagePosition, ButtonType.SwitchPage, name)
        {
            // The pointer calls OnPageChanged when the target page changes.
            NextPagePointer = new PagePointer(this, Model, NextPageXName, OnPageChanged);
            AddChild(NextPagePointer);
        }

        public SwitchPageButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, XElement element)
            : base(parent, parentModel, new NodeModel(MyXName, element), pagePosition, ButtonType.SwitchPage, "Unnamed Button")
        {
            NextPagePointer = new PagePointer(this, Model, NextPageXName, OnPageChanged);
            AddChild(NextPagePointer);
        }

        public PagePointer NextPagePointer { get; }

        public PageDocument GetNextPage()
        {
            return NextPagePointer.Page;
        }

        private void OnPageChanged(PageDocument page)
        {
            AutoUpdateStyleAndVisualState();
        }

        /// <summary>
        /// Does nothing without a target page.
        /// </summary>
        public override void OnClick()
        {
            var page = GetNextPage();
            if(page == null)
                return;

            Solution.BringToFront(page, true);
        }

        /// <summary>
        /// Refreshes the visual state first, so the base's fallback to the first visual state
        /// applies only when none is set.
        /// </summary>
        protected override void OnStyleChanged(ButtonStyle style)
        {
            AutoUpdateVisualState();
            base.OnStyleChanged(style);
        }

        private void AutoUpdateStyleAndVisualState()
        {
            var page = GetNextPage();

            if(page == null)
                return;

            if(StylePointer.AutoUpdate)
            {
                var name = page.Name;

                var style = GetStyle();

                // A custom style is kept if it already has a visual state for the page name.
                // Otherwise, or when there is no style, the Switch-Page style replaces it and the
                // method returns after SetStyle.
                if(style == null || (style.Name != DefaultStyleName &&
                    !ButtonStyleFactory.TryGetVisualState(style, name, out _)))
                {
                    style = ButtonStyleFactory.GetOrCreateStyle(Solution, DefaultStyleName);
                    SetStyle(style, true);

                    return;
                }
            }

            AutoUpdateVisualState();
        }

        private void AutoUpdateVisualState()
        {
            var page = GetNextPage();

            if(page == null)
                return;

            var style = GetStyle();

            if(style == null)
                return;

            if(!this.VisualStatePointer.AutoUpdate)
                return;

            // The visual state is keyed by the page name, so renaming a page leads to a different
            // visual state.
            var visualState = ButtonStyleFactory.GetOrCreateVisualState(style, page.Name);

            SetVisualState(visualState, true);
        }
    }
}
