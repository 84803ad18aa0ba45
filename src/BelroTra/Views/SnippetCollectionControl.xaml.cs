/*
 * A ChipElement that shows a SnippetCollection and lets the user pick snippet chips. Setting the
 * SnippetCollection property sets the base class's internal context, or clears it for any other
 * value, and the coerce override also turns any non-SnippetCollection context into null. Selecting
 * a chip in the tree, or clicking one, makes it its palette's SelectedChip. A click also raises
 * ChipClickEvent carrying the chip's Lua snippet.
 */
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using BelroTra.ViewModels.Buttons;
using BelroTra.ViewModels.Controllers.Modules;
using BelroTra.ViewModels.Devices;
using BelroTra.ViewModels.MetaCompiler;
using BelroTra.ViewModels.Scripting;
using BelroTra.ViewModels.TreeStructure;
using BelroTra.Views.Lua;
using WpfFramework.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;

namespace BelroTra.Views
{
    internal partial class SnippetCollectionControl : ChipElement
    {
        public SnippetCollectionControl()
        {
            InitializeComponent();
        }

        protected override object CoerceInternalContextCallback(object baseValue)
        {
            // Any other value, null included, is coerced to null before it reaches the base class.
            if (baseValue is not SnippetCollection chip) return null;
            return baseValue;
        }

        public static readonly DependencyProperty SnippetCollectionProperty = DependencyProperty.Register("SnippetCollection", typeof(SnippetCollection),
                typeof(SnippetCollectionControl), new PropertyMetadata(null, SnippetCollectionChanged));

        public SnippetCollection SnippetCollection 
        {
            get => GetValue(SnippetCollectionProperty) as SnippetCollection;
            set => SetValue(SnippetCollectionProperty, value);
        }

        private static void SnippetCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (SnippetCollectionControl)d;
            control.SetSnippetCollection(e.NewValue);
        }

        private void SetSnippetCollection(object value)
        {
            // A null or mistyped value takes the clear path instead of passing null to
            // SetInternalContext.
            if (value is SnippetCollection snippetCollection)
                SetInternalContext(snippetCollection);
            else
                ClearInternalContext();
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            // The click source must be a FrameworkContentElement whose DataContext is a
            // SnippetChip; anything else is ignored and not marked handled.
            if (sender is not FrameworkContentElement element) return;
            if (element.DataContext is not SnippetChip chip) return;
            // Clicking a chip selects it, as selecting it in the tree does, and sends its Lua up
            // to the ChipElement that holds the ScriptEditor.
            chip.Group.Palette.SelectedChip = chip;
            element.RaiseEvent(new ChipClickEventArgs(ChipClickEvent, chip.GetLuaSnippet()));
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting any tree item that is not a SnippetChip leaves the palette's selection
            // unchanged.
            if (e.NewValue is not SnippetChip chip)
                return;

            chip.Group.Palette.SelectedChip = chip;
        }
    }
}
