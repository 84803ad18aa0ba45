/*
 * Base for buttons whose look follows a state-typed property. A PropertyPointer picks the
 * property, and each time it changes the derived class rebuilds its state list through
 * ResetStates, the style is re-chosen or corrected, and the visual state is refreshed. Property
 * value changes and state activations keep one active state in the list in step with the property
 * value, and activating a state writes its value back to the property. SetVisualState is where
 * these paths end: it finds the active state and maps its value to a visual state of the current
 * style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scripting.DeviceDrivers;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;

namespace BelroTra.ViewModels.Buttons
{
    internal abstract class MultipleStateButton : CoreButtonDocument
    {
        private readonly VisualStatePointerNonSerialization visualStatePointer_;

        /// <summary>
        /// Called with no names when the prototype has no states or the property is cleared outside
        /// unloading; the other overload gets the prototype's state names in their order.
        /// </summary>
        protected abstract void ResetStates();

        protected abstract void ResetStates(IReadOnlyList<string> stateNames);

        protected abstract IReadOnlyList<IButtonState> GetStates();

        protected MultipleStateButton(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, ButtonType type, string defaultName)
            : base(parent, parentModel, model, pagePosition, type, defaultName, ButtonStyleFactory.GetDefaultStyleName(parent.Solution))
        {
            // The pointer calls PropertyUpdated whenever the chosen property changes; like the
            // visual state pointer, it is added as a child of this button.
            PropertyPointer = new PropertyPointer(this, model, PrototypeType.State, PropertyUpdated);
            AddChild(PropertyPointer);

            visualStatePointer_ = new VisualStatePointerNonSerialization(this, model);
            AddChild(visualStatePointer_);
        }

        public PropertyPointer PropertyPointer { get; }

        public IProperty GetProperty()
        {
            return PropertyPointer.Property;
        }

        public StatePrototype GetPropertyPrototype()
        {
            var property = GetProperty();
            return (StatePrototype)property?.Prototype;
        }

        private string GetPropertyValue()
        {
            return GetProperty()?.Value.AsState;
        }

        protected override void OnLoaded(SolutionDocument solution)
        {
            base.OnLoaded(solution);
            // PropertyUpdated returns early while LoadState is Loading, so the callback is run
            // again here once loading is done, to apply the property's states and style.
            PropertyPointer.InvokeUpdatedCallback();
        }

        protected override void OnUnloaded(SolutionDocument solution)
        {
            base.OnUnloaded(solution);
        }

        private void PropertyUpdated(bool propertySelected, IProperty property)
        {
            // A property still reported while unloading is an error; a null property during
            // unloading is allowed and leaves the states as they are.
            if(LoadState == LoadState.Unloading && property != null)
                throw new InvalidOperationException();

            if(LoadState == LoadState.Loading)
                return;

            if(property != null)
            {
                var propertyName = property.Name;
                var stateProto = (StatePrototype)property.Prototype;
                var states = stateProto.States;

                if(states.Count == 0)
                {
                    ResetStates();
                }
                else
                {
                    ResetStates(states);
                }

                // If auto-update finds a different style, SetStyle takes over and the early return
                // skips the direct OnStyleChanged call; otherwise the current style is corrected
                // for the property and the visual state refreshed.
                var oldStyle = GetStyle();

                if(StylePointer.AutoUpdate)
                {
                    var newStyle = ButtonStyleFactory.GetOrCreateStyle(Solution, propertyName, stateProto);

                    if(newStyle != null && newStyle != oldStyle)
                    {
                        SetStyle(newStyle, true);
                        return;
                    }
                }

                OnStyleChanged(oldStyle);
            }
            else if(LoadState != LoadState.Unloading)
            {
                ResetStates();
            }
        }

        protected override void OnNodeValueChanged(INode node, IProperty property, PropertyValue value)
        {
            base.OnNodeValueChanged(node, property, value);

            // Only changes to the bound property move the active state.
            if(property != GetProperty())
                return;

            SetActiveStateFromValue(value.AsState);
        }

        /// <summary>
        /// Returns the first state whose IsValid is set, with its index, or null and -1 when none
        /// is valid or the list is empty.
        /// </summary>
        protected IButtonState GetFirstValidState(out int index)
        {
            var states = GetStates();
            for(var i = 0; i < states.Count; i++)
            {
                var state = states[i];

                if(state.IsValid)
                {
                    index = i;
                    return state;
                }
            }

            index = -1;
            return null;
        }

        /// <summary>
        /// A state already marked active wins. Otherwise the first state whose value equals the
        /// property value is marked active and returned. Example: with states A, B and C, none
        /// active, and property value B, index is 1 and B becomes active. If neither test matches,
        /// the result is null with index -1.
        /// </summary>
        protected IButtonState GetActiveState(out int index)
        {
            var states = GetStates();
            var value = GetPropertyValue();

            index = -1;
            for(var i = 0; i < states.Count; i++)
            {
                var state = states[i];
                if(state.IsActive)
                {
                    index = i;

                    return state;
                }

                if(index == -1 && state.GetValue() == value)
                {
                    index = i;
                }
            }

            if(index != -1)
            {
                var state = states[index];
                state.IsActive = true;

                return state;
            }

            return null;
        }

        private void SetActiveStateFromValue(string value)
        {
            var states = GetStates();
            var state = states.FirstOrDefault(state => state.IsActive = state.GetValue() == value);

            if(state != null)
            {
                state.IsActive = true;
            }
        }

        /// <summary>
        /// Clears IsActive on every other state, then writes the state's value to the property only
        /// when it differs from the current value, so an activation that came from the property
        /// does not write the same value back.
        /// </summary>
        internal virtual void OnStateIsActiveSetCallback(IButtonState state)
        {
            foreach(var otherState in GetStates())
            {
                if(otherState != state)
                {
                    otherState.IsActive = false;
                }
            }

            var property = GetProperty();
            if(property != null)
            {
                var value = state.GetValue();

                if(value != GetPropertyValue())
                {
                    property.SetValue(value);
                }
            }

            SetVisualState();
        }

        public override VisualStatePointerBase VisualStatePointer => visualStatePointer_;

        /// <summary>
        /// Fits the style to the property's name and prototype before refreshing the visual state;
        /// the correction is skipped when there is no property or no style.
        /// </summary>
        protected override void OnStyleChanged(ButtonStyle style)
        {
            var property = GetProperty();

            if(property != null && style != null)
            {
                var propertyName = property.Name;
                var stateProto = GetPropertyPrototype();
                ButtonStyleFactory.CorrectForProperty(style, propertyName, stateProto);
            }

            SetVisualState();
        }

        private void SetVisualState()
        {
            // Stays null, and is passed on as null, when there is no style or no active state.
            VisualState visualState = null;
            var style = GetStyle();
            if(style != null)
            {
                var state = GetActiveState(out var index);
                if(state != null)
                {
                    var value = state.GetValue();
                    visualState = ButtonStyleFactory.GetVisualState(style, value);
                }
            }

            SetVisualState(visualState);
        }

        /// <summary>
        /// Multiple-state buttons never enable a background, and subclasses cannot change that.
        /// </summary>
        public sealed override bool BackgroundEnabled => false;
    }
}
