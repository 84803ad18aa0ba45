using System.Windows;
using System.Windows.Controls;
using BelroTra.Dashboard.ViewModels;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for MessageLogView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientType = typeof(MessageLogSection))]
partial class MessageLogView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="MessageLogView"/> class.
	/// </summary>
	public MessageLogView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The ClearMessagesButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	void ClearMessagesButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		// Both handlers call static members, so they do not depend on the DataContext.
		MessageLogSection.ClearMessages();
	}

	/// <summary>
	/// The ClearFlagButtonClick.
	/// </summary>
	/// <param name="sender">The sender<see cref="object"/>.</param>
	/// <param name="e">The e<see cref="RoutedEventArgs"/>.</param>
	void ClearFlagButtonClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		MessageLogSection.ClearIsHighlighted();
	}
}
