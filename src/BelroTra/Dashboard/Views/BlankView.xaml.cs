using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Dashboard.Views;

/// <summary>
/// Interaction logic for BlankView.xaml
/// </summary>
[ServiceClass(ServiceType = typeof(ISectionView), ClientTypes = new[] { typeof(ViewModels.InstallerSection) })]
partial class BlankView : UserControlEx, ISectionView
{
	/// <summary>
	/// Initializes a new instance of the <see cref="BlankView"/> class.
	/// </summary>
	public BlankView()
	{
		InitializeComponent();
	}
}
