using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WpfFramework.Mvvm;

namespace WpfFramework.Controls
{
    /// <summary>
    /// Hosts a single child view that a subclass picks at run time and hands its view model to.
    /// </summary>
    abstract class DynamicControlBase : Decorator
    {
        protected DynamicControlBase()
        {
            DataContextChanged += (sender, e) => OnDataContextChanged(e.NewValue);
        }

        /// <summary>
        /// Called when the inherited or local DataContext changes.
        /// </summary>
        protected virtual void OnDataContextChanged(object dataContext)
        {
        }

        /// <summary>
        /// Keeps a child that is already of viewType and only hands it the new view model;
        /// otherwise the child is replaced by a new instance of viewType.
        /// </summary>
        protected void CreateChild(Type viewType, object viewModel)
        {
            if (Child is FrameworkElement current && current.GetType() == viewType)
            {
                current.DataContext = viewModel;
                return;
            }

            var child = (UIElement)viewType.Construct();
            // UserControlEx forwards DataContext changes only once EndInit has run, so the child
            // is initialised before it gets its view model.
            if (child is ISupportInitialize initialize)
            {
                initialize.BeginInit();
                initialize.EndInit();
            }
            if (child is FrameworkElement element)
            {
                element.DataContext = viewModel;
            }
            Child = child;
        }

        protected void RemoveChild()
        {
            Child = null;
        }
    }
}
