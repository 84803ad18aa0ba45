/*
 * Holds one candidate state value of a radio button and tracks three flags: whether the property's
 * prototype offers it (IsValid), whether it is the button's chosen state (IsSelected), and whether
 * it equals the property's current value (IsCurrentValue). A state that is selected but not valid
 * carries a warning. That warning is counted on the owning button through its error API, so the
 * button shows it too.
 */
using BelroTra.ViewModels.TreeStructure;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Buttons
{
    internal class RadioState : ObservableObject
    {
        private const string InvalidSelectedState =   "Invalid state";

        private readonly RadioButton button_;
        private bool isValid_;
        private string warningMessage_;

        public RadioState(RadioButton button, string state, bool isValid, bool isSelected)
        {
            button_ = button;

            State = state;
            isValid_ = isValid;
            IsSelected = isSelected;

            if(!isValid & isSelected)
            {
                SetWarningMessage(InvalidSelectedState);
            }
        }

        /// <summary>
        /// Clears the warning so a state removed from the button no longer counts against it.
        /// </summary>
        public void OnUnloadedFromButton()
        {
            SetWarningMessage(null);
        }

        public string State { get; }

        public string GetValue() => State;

        public bool IsValid
        {
            get => isValid_;
            private set
            {
                if(value == isValid_)
                    return;

                isValid_ = value;
                ValidateSelectedState();
                RaisePropertyChanged(nameof(IsValid));
            }
        }

        public void ClearIsValid() => IsValid = false;

        public void SetIsValid() => IsValid = true;

        public string WarningMessage
        {
            get => warningMessage_;
            private set
            {
                if(value == warningMessage_)
                    return;

                SetWarningMessage(value);
                RaisePropertyChanged(nameof(WarningMessage));
            }
        }

        /// <summary>
        /// Adds one warning to the button when a message appears and removes it when the message
        /// goes, so each state counts at most once.
        /// </summary>
        private void SetWarningMessage(string message)
        {
            var had = warningMessage_ != null;
            var has = message != null;

            warningMessage_ = message;

            if(has && !had)
            {
                ((INodeErrorAPI)button_).AddError(StatusLevel.Warning, 1);
            }
            else if(!has && had)
            {
                ((INodeErrorAPI)button_).RemoveError(StatusLevel.Warning, 1);
            }
        }

        public bool IsSelected { get; private set; }

        internal void SetIsSelected(bool value)
        {
            if(value == IsSelected)
                return;

            IsSelected = value;
            ValidateSelectedState();
            RaisePropertyChanged(nameof(IsSelected));
        }

        /// <summary>
        /// Recomputed after either IsValid or IsSelected changes.
        /// </summary>
        private void ValidateSelectedState()
        {
            WarningMessage = !IsValid && IsSelected ? InvalidSelectedState : null;
        }

        public bool IsCurrentValue { get; private set; }

        /// <summary>
        /// Set by the button when the property value is compared against this state.
        /// </summary>
        internal void SetIsCurrentValue(bool value)
        {
            if(value == IsCurrentValue)
                return;

            IsCurrentValue = value;
            RaisePropertyChanged(nameof(IsCurrentValue));
        }
    }
}
