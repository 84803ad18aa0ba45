/*
 * Routed event arguments that carry a snippet string to the handlers of the raised event.
 */
using System.Windows;

namespace BelroTra.Views;

internal class ChipClickEventArgs : RoutedEventArgs
{
    public ChipClickEventArgs(RoutedEvent routedEvent, string snippet)
        : base(routedEvent)
    {
        Snippet = snippet;
    }

    public string Snippet { get; }
}
