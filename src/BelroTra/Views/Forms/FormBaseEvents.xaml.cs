/*
 * Code-behind for a shared resource dictionary. Its close-button handler closes whichever window
 * contains the clicked element.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelroTra.Views.Forms
{
    public partial class FormBaseEvents : ResourceDictionary
    {
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            var dependencyObject = sender as DependencyObject;
            Window.GetWindow(dependencyObject).Close();
        }
    }
}
