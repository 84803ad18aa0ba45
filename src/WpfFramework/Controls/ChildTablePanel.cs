namespace WpfFramework.Controls {
  using System.Runtime.CompilerServices;
  using System.Windows;
  using System.Windows.Controls;
  using WpfFramework.Controls.Helpers;
  
  /// <summary>
  /// Represents a ChildPanel class instance as an element of a TablePanel, used internally by the TablePanel class
  /// </summary>
  internal class ChildTablePanel : TablePanel.ChildPanel {
    /// <summary>
    /// Initialize the instance
    /// </summary>
    public ChildTablePanel() : base() { }
  }
}
