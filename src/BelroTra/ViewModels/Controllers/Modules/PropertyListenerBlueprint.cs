/*
 * Carries the property chosen for a new listener. PropertyListenerContainer.FactoryCreate throws
 * while Property is still null.
 */
using BelroTra.ViewModels.ControlNodes;
using WpfFramework.Mvvm;

namespace BelroTra.ViewModels.Controllers.Modules
{
    class PropertyListenerBlueprint : ObservableObject
    {
        public PropertyListenerBlueprint()
        { }

        public IProperty? Property
        {
            get => property_;
            set
            {
                // The equality guard avoids raising a notification when the same property is
                // assigned again.
                if (value == Property)
                    return;

                property_ = value;

                RaisePropertyChanged("Property");
            }
        }

        private IProperty? property_;
    }
}
