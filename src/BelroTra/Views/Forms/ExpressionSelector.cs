/*
 * Builds a state test for a StateBooleanExpression through a three-step drill-down: control nodes,
 * then the chosen node's properties whose prototype is a state, then that property's state
 * strings. Each Select call advances one step, and SetSelectionSource swaps the bound list.
 * Picking a state marks the selection valid. PropertyPath shows the node name or the property's
 * global reference, and clearing it resets every choice, including the inverted flag.
 * UpdateExpression writes the property, state and inversion into the expression once a property
 * and a state are both chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels;
using BelroTra.ViewModels.ControlNodes;
using Scripting.DeviceDrivers;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms
{
    sealed class ExpressionSelector : ObservableObject
    {
        private readonly StateBooleanExpression expression_;

        private IProperty property_;
        private string state_;

        private bool invertExpression_;
        private bool validSelection_;
        private string propertyPath_;

        public ExpressionSelector(StateBooleanExpression expression, string caption)
        {
            this.expression_ = expression;

            this.property_ = null;
            this.state_ = null;

            this.Caption = caption;
            this.SelectionSource = expression.Solution.GetControlNodes().ToList();
        }

        public string Caption
        {
            get;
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

        public IReadOnlyList<object> SelectionSource
        {
            get;
            private set;
        }

        /// <summary>
        /// Picks the list from the current state. With a property chosen it shows that property's
        /// states, but only while no state is picked; otherwise the list stays as it is. With only
        /// a node given it shows the node's state properties, and with neither it shows the
        /// solution's nodes. Passing a node after a property is chosen throws.
        /// </summary>
        private void SetSelectionSource(IControlNode controlNode = null)
        {
            if (this.property_ != null)
            {
                if (controlNode != null)
                    throw new System.InvalidOperationException();

                if (this.state_ == null)
                {
                    // The cast relies on the filter below, which offers only properties whose
                    // prototype type is State.
                    this.SelectionSource = ((StatePrototype)this.property_.Prototype).States;
                    this.RaisePropertyChanged(nameof(this.SelectionSource));
                }

                return;
            }
            else if (controlNode != null)
            {
                this.SelectionSource = controlNode.GetProperties().Where(p => p.GetPrototypeType() == PrototypeType.State).ToList();
                this.RaisePropertyChanged(nameof(this.SelectionSource));
                return;
            }

            this.SelectionSource = this.expression_.Solution.GetControlNodes().ToList();
            this.RaisePropertyChanged(nameof(this.SelectionSource));
        }

        public string PropertyPath
        {
            get
            {
                return this.propertyPath_ ?? string.Empty;
            }
            // Only clearing is accepted and a non-empty value throws. Clearing also resets State,
            // InvertExpression and ValidSelection and returns to the node list.
            set
            {
                if (!string.IsNullOrEmpty(value))
                    throw new System.InvalidOperationException();

                this.propertyPath_ = null;
                this.RaisePropertyChanged(nameof(this.PropertyPath));

                this.property_ = null;
                this.State = null;
                this.InvertExpression = false;
                this.ValidSelection = false;

                this.SetSelectionSource();
            }
        }

        public string State
        {
            get
            {
                return this.state_;
            }
            private set
            {
                this.UpdateProperty(ref this.state_, value);
            }
        }

        public bool InvertExpression
        {
            get
            {
                return this.invertExpression_;
            }
            set
            {
                this.UpdateProperty(ref this.invertExpression_, value);
            }
        }

        /// <summary>
        /// Trace: a node pick sets the path to its name and lists its state properties. A property
        /// pick stores the property, sets the path to its global reference and lists its states. A
        /// string pick then sets State and ValidSelection. A string before any property, or an
        /// object of any other type, throws InvalidOperationException.
        /// </summary>
        public void Select(object @object)
        {
            if (@object is IControlNode controlNode)
            {
                this.propertyPath_ = controlNode.Name;
                this.RaisePropertyChanged(nameof(this.PropertyPath));

                this.SetSelectionSource(controlNode);
            }
            else if (@object is IProperty property)
            {
                this.property_ = property;
                this.propertyPath_ = SolutionSupport.GetGlobalRef(property);
                this.RaisePropertyChanged(nameof(this.PropertyPath));

                this.SetSelectionSource();
            }
            else
            {
                if (this.property_ != null)
                {
                    if (@object is string state)
                    {
                        this.State = state;
                        this.ValidSelection = true;
                        return;
                    }
                }

                throw new System.InvalidOperationException();
            }
        }

        /// <summary>
        /// Throws unless a property and a state have both been picked. InvertExpression is passed
        /// through as the form left it.
        /// </summary>
        public void UpdateExpression()
        {
            if (this.property_ == null || this.state_ == null)
                throw new System.InvalidOperationException();

            this.expression_.Set(this.property_, this.state_, this.invertExpression_);
        }
    }
}
