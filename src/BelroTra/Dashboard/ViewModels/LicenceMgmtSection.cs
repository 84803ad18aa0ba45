/*
 * Edits the email address and licence code used to activate a licence, checking each value through
 * AsyncErrorSectionBase whenever it changes. The constructor validates both empty starting values,
 * so the form shows errors before any input. ActivateLicence passes both values to MainViewModel
 * and shows a warning box when activation fails.
 */
using System.Text.RegularExpressions;
using System.Windows;

namespace BelroTra.Dashboard.ViewModels
{
	class LicenceMgmtSection : AsyncErrorSectionBase
	{
		#region Fields

		static readonly Regex emailAddressPattern_ = new(@"^[a-zA-Z0-9.!#$%&'*+-/=?^_`{|}~]+@[a-zA-Z0-9-]+(?:\.[a-zA-Z0-9-]+)*$");
		private string emailAddress_;
		private string licenseCode_;

		#endregion

		#region Constructors

		public LicenceMgmtSection(MainViewModel mvm) : base(mvm, "Licence Management", isEnabled: true, ignoreLicenceActivated: true)
		{
			this.emailAddress_ = string.Empty;
			// Both fields start empty and are checked here, so their errors exist from the start.
			this.ValidateEmailAddress();
			this.licenseCode_ = string.Empty;
			this.ValidateLicenceCode();
		}

		#endregion

		#region Properties

		public string EmailAddress
		{
			get => this.emailAddress_;
			set
			{
				if (value == this.emailAddress_)
					return;

				this.emailAddress_ = value;
				// Validation runs before the change notice, so ErrorsChanged is raised before
				// PropertyChanged for the same edit.
				this.ValidateEmailAddress();
				this.RaisePropertyChanged("EmailAddress");
			}
		}

		private void ValidateEmailAddress()
		{
			this.BeginValidation("EmailAddress");

			if (!emailAddressPattern_.IsMatch(this.emailAddress_))
				this.AddError("Empty or invalid email address");

			this.EndValidation();
		}

		public string LicenceCode
		{
			get => this.licenseCode_;
			set
			{
				if (value == this.licenseCode_)
					return;

				this.licenseCode_ = value;
				this.ValidateLicenceCode();
				this.RaisePropertyChanged("LicenceCode");
			}
		}

		private void ValidateLicenceCode()
		{
			this.BeginValidation("LicenceCode");

			// IsNullOrWhiteSpace comes first and guards the [0] and [^1] index reads; " ABC" and
			// "ABC " are then rejected for edge whitespace.
			if (string.IsNullOrWhiteSpace(this.licenseCode_) || char.IsWhiteSpace(this.licenseCode_[0]) || char.IsWhiteSpace(this.licenseCode_[^1]))
				this.AddError("Empty or invalid licence");

			this.EndValidation();
		}
		#endregion

		internal void ActivateLicence()
		{
			if (this.MVM.ActivateLicence(this.EmailAddress, this.LicenceCode))
				return;

			// Activation failure is reported only by this warning box; the entered values are kept
			// for another try.
			MessageBox.Show("Unable to activate a licence with this email address and licence code combination.", "BelroTra™.NET", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
