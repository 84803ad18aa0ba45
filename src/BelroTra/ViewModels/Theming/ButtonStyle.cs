/*
 * Models one named button style as a tree node backed by its own NodeModel, owning a single
 * VisualStateContainer child that holds the style's visual states. Swatch color and default font
 * calls are passed straight to that container. The container reports pending deferred edits
 * through RelayHasDeferredUpdatesChanged, which this node mirrors into HasDeferredUpdates. Apply
 * and cancel requests travel back down to the container.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

using System.Xml.Linq;

using BelroTra.Models;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Theming {
    [DisplayName("Button Style")]
    internal sealed class ButtonStyle : ComponentBase, IDocumentNode {
        public static readonly XName MyXName = "ButtonStyle";

        private bool userCanDelete_;
        private bool hasDeferredUpdates_;

        public ButtonStyle(ButtonStyleContainer parent, NodeModel parentModel, string name, DefaultVisualStateMode defaultVisualStateMode = DefaultVisualStateMode.Normal) : this(parent, parentModel, name, null, defaultVisualStateMode) {}

        public ButtonStyle(ButtonStyleContainer parent, NodeModel parentModel, XElement element) : this(parent, parentModel, "Unnamed", element, DefaultVisualStateMode.None) {}

        /// <summary>
        /// Order matters here. The model is connected to the parent model first, because the
        /// visual-state container is built with this Model as its parent model. The cast of the
        /// grandparent to StyleLibrary throws if the container sits under any other node type.
        /// </summary>
        private ButtonStyle(ButtonStyleContainer parent, NodeModel parentModel, string name, XElement? element, DefaultVisualStateMode defaultVisualStateMode) : base(new NodeModel(MyXName, element), parent, name) {
            Model.InitAndConnect(this, parentModel);
            StyleLibrary = (StyleLibrary)parent.Parent;
            VisualStateContainer = new VisualStateContainer(this, Model, defaultVisualStateMode);
            AddChild(VisualStateContainer);

            // Subscribed only after the container has been added as a child, so the flag follows
            // the container from here on.
            VisualStateContainer.RelayHasDeferredUpdatesChanged += VisualStateContainer_RelayHasDeferredUpdatesChanged;
        }

        public StyleLibrary StyleLibrary { get; }

        public VisualStateContainer VisualStateContainer { get; }

        public IReadOnlyList<VisualState> VisualStates => VisualStateContainer.VisualStates;

        public override bool UserCanDelete => userCanDelete_;

        internal void OnSwatchColorChanged(int index, Color argb) => VisualStateContainer.OnSwatchColorChanged(index, argb);

        internal void OnDefaultFontChanged(FontFamily font) => VisualStateContainer.OnDefaultFontChanged(font);

        internal void UseDefaultFont(FontFamily font) => VisualStateContainer.UseDefaultFont(font);

        /// <summary>
        /// ButtonStyleContainer calls this on insertion, making a style deletable unless it was
        /// inserted at index 0.
        /// </summary>
        public void SetUserCanDelete(bool value) => UpdateProperty(ref userCanDelete_, value, nameof(UserCanDelete));

        /// <summary>
        /// The setter acts only on a real change; a repeated true or false returns early.
        /// PropertyChanged is therefore raised once per transition, and each AddError is paired
        /// with one RemoveError of the same level and code.
        /// </summary>
        public bool HasDeferredUpdates {
            get => hasDeferredUpdates_;
            private set {
                if (value) {
                    if (hasDeferredUpdates_) {
                        return;
                    }

                    hasDeferredUpdates_ = true;
                    RaisePropertyChanged(nameof(HasDeferredUpdates));
                    AddError(StatusLevel.Message, 1);
                }
                else {
                    if (!hasDeferredUpdates_) {
                        return;
                    }

                    hasDeferredUpdates_ = false;
                    RaisePropertyChanged(nameof(HasDeferredUpdates));
                    RemoveError(StatusLevel.Message, 1);
                }
            }
        }

        public void ApplyDeferredUpdates() {
            if (!HasDeferredUpdates) {
                return;
            }

            // The handler is detached while the container applies, so changes it relays during the
            // call do not toggle the flag part-way through. The flag is instead cleared once at
            // the end. CancelDeferredUpdates follows the same pattern.
            VisualStateContainer.RelayHasDeferredUpdatesChanged -= VisualStateContainer_RelayHasDeferredUpdatesChanged;
            VisualStateContainer.ApplyDeferredUpdates();
            VisualStateContainer.RelayHasDeferredUpdatesChanged += VisualStateContainer_RelayHasDeferredUpdatesChanged;
            HasDeferredUpdates = false;
        }

        public void CancelDeferredUpdates() {
            if (!HasDeferredUpdates) {
                return;
            }

            VisualStateContainer.RelayHasDeferredUpdatesChanged -= VisualStateContainer_RelayHasDeferredUpdatesChanged;
            VisualStateContainer.CancelDeferredUpdates();
            VisualStateContainer.RelayHasDeferredUpdatesChanged += VisualStateContainer_RelayHasDeferredUpdatesChanged;
            HasDeferredUpdates = false;
        }

        private void VisualStateContainer_RelayHasDeferredUpdatesChanged(VisualStateContainer visualStateContainer, bool hasDeferredUpdates) => HasDeferredUpdates = hasDeferredUpdates;
    }
}
