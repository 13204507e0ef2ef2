// Stands in for Caliburn.Micro 3: the WPF side of view location and binding (only reached when the UI runs).
using System;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    /// <summary>
    /// Creates, binds, watches and closes views. Kept apart so that the model classes load without WPF.
    /// </summary>
    internal static class WpfViews
    {
        /// <summary>
        /// An instance of the view ViewLocator finds for the model, or a text telling that none was found.
        /// </summary>
        public static UIElement CreateView(object model)
        {
            Type viewType = ViewLocator.LocateTypeForModelType(model.GetType());
            if (viewType == null)
            {
                return new TextBlock { Text = "Cannot find view for " + model.GetType().FullName + "." };
            }
            return (UIElement)Activator.CreateInstance(viewType);
        }

        /// <summary>
        /// Sets the view's DataContext to the model.
        /// </summary>
        public static void SetModel(UIElement view, object model)
        {
            if (view is FrameworkElement element)
            {
                element.DataContext = model;
            }
        }

        /// <summary>
        /// Tells the model when the view has loaded, and forgets a window view once it has closed.
        /// </summary>
        public static void WatchView(ViewAware model, object view, object context)
        {
            if (view is FrameworkElement element)
            {
                if (element.IsLoaded)
                {
                    model.RaiseViewLoaded(view);
                }
                else
                {
                    RoutedEventHandler loaded = null;
                    loaded = (sender, e) =>
                    {
                        element.Loaded -= loaded;
                        model.RaiseViewLoaded(view);
                    };
                    element.Loaded += loaded;
                }
            }
            if (view is Window window)
            {
                EventHandler closed = null;
                closed = (sender, e) =>
                {
                    window.Closed -= closed;
                    model.DetachView(view, context);
                };
                window.Closed += closed;
            }
        }

        /// <summary>
        /// Closes the window of the view; a given dialog result is set as the window's DialogResult.
        /// </summary>
        public static void CloseView(object view, bool? dialogResult)
        {
            Window window = view as Window ?? (view is DependencyObject element ? Window.GetWindow(element) : null);
            if (window == null)
            {
                return;
            }
            if (dialogResult.HasValue)
            {
                window.DialogResult = dialogResult;
            }
            else
            {
                window.Close();
            }
        }
    }
}
