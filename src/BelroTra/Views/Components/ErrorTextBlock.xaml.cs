/*
 * A user control that is visible only while ErrorMessage is non-null. Every change of the message
 * re-coerces Visibility, and the coercion ignores the set value and derives visibility from the
 * message alone.
 */
namespace BelroTra.Views.Components
{
    using System.Windows;
    using WpfFramework.Controls;

    internal partial class ErrorTextBlock : UserControlEx
    {
        public ErrorTextBlock()
        {
            InitializeComponent();
        }

        static ErrorTextBlock()
        {
            ErrorMessageProperty = DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(ErrorTextBlock), new PropertyMetadata(null, ErrorMessagePropertyChanged));

            VisibilityProperty.OverrideMetadata(typeof(ErrorTextBlock)
                , new FrameworkPropertyMetadata(Visibility.Collapsed, null, CoerceVisibiltyCallback));
        }

        private static object CoerceVisibiltyCallback(DependencyObject d, object baseValue)
        {
            // An empty string still counts as a message and shows the control; only null collapses
            // it.
            if (d.GetValue(ErrorMessageProperty) != null)
            {
                return Visibility.Visible;
            }
            return Visibility.Collapsed;
        }

        public static readonly DependencyProperty ErrorMessageProperty;
        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }
        private static void ErrorMessagePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Without this call, the coercion would run only when Visibility itself is set.
            d.CoerceValue(VisibilityProperty);
        }
    }
}
