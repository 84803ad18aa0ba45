/*
 * Radio-style button bound to a state-typed property, standing for one state value that is stored
 * in the model's State attribute; clicking writes that value into the property. candidateStates_
 * mirrors the property prototype's state list in order and flags each entry valid or invalid. A
 * selected state that the prototype no longer offers is kept, flagged invalid, so its warning
 * shows. Property updates, value changes, selection and clicks end in UpdateVisualFeedbackFlags,
 * which sets IsActive and each candidate's IsCurrentValue, and in
 * BringPropertyEventHandlerToFront.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using BelroTra.Models;
using BelroTra.ViewModels.ControlNodes;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.Theming;
using BelroTra.ViewModels.TreeStructure;
using System;
using WpfFramework.Mvvm;
using WpfFramework.Mvvm.Collections;
using Scripting.DeviceDrivers;


namespace BelroTra.ViewModels.Buttons
{
    [DisplayName("Radio Button")]
    internal class RadioButton : SingleStateButton
    {
        /// <summary>
        /// Error text shown when the model has no State attribute value.
        /// </summary>
        private const string StateNull = "State not set";

        private static readonly XName MyXName = "RadioButton";
        /// <summary>
        /// IsElement accepts elements with either name as radio buttons.
        /// </summary>
        private static readonly XName AlternativeXName = "SelectionButton";
        private static readonly XName StateXName = "State";

        public static bool IsElement(XElement element) => element.Name == MyXName || element.Name == AlternativeXName;

        public RadioButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, string name)
            : this(parent, parentModel, new NodeModel(MyXName), pagePosition, name)
        {
        }

        public RadioButton(ButtonContainer parent, NodeModel parentModel, int pagePosition, XElement element)
            : this(parent, parentModel, new NodeModel(MyXName, element), pagePosition, "Unnamed Button")
        {
        }

        private readonly NotifyingList<RadioState> candidateStates_ = new NotifyingList<RadioState>();

        private RadioState state_;
        private string stateError_;

        private RadioButton(ButtonContainer parent, NodeModel parentModel, NodeModel model, int pagePosition, string name)
            : base(parent, parentModel, model, pagePosition, ButtonType.Radio, name, "Default")
        {
            PropertyPointer = new PropertyPointer(this, model, PrototypeType.State, PropertyUpdated);
            AddChild(PropertyPointer);

            // A stored state starts selected but not valid, so it carries a warning until a
            // property's prototype confirms it; an empty or missing value raises the state error
            // instead.
            var stateString = model.DefineAttributeSetDefault(StateXName);
            if(string.IsNullOrEmpty(stateString))
            {
                SetStateError(StateNull);
            }
            else
            {
                state_ = new RadioState(this, stateString, false, true);
                candidateStates_.Add(state_);
            }

            // Read-only wrapper over candidateStates_ for binding.
            CandidateStates = new ObservableList<RadioState>(candidateStates_);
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
            // PropertyUpdated skips its work while loading, so it is run again here once loading
            // has finished.
            PropertyPointer.InvokeUpdatedCallback();
        }

        protected override void OnUnloaded(SolutionDocument solution)
        {
            base.OnUnloaded(solution);
        }

        private void PropertyUpdated(bool propertySelected, IProperty property)
        {
            // Reporting a property while unloading is an error; a null property is allowed then
            // and leaves the candidates as they are.
            if(LoadState == LoadState.Unloading && property != null)
                throw new InvalidOperationException();

            if(LoadState == LoadState.Loading)
                return;

            if(property != null)
            {
                // Rebuilds the candidates from the prototype's state names, then refreshes the
                // flags, the style and visual state, and the event handler. With no property, the
                // candidates are reset unless unloading, and only the flags are refreshed.
                var states = ((StatePrototype)property.Prototype).States;

                if(states.Count == 0)
                {
                    ResetCandidateStates();
                }
                else
                {
                    ResetCandidateStates(states);
                }

                UpdateVisualFeedbackFlags();

                AutoUpdateStyleAndVisualState();
                BringPropertyEventHandlerToFront();
            }
            else
            {
                if(LoadState != LoadState.Unloading)
                {
                    ResetCandidateStates();
                }

                UpdateVisualFeedbackFlags();
            }
        }

        protected override void OnNodeValueChanged(INode node, IProperty property, PropertyValue value)
        {
            base.OnNodeValueChanged(node, property, value);

            if(property != GetProperty())
                return;

            UpdateVisualFeedbackFlags();
            BringPropertyEventHandlerToFront();
        }

        /// <summary>
        /// Accepts only null or a member of candidateStates_. The value goes into the model
        /// attribute, or the attribute is cleared for null. The old state is deselected, or dropped
        /// if it was invalid, and the state error is cleared even when the new state is null.
        /// </summary>
        public RadioState State
        {
            get => state_;
            set
            {
                var oldState = state_;

                if(value == oldState)
                    return;

                if(value != null && !candidateStates_.Contains(value))
                    throw new ArgumentException("not a candidate", nameof(value));

                if(value == null)
                    Model.ClearAttribute(StateXName);
                else
                    Model.SetAttribute(StateXName, value.GetValue());

                state_ = value;
                ClearStateIsSelected(oldState);

                value?.SetIsSelected(true);
                StateError = null;

                RaisePropertyChanged(nameof(State));
                UpdateVisualFeedbackFlags();
                AutoUpdateVisualState();
                BringPropertyEventHandlerToFront();
            }
        }

        private string GetStateValue()
        {
            return state_?.GetValue();
        }

        /// <summary>
        /// An invalid old state was kept only because it was selected, so it is removed rather than
        /// deselected; OnUnloadedFromButton then clears its warning count on the button.
        /// </summary>
        private void ClearStateIsSelected(RadioState state)
        {
            if(state == null)
                return;

            if(state.IsValid)
            {
                state.SetIsSelected(false);
            }
            else
            {
                candidateStates_.Remove(state);
                state.OnUnloadedFromButton();
            }
        }

        public IReadOnlyList<RadioState> CandidateStates { get; }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited. Unselected states
        /// are dropped; a selected one stays but is marked invalid, since an empty prototype no
        /// longer offers it.
        /// </summary>
        private void ResetCandidateStates()
        {
            for(var i = candidateStates_.Count - 1; i >= 0; i--)
            {
                var state = candidateStates_[i];

                if(!state.IsSelected)
                {
                    candidateStates_.RemoveAt(i);
                    state.OnUnloadedFromButton();
                }
                else
                {
                    state.ClearIsValid();
                }
            }
        }

        /// <summary>
        /// Makes the first states.Count candidates match the prototype names in order, reusing
        /// entries where possible. A match in place is marked valid, a match further on is moved
        /// up, and otherwise a new valid, unselected state is inserted. Example: candidates [B, X
        /// selected] with names [A, B]. At i=0, A is inserted, giving [A, B, X]. At i=1, B matches
        /// and is marked valid. X, now past the end, is kept because it is selected, and flagged
        /// invalid.
        /// </summary>
        private void ResetCandidateStates(IReadOnlyList<string> states)
        {
            int CandidateStatesIndexOf(int i, string state)
            {
                for(; i < candidateStates_.Count; i++)
                {
                    if(state == candidateStates_[i].State)
                        return i;
                }
                return -1;
            }

            for(var i = 0; i < states.Count; i++)
            {
                var state = states[i];

                if(i < candidateStates_.Count)
                {
                    if(state == candidateStates_[i].GetValue())
                    {
                        candidateStates_[i].SetIsValid();
                        continue;
                    }

                    var index = CandidateStatesIndexOf(i + 1, state);
                    if(index != -1)
                    {
                        candidateStates_.Move(index, i);
                        candidateStates_[i].SetIsValid();
                        continue;
                    }
                }

                candidateStates_.Insert(i, new RadioState(this, state, true, false));
            }

            // Entries past the prototype's names are removed unless selected; a selected one is
            // kept and flagged invalid.
            if(candidateStates_.Count > states.Count)
            {
                for(var i = candidateStates_.Count - 1; i >= states.Count; i--)
                {
                    var state = candidateStates_[i];

                    if(state.IsSelected)
                    {
                        state.ClearIsValid();
                    }
                    else
                    {
                        candidateStates_.RemoveAt(i);
                        state.OnUnloadedFromButton();
                    }
                }
            }
        }

        public string StateError
        {
            get => stateError_;
            private set
            {
                if(value == stateError_)
                    return;

                SetStateError(value);
                RaisePropertyChanged(nameof(StateError));
            }
        }

        /// <summary>
        /// The node's error count changes only when the message goes from null to set or back, so
        /// swapping one message for another adds nothing.
        /// </summary>
        private void SetStateError(string message)
        {
            var had = stateError_ != null;
            var has = message != null;

            stateError_ = message;

            if(has && !had)
            {
                AddError(StatusLevel.Error, 1);
            }
            else if(!has && had)
            {
                RemoveError(StatusLevel.Error, 1);
            }
        }

        public bool IsActive { get; private set; }

        /// <summary>
        /// IsActive is true when this button's state value equals the property value; a null state_
        /// is never active. With no property value, every candidate's IsCurrentValue is cleared.
        /// </summary>
        private void UpdateVisualFeedbackFlags()
        {
            var value = GetPropertyValue();

            var isActive = state_ != null && state_.GetValue() == value;

            if(isActive != IsActive)
            {
                IsActive = isActive;
                RaisePropertyChanged(nameof(IsActive));
            }

            if(value != null)
            {
                foreach(var candidateState in candidateStates_)
                {
                    candidateState.SetIsCurrentValue(candidateState.GetValue() == value);
                }
            }
            else
            {
                foreach(var candidateState in candidateStates_)
                {
                    candidateState.SetIsCurrentValue(false);
                }
            }
        }

        protected override void OnBringToFront(INode node)
        {
            base.OnBringToFront(node);

            BringPropertyEventHandlerToFront();
        }

        /// <summary>
        /// Writes only when the button is not already active and both a property and a state exist.
        /// </summary>
        public override void OnClick()
        {
            base.OnClick();

            BringPropertyEventHandlerToFront();

            if(!IsActive)
            {
                var property = GetProperty();

                if(property != null && state_ != null)
                {
                    property.SetValue(state_.GetValue());
                }
            }
        }

        protected override void OnIsSelectedChanged(bool isSelected)
        {
            base.OnIsSelectedChanged(isSelected);
            BringPropertyEventHandlerToFront();
        }

        /// <summary>
        /// Acts only when a property is bound and this button is selected up to the root. With a
        /// valid state, the handler named after the state value is brought forward if one exists;
        /// otherwise the property's listener proxy is brought forward.
        /// </summary>
        private void BringPropertyEventHandlerToFront()
        {
            var property = GetProperty();
            if(property != null && SolutionSupport.GetIsSelectedToRoot(this))
            {
                var proxy = PropertyListener.CreateForProperty(this, property);

                if(State != null && State.IsValid)
                {
                    var state = State.GetValue();
                    var eventHandler = proxy.EventHandlerSection.EventHandlers.FirstOrDefault(eventHandler => state == eventHandler.Name);
                    if(eventHandler != null)
                    {
                        Solution.BringToFront(eventHandler, false);
                    }
                }
                else
                {
                    Solution.BringToFront(proxy, false);
                }
            }
        }

        /// <summary>
        /// Runs before the base handler, which falls back to the style's first visual state only
        /// when GetVisualState returns null.
        /// </summary>
        protected override void OnStyleChanged(ButtonStyle style)
        {
            AutoUpdateVisualState();
            base.OnStyleChanged(style);
        }

        /// <summary>
        /// With auto-update on, a missing style or one not named after the property is replaced by
        /// a style got or created for that property, and the method returns after SetStyle;
        /// otherwise only the visual state is refreshed.
        /// </summary>
        private void AutoUpdateStyleAndVisualState()
        {
            var property = GetProperty();

            if(property == null)
                return;

            if(StylePointer.AutoUpdate)
            {
                var name = property.Name;
                var stateProto = (StatePrototype)property.Prototype;

                var style = GetStyle();

                if(style == null || style.Name != name)
                {
                    style = ButtonStyleFactory.GetOrCreateStyle(Solution, name, stateProto);
                    SetStyle(style, true);

                    return;
                }
            }

            AutoUpdateVisualState();
        }

        /// <summary>
        /// Needs a state value, a style, and auto-update on the visual state pointer; the visual
        /// state is got or created in the style under the state value.
        /// </summary>
        private void AutoUpdateVisualState()
        {
            var state = GetStateValue();

            if(state == null)
                return;

            var style = GetStyle();

            if(style == null)
                return;

            if(!this.VisualStatePointer.AutoUpdate)
                return;

            var visualState = ButtonStyleFactory.GetOrCreateVisualState(style, state);

            SetVisualState(visualState, true);
        }
    }
}
