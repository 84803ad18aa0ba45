using System.Windows;
using System.Windows.Controls;
using BelroTra.Dashboard.ViewModels;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for NebulaMeshView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientType = typeof(NebulaMeshSection))]
partial class NebulaMeshView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="NebulaMeshView"/> class.
	/// </summary>
	public NebulaMeshView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The CopyClipboardButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	private void CopyClipboardButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		// The DataContext must be a NebulaMeshSection or the cast throws; clipboard access can
		// also fail if another process holds it.
		Clipboard.SetText(((NebulaMeshSection)DataContext).Messages);
	}
}
