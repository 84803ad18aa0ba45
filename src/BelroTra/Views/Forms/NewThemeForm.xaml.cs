/*
 * Dialog for creating a theme, bound to a NewThemeBlueprint that carries the theme library from
 * ThemeLibrary.GetInstance and the key for the new theme.
 */
using System.Threading.Tasks;
using System.Windows;
using WpfFramework.Mvvm;

namespace BelroTra.Views.Forms
{
    sealed class NewThemeBlueprint : ObservableObject
    {
        private string key_;

        public NewThemeBlueprint()
        {
            this.ThemeLibrary = ViewModels.Theming.ThemeLibrary.GetInstance();
            // Default key shown until the user enters one. Changes raise a property notification
            // through UpdateProperty.
            this.key_ = "Untitled";
        }

        public ViewModels.Theming.ThemeLibrary ThemeLibrary
        {
            get;
        }

        public string Key
        {
            get
            {
                return this.key_;
            }
            set
            {
                this.UpdateProperty(ref this.key_, value);
            }
        }
    }

    partial class NewThemeForm : FormBase
    {
        public NewThemeForm()
        {
            this.InitializeComponent();
        }

        public Task<bool> ShowFormAsync(NewThemeBlueprint factory)
        {
            return base.ShowFormAsync(factory);
        }
    }
}
