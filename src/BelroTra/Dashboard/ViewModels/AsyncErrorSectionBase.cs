/*
 * Keeps per-property validation errors for WPF binding through INotifyDataErrorInfo. A derived
 * class checks one property at a time. BeginValidation records the property name, AddError gathers
 * messages into a pending set, and EndValidation compares that set with the stored one.
 * EndValidation changes the dictionary, HasErrors and ErrorsChanged only when the result differs.
 * The pending name and set are shared state, so calls must come in Begin/Add/End order and must
 * not nest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.ViewModels
{
	abstract class AsyncErrorSectionBase : SectionBase, INotifyDataErrorInfo
	{
		#region Fields

		/// <summary>
		/// Holds only properties that have at least one error, because a property whose check finds
		/// none is removed, so Count != 0 tracks HasErrors.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> errors_ = new Dictionary<string, HashSet<string>>();
		private bool hasErrors_;
		private string? propertyName_;
		private HashSet<string>? propertyErrors_;

		#endregion

		#region Constructors

		protected AsyncErrorSectionBase(MainViewModel mvm, string title, bool isEnabled = true)
			: base(mvm, title, isEnabled)
		{
		}

		protected AsyncErrorSectionBase(MainViewModel mvm, string title, bool isEnabled, bool ignoreLicenceActivated)
			: base(mvm, title, isEnabled, ignoreLicenceActivated)
		{
		}

		#endregion

		#region INotifyDataErrorInfo

		public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

		public bool HasErrors
		{
			get => this.hasErrors_;
			private set => this.UpdateProperty(ref this.hasErrors_, value);
		}

		public IEnumerable GetErrors(string propertyName)
		{
			// A null or empty name, or a property with no stored errors, yields an empty sequence
			// instead of null.
			if (!string.IsNullOrEmpty(propertyName) && this.errors_.TryGetValue(propertyName, out HashSet<string> propertyErrors))
				return propertyErrors;

			return Array.Empty<string>();
		}
		#endregion

		#region Functions

		protected void BeginValidation(string propertyName)
		{
			// A second Begin before the matching End throws, which stops two property checks from
			// mixing their pending errors.
			if (this.propertyName_ != null)
				throw new InvalidOperationException();

			this.propertyName_ = propertyName;
		}

		protected void EndValidation()
		{
			string propertyName = this.propertyName_;

			// The name is cleared before the null check, so an End without a Begin still leaves
			// the section ready for a new Begin.
			this.propertyName_ = null;

			if (propertyName == null)
				throw new InvalidOperationException();

			if (this.errors_.TryGetValue(propertyName, out HashSet<string> current))
			{
				// No errors this pass: the stored entry is dropped and HasErrors is recomputed
				// from what remains.
				if (this.propertyErrors_ == null)
				{
					this.errors_.Remove(propertyName);
					this.HasErrors = this.errors_.Count != 0;
					this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
				}
				else
				{
					// Re-adding the same messages, for example the same email error on each
					// keystroke, stores nothing new and raises no event.
					if (!this.propertyErrors_.SetEquals(current))
					{
						this.errors_[propertyName] = this.propertyErrors_;
						this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
					}

					this.propertyErrors_ = null;
				}
			}
			else if (this.propertyErrors_ != null)
			{
				this.errors_.Add(propertyName, this.propertyErrors_);
				this.HasErrors = true;
				this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
				this.propertyErrors_ = null;
			}
		}

		protected void AddError(string error)
		{
			if (this.propertyName_ == null)
				throw new InvalidOperationException();

			// The set is created lazily, so a pass with no AddError leaves it null, and
			// EndValidation reads null as no errors.
			if (this.propertyErrors_ == null)
				this.propertyErrors_ = new HashSet<string>();

			this.propertyErrors_.Add(error);
		}

		#endregion
	}
}
