/*
 * Shows the installer from the dashboard and reflects installer state in three flags.
 * MissingComponents pulls the dashboard open on this section when the flag changes while the
 * section is enabled, and again when the section becomes enabled. UpgradeRequired and
 * RestartRequired drive the highlight. Selecting the section dims and blurs the main window and
 * shows InstallerWindow modally, bound to MVM.Installer. It then restores the window and returns
 * to the previous section.
 */
using BelroTra.Installer;
using System.Windows;
using System.Windows.Media.Effects;

namespace BelroTra.Dashboard.ViewModels
{
	class InstallerSection : SectionBase
	{
		#region Fields

		private bool missingComponents_;
		private bool upgradeRequired_;
		private bool restartRequired_;

		#endregion

		#region Constructors

		public InstallerSection(MainViewModel mvm) : base(mvm, "BelroTra™.NET Installer", isEnabled: true) { }

		#endregion

		#region Properties

		public bool MissingComponents
		{
			get => this.missingComponents_;
			set
			{
				if (value == this.missingComponents_)
					return;

				this.missingComponents_ = value;
				this.RaisePropertyChanged("MissingComponents");

				// Only an enabled section is brought forward here; OnIsEnabled repeats the check
				// for a section enabled later.
				if (this.IsEnabled)
					this.BringToFront();
			}
		}

		public bool UpgradeRequired
		{
			get => this.upgradeRequired_;
			set
			{
				if (value == this.upgradeRequired_)
					return;

				this.upgradeRequired_ = value;
				this.RaisePropertyChanged("UpgradeRequired");				
				// The highlight is recomputed from both fields, so clearing one flag keeps the
				// highlight while the other is still set.
				this.IsHighlighted = this.upgradeRequired_ || this.restartRequired_;
			}
		}

		public bool RestartRequired
		{
			get => this.restartRequired_;
			set
			{
				if (value == this.restartRequired_)
					return;

				this.restartRequired_ = value;
				this.RaisePropertyChanged("RestartRequired");
				this.IsHighlighted = this.upgradeRequired_ || this.restartRequired_;
			}
		}

		#endregion

		#region SectionBase

		protected override void OnIsEnabled()
		{
			base.OnIsEnabled();
			
			if (this.MissingComponents)
				this.BringToFront();
		}

		/// <summary>
		/// The dim and blur are undone only after the queued ShowDialog returns, which is when the
		/// installer window closes.
		/// </summary>
		protected override async void OnSelected()
		{
			var owner = Application.Current.MainWindow;
			owner.Opacity = 0.5;
			owner.Effect = new BlurEffect();
			var window = new InstallerWindow { DataContext = this.MVM.Installer };
			await Application.Current.Dispatcher.InvokeAsync(() => window.ShowDialog());
			owner.Opacity = 1.0;
			owner.Effect = null;

			// The dashboard is closed only when a solution is loaded; with none it stays open.
			if (this.MVM.Solution != null)
				this.MVM.DashboardOpen = false;

			this.MVM.SelectedSection = MVM.GetPreiousSection();
		}

		#endregion

		#region Functions

		private void BringToFront()
		{
			// Selecting this section and opening the dashboard together put the installer in front
			// of the user.
			this.IsSelected = true;
			this.MVM.DashboardOpen = true;
		}

		#endregion
	}
}
