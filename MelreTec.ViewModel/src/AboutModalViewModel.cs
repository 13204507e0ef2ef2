/*
 * Carries the settable Version string that the Caliburn view-aware About modal exposes.
 */
using Caliburn.Micro;

namespace MelreTec.ViewModel
{
    public class AboutModalViewModel : ViewAware
    {
        public string Version { get; set; }
    }
}
