using System.Windows;
using U = WpfFramework.Utilities;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for CloseSolutionView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientTypes = new[] { typeof(ViewModels.CloseSolutionSection), typeof(ViewModels.ExitSection) })]
partial class CloseSolutionView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CloseSolutionView"/> class.
	/// </summary>
	public CloseSolutionView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The OnSaveButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnSaveButtonClick(object sender, RoutedEventArgs e)
	{
		// The wait cursor stays until the handler returns, covering the save.
		using var eWait = U.WaitCursor.EnableAndLock();
		// The view serves two section types, so any DataContext that is not a close section is
		// cast to the exit section.
		if (DataContext is ViewModels.CloseSolutionSection csvm)
		{
			csvm.SaveAndCloseSolution();
		}
		else
		{
			((ViewModels.ExitSection)DataContext).SaveAndExit();
		}
	}

	/// <summary>
	/// The OnDontSaveButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void OnDontSaveButtonClick(object sender, RoutedEventArgs e)
	{
		using var eWait = U.WaitCursor.EnableAndLock();
		if (DataContext is ViewModels.CloseSolutionSection csvm)
		{
			csvm.CloseSolution();
		}
		else
		{
			// Exit is called on the type, so no instance is needed.
			ViewModels.ExitSection.Exit();
		}
	}
}
