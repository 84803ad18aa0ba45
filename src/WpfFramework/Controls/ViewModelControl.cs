/*
 * Control that shows a view chosen from a ViewType and a ViewModel, built through the base's
 * CreateChild and removed through RemoveChild. Nothing is generated before initialization;
 * OnInitialized then builds the child if both values are set. After that, changing either property
 * rebuilds the child. The child is removed instead when either value is null or MvvmHelper finds
 * no matching service type.
 */
using System;
using System.Windows;
using WpfFramework.Mvvm;
using WpfFramework.Utilities.Enums;

namespace WpfFramework.Controls
{
    class ViewModelControl : DynamicControlBase
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(object), typeof(ViewModelControl),
            new PropertyMetadata(null, ViewModelPropertyChanged));

        public static readonly DependencyProperty ViewTypeProperty = DependencyProperty.Register(
            "ViewType", typeof(Type), typeof(ViewModelControl),
            new PropertyMetadata(null, ViewTypePropertyChanged));

        public ViewModelControl()
        {
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Type viewType = ViewType;
            if (viewType == null)
            {
                return;
            }
            object viewModel = ViewModel;
            if (viewModel == null)
            {
                return;
            }
            GenerateChild(viewType, viewModel);
        }
        /// <summary>
        /// The empty body means DataContext changes do not affect the child, which depends only on
        /// ViewModel and ViewType.
        /// </summary>
        protected override void OnDataContextChanged(object dataContext)
        {
        }

        public object ViewModel
        {
            get
            {
                return GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
            }
        }

        private static void ViewModelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ViewModelControl c = (ViewModelControl)d;
            // Changes made before initialization are left for OnInitialized to apply.
            if (c.IsInitialized == false)
            {
                return;
            }

            object newViewModel = e.NewValue;
            // A null ViewModel, or a ViewType not yet set, removes any current child.
            if (newViewModel != null)
            {
                Type viewType = c.ViewType;
                if (viewType != null)
                {
                    c.GenerateChild(viewType, newViewModel);
                    return;
                }
            }
            c.RemoveChild();
        }

        public Type ViewType
        {
            get
            {
                return (Type)GetValue(ViewTypeProperty);
            }
            set
            {
                SetValue(ViewTypeProperty, value);
            }
        }

        private static void ViewTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ViewModelControl c = (ViewModelControl)d;
            if (c.IsInitialized == false)
            {
                return;
            }

            Type newViewType = e.NewValue as Type;
            if (newViewType != null)
            {
                object viewModel = c.ViewModel;
                if (viewModel != null)
                {
                    c.GenerateChild(newViewType, viewModel);
                    return;
                }
            }
            c.RemoveChild();
        }

        private void GenerateChild(Type viewType, object viewModel)
        {
            // Looks up the type to create for this view model and view type without throwing. A
            // null result removes the current child.
            Type serviceType = MvvmHelper.GetServiceType(viewModel, viewType, NullResult.DontThrow);
            if (serviceType != null)
            {
                CreateChild(serviceType, viewModel);
                return;
            }
            RemoveChild();
        }
    }
}
