// Stands in for Caliburn.Micro 3: IWindowManager and WindowManager.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    /// <summary>
    /// Shows view models in windows and dialogs.
    /// </summary>
    public interface IWindowManager
    {
        bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);

        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    /// <summary>
    /// Locates the view for the model, sets its DataContext, wraps a view that is not a window in
    /// a Window, attaches the shown window to a view-aware model, activates the model, and shows it.
    /// Closing the window deactivates (closes) the model; a model that guards closing can refuse it.
    /// </summary>
    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// Shows the model modally, owned by the active window, and returns the dialog result.
        /// </summary>
        public virtual bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            return CreateWindow(rootModel, true, context, settings).ShowDialog();
        }

        /// <summary>
        /// Shows the model in a window and returns at once.
        /// </summary>
        public virtual void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            CreateWindow(rootModel, false, context, settings).Show();
        }

        protected virtual Window CreateWindow(object rootModel, bool isDialog, object context, IDictionary<string, object> settings)
        {
            UIElement view = WpfViews.CreateView(rootModel);
            WpfViews.SetModel(view, rootModel);

            Window window = view as Window;
            bool wrapped = window == null;
            if (wrapped)
            {
                window = new Window
                {
                    Content = view,
                    DataContext = rootModel,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                if (rootModel is IHaveDisplayName)
                {
                    window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)));
                }
            }

            if (isDialog)
            {
                Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != window);
                if (owner != null)
                {
                    window.Owner = owner;
                    if (wrapped)
                    {
                        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
            }

            ApplySettings(window, settings);
            (rootModel as IViewAware)?.AttachView(window, context);
            (rootModel as IActivate)?.Activate();
            if (rootModel is IGuardClose guard)
            {
                window.Closing += (sender, e) => CheckClose(guard, e);
            }
            if (rootModel is IDeactivate deactivate)
            {
                window.Closed += (sender, e) => deactivate.Deactivate(true);
            }
            return window;
        }

        private static void CheckClose(IGuardClose guard, CancelEventArgs e)
        {
            bool? canClose = null;
            guard.CanClose(result => canClose = result);
            if (canClose == false)
            {
                e.Cancel = true;
            }
        }

        private static void ApplySettings(object target, IDictionary<string, object> settings)
        {
            if (settings == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> setting in settings)
            {
                PropertyInfo property = target.GetType().GetProperty(setting.Key);
                property?.SetValue(target, setting.Value);
            }
        }
    }
}
