/*
 * Base for the application's modal forms. Each form is centred and owned by the main window, which
 * is dimmed and blurred while the form is open. A class-wide click handler turns a click on a
 * default button into a true dialog result, so derived forms need no OK handler.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;

namespace BelroTra.Views.Forms
{
    abstract class FormBase : Window
    {
        static FormBase()
        {
            EventManager.RegisterClassHandler(
                typeof(FormBase),
                ButtonBase.ClickEvent,
                new RoutedEventHandler(OnButtonClick));
        }

        protected FormBase()
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Owner = Application.Current.MainWindow;
        }

        protected async Task<bool> ShowFormAsync(object viewModel)
        {
            var mainWindow = Application.Current.MainWindow;
            mainWindow.Opacity = .5;
            mainWindow.Effect = new BlurEffect();

            this.DataContext = viewModel;

            // ShowDialog is queued on the dispatcher and awaited, and the main window is restored
            // only after it returns.
            var result = await this.Dispatcher.InvokeAsync(() => this.ShowDialog());

            mainWindow.Opacity = 1;
            mainWindow.Effect = null;

            // A null dialog result becomes false.
            return result.GetValueOrDefault();
        }

        private static void OnButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.Source is not Button button)
                return;

            if (button.IsDefault)
            {
                e.Handled = true;

                ((FormBase)sender).DialogResult = true;
                return;
            }

            // Cancel clicks are only marked handled, and no result is set here.
            if (button.IsCancel)
            {
                e.Handled = true;
                return;
            }
        }
    }
}
