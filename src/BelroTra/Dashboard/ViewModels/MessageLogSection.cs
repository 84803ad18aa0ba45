/*
 * Shows the shared AppLog messages and highlights the section whenever AppLog's report flag is
 * set. The section subscribes to AppLog's static change event when it is constructed and takes the
 * current flag as its starting highlight. The static clear methods act on the log itself, and the
 * highlight follows once the flag-change event arrives.
 */
using System.Collections.Generic;
using System.ComponentModel;
using WpfFramework.Utilities;

namespace BelroTra.Dashboard.ViewModels
{
	class MessageLogSection : SectionBase
	{
		#region Constructors

		public MessageLogSection(MainViewModel mvm) : base(mvm, "Message Log", isEnabled: true)
		{
			AppLog.StaticPropertyChanged += this.AppLog_StaticPropertyChanged;
			// Copies the flag as it is now, since the subscription above sees only future changes.
			this.SetIsHighlightedFromConstructor(AppLog.ReportFlag);
		}

		#endregion

		#region Properties

		public static IReadOnlyList<AppLogMessage> Messages => AppLog.Messages;

		#endregion

		#region Event Handlers

		private void AppLog_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Re-reads the flag for a change to ReportFlag or for an unnamed change, which stands
			// for all properties.
			if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(AppLog.ReportFlag))
				this.IsHighlighted = AppLog.ReportFlag;
		}
		#endregion

		#region Methods

		public static void ClearMessages() => AppLog.Clear();

		public static void ClearIsHighlighted() => AppLog.ClearReportFlag();

		#endregion
	}
}
