/*
 * Code-behind that only loads the control's XAML-defined content through InitializeComponent,
 * adding no handlers, fields or state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using BelroTra.Views.Components;
using BelroTra.ViewModels.Theming;
using WpfFramework;
using WpfFramework.Controls;

namespace BelroTra.Views.Components {
    /// <summary>
    /// VisualStatePointerEdit.xaml 的交互逻辑
    /// </summary>
    internal partial class VisualStatePointerEdit : UserControlEx {
        public VisualStatePointerEdit() {
            this.InitializeComponent();
        }
    }
}
