namespace BelroTra.Views.Components
{
    using System.IO.Packaging;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    using BelroTra.ViewModels.Theming;
    using WpfFramework.Controls;

    internal partial class StylePointerEdit : UserControlEx
    {
        public StylePointerEdit()
        {
            // Loads the XAML-defined content; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
