/*
 * Base user control that gives derived views overridable load and unload hooks, and clears any
 * application-wide mouse cursor override whenever the view loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreTec.View
{
    public class WorkflowViewBase :UserControl
    {
        public WorkflowViewBase()
        {
            this.Loaded += new RoutedEventHandler(OverrideMouseCursorWithNull);
            this.Unloaded += new RoutedEventHandler(View_Unloaded);
            // Subscribed after the cursor reset, so overrides of View_Loaded run with the override
            // already cleared.
            this.Loaded += new RoutedEventHandler(View_Loaded);
        }

        public void OverrideMouseCursorWithNull(object sender, RoutedEventArgs routedEventArgs)
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        public virtual void View_Loaded(object sender, RoutedEventArgs e)
        { }

        public virtual void View_Unloaded(object sender, RoutedEventArgs e)
        { }
    }

}
