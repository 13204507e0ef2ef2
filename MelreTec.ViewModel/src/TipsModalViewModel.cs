/*
 * Backs a tips window whose single OK command just closes that window.
 */
using Caliburn.Micro;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class TipsModalViewModel : ViewAware
    {
        public ICommand OKClicked => CommandCache.GetOrCreate(this, nameof(OKClicked), 
            _ => ViewAwareExtensions.SafelyCloseWindow(this));
    }
}
