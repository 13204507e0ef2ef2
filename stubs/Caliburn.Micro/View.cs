// Stands in for Caliburn.Micro 3: the View.Model attached property (only reached when the UI runs).
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    /// <summary>
    /// View.Model on a ContentControl shows the view ViewLocator finds for the model, with the
    /// model as its DataContext and attached to a view-aware model.
    /// </summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d)
        {
            return d.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject d, object value)
        {
            d.SetValue(ModelProperty, value);
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ContentControl host))
            {
                return;
            }
            if (e.NewValue == null)
            {
                host.Content = null;
                return;
            }
            UIElement view = WpfViews.CreateView(e.NewValue);
            WpfViews.SetModel(view, e.NewValue);
            (e.NewValue as IViewAware)?.AttachView(view);
            host.Content = view;
        }
    }
}
