/*
 * Base for buttons shown through one chosen visual state held by a VisualStatePointer; all of them
 * have the background enabled.
 */
using BelroTra.Models;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons
{
    internal abstract class SingleStateButton : CoreButtonDocument
    {
        private readonly VisualStatePointer visualStatePointer_;

        protected SingleStateButton(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, ButtonType type,
            string defaultName, string defaultStyleName = "Default")
            : base(parent, parentModel, model, pagePosition, type, defaultName, defaultStyleName)
        {
            visualStatePointer_ = new VisualStatePointer(this, model);
            AddChild(visualStatePointer_);
        }

        public override VisualStatePointerBase VisualStatePointer => visualStatePointer_;

        /// <summary>
        /// When a style arrives and no visual state is set, the style's first visual state is used;
        /// a null style or an existing visual state leaves things unchanged.
        /// </summary>
        protected override void OnStyleChanged(ButtonStyle style)
        {
            if(style == null)
                return;

            var visualState = GetVisualState();
            if(visualState != null)
                return;

            SetVisualState(style.VisualStates[0]);
        }

        public sealed override bool BackgroundEnabled => true;
    }
}
