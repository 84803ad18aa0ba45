/*
 * Drives a two-step pick of an action. The bound list first shows the solution's control nodes.
 * Choosing a node swaps the list for that node's actions, and choosing an action records it and
 * marks the selection valid. Path mirrors the current choice as either the node name or the
 * action's global reference, and clearing Path returns to the node list. A form calls Select for
 * each pick and, once the user confirms, UpdatePointer copies the action into the pointer if one
 * was given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms
{
    sealed class ActionSelector : ObservableObject
    {
        private readonly SolutionDocument solution_;
        /// <summary>
        /// Null when the selector was built from a bare solution; UpdatePointer then writes
        /// nothing.
        /// </summary>
        private readonly ActionPointer pointer_;

        private IAction action_;
        private bool validSelection_;
        private string path_;

        public ActionSelector(SolutionDocument solution, string caption) : this(solution, null, caption)
        {
        }

        public ActionSelector(ActionPointer pointer, string caption) : this(pointer.Solution, pointer, caption)
        {
        }

        private ActionSelector(SolutionDocument solution, ActionPointer pointer, string caption)
        {
            this.solution_ = solution;
            this.pointer_ = pointer;
            this.action_ = null;

            this.Caption = caption;
            // Starts at the top level, the same list SetSelectionSource builds when given no node.
            this.SelectionSource = solution.GetControlNodes().ToList();
        }

        public string Caption
        {
            get;
        }

        public IAction Action
        {
            get
            {
                return this.action_;
            }
            private set
            {
                this.UpdateProperty(ref this.action_, value);
            }
        }

        public bool ValidSelection
        {
            get
            {
                return this.validSelection_;
            }
            private set
            {
                this.UpdateProperty(ref this.validSelection_, value);
            }
        }

        /// <summary>
        /// Must follow a Select of an action, otherwise it throws InvalidOperationException.
        /// </summary>
        public void UpdatePointer()
        {
            if (this.action_ == null)
                throw new System.InvalidOperationException();

            if (this.pointer_ != null)
                this.pointer_.Action = this.action_;
        }

        public string Path
        {
            get
            {
                return this.path_ ?? string.Empty;
            }
            // Only clearing is accepted and any non-empty value throws. Null or empty drops the
            // action, invalidates the selection and restores the node list.
            set
            {
                if (!string.IsNullOrEmpty(value))
                    throw new System.InvalidOperationException();

                this.path_ = null;
                this.RaisePropertyChanged(nameof(this.Path));

                this.Action = null;
                this.ValidSelection = false;

                this.SetSelectionSource();
            }
        }

        public IReadOnlyList<object> SelectionSource
        {
            get;
            private set;
        }

        private void SetSelectionSource(IControlNode controlNode = null)
        {
            if (controlNode == null)
            {
                this.SelectionSource = this.solution_.GetControlNodes().ToList();
            }
            else
            {
                this.SelectionSource = controlNode.GetActions().ToList();
            }

            this.RaisePropertyChanged(nameof(this.SelectionSource));
        }

        /// <summary>
        /// Anything that is not an IAction is cast to IControlNode, so other types throw
        /// InvalidCastException. A node pick leaves ValidSelection false until an action is chosen
        /// from the node's action list.
        /// </summary>
        public void Select(object @object)
        {
            if (@object is IAction action)
            {
                this.Action = action;
                this.ValidSelection = true;
                this.path_ = SolutionSupport.GetGlobalRef(action);
                this.RaisePropertyChanged(nameof(this.Path));
            }
            else
            {
                var controlNode = (IControlNode)@object;
                this.ValidSelection = false;
                this.SetSelectionSource(controlNode);

                this.path_ = controlNode.Name;
                this.RaisePropertyChanged(nameof(this.Path));
            }
        }
    }
}
