// Plain stand-in for the DevExpress WPF tree helper: finds the nearest ancestor of a type.
using System.Windows;
using System.Windows.Media;

namespace DevExpress.Xpf.Core.Native
{
    public static class LayoutHelper
    {
        /// <summary>
        /// Walks up from the element itself through visual parents (logical parents for content
        /// elements) and returns the first element of type T, or null.
        /// </summary>
        public static T FindParentObject<T>(DependencyObject child) where T : class
        {
            for (DependencyObject current = child; current != null;
                 current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            {
                if (current is T found)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
