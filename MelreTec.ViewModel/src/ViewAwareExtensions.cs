using Caliburn.Micro;
using System.Windows;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Helpers on ViewAware.
    /// </summary>
    public static class ViewAwareExtensions
    {
        /// <summary>
        /// Closes the Window bound to this ViewModel, but only if a view is still attached.
        /// When the view has already been unloaded (e.g. the dialog was torn down by another path),
        /// this is a no-op instead of an "Object reference not set to an instance of an object" crash.
        /// </summary>
        public static void SafelyCloseWindow(this ViewAware viewModel)
        {
            (viewModel.GetView() as Window)?.Close();
        }
    }
}
