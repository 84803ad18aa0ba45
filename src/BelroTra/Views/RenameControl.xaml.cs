/*
 * A reusable rename control whose commit button calls CommitLiveName on a DataContext that
 * implements ISupportRename and does nothing for any other context. It exposes two dependency
 * properties, Label with default "Name" and HideLabel with default false, for the XAML to bind.
 * Their change callbacks are empty, so any effect these values have comes from the control's XAML,
 * not from code here.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Serialization;
using BelroTra.ViewModels;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.ControlTypes;
using WpfFramework.Controls;
using WpfFramework.Mvvm;

namespace BelroTra.Views
{
    internal partial class RenameControl : UserControlEx
    {
        public RenameControl()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(RenameControl),
                                                                                              new FrameworkPropertyMetadata("Name", LabelValueChanged));
        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }
        public static void LabelValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty HideLabelProperty = DependencyProperty.Register("HideLabel", typeof(bool), typeof(RenameControl),
                                                                                                  new FrameworkPropertyMetadata(false, HideLabelValueChanged));
        public bool HideLabel
        {
            get => (bool)GetValue(HideLabelProperty);
            set => SetValue(HideLabelProperty, value);
        }
        public static void HideLabelValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private void OnCommitNameButtonClick(object sender, RoutedEventArgs e)
        {
            // Returns before setting Handled when the context can't be renamed, so the click keeps
            // routing to parent elements.
            if (DataContext is not ISupportRename renamable) return;
            e.Handled = true;
            renamable.CommitLiveName();
        }
    }
}
