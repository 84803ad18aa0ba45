/*
 * Code-behind for a style selector bound to a CoreButtonDocument; two click handlers turn the
 * document's custom background on or off by setting its BackgroundSet flag.
 */
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Theming;
using WpfFramework.Controls;

namespace BelroTra.Views.ButtonSpecific {
    /// <summary>
    /// StyleSelector.xaml 的交互逻辑
    /// </summary>
    internal partial class StyleSelector : UserControlEx {
        public StyleSelector() {
            InitializeComponent();
        }

        /// <summary>
        /// DataContext is cast on each access, so the handlers need a CoreButtonDocument bound or
        /// the cast throws.
        /// </summary>
        private CoreButtonDocument Button => (CoreButtonDocument)this.DataContext;
        private ViewModels.SolutionDocument Solution => this.Button.Solution;

        private void CustomBackgroundSet_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            this.Button.BackgroundSet = true;
        }

        private void CustomBackgroundClear_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            this.Button.BackgroundSet = false;
        }
    }
}
