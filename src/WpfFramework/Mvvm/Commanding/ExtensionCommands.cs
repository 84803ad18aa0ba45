/*
 * Declares one routed UI command, Exit, with its display text, name and owner type.
 */
using System.Windows.Input;

namespace WpfFramework.Mvvm.Commanding
{
    internal static class ExtensionCommands
    {
        public static readonly RoutedUICommand Exit = new ("Exit the application.", "Exit Application", typeof(ExtensionCommands));
    }
}
