using System.Windows;

// The default styles of the custom controls (BelroTra's and WpfFramework's) are in
// Themes/Generic.xaml of this assembly; there are no per-theme dictionaries.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
