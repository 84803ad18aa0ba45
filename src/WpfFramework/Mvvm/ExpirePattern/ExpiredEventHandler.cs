/*
 * Handler signature for the Expired event.
 */
namespace WpfFramework.Mvvm.ExpirePattern;

internal delegate void ExpiredEventHandler(object sender, ExpiredEventArgs e);
