/*
 * A dialog view model with a "do not show again" flag and an OK command that closes its window.
 */
using Caliburn.Micro;
using System.Windows.Input;
namespace MelreTec.ViewModel {
    public class RecommendedResolutionViewModel : ViewAware {
        private bool _doNotShowAgainChecked;

        /// <summary>
        /// Notifies on every assignment, even when the value is unchanged.
        /// </summary>
        public bool DoNotShowAgainChecked {
            get { return _doNotShowAgainChecked; }
            set {
                _doNotShowAgainChecked = value;
                NotifyOfPropertyChange(nameof(DoNotShowAgainChecked));
            }
        }

        public ICommand OKClicked {
            get {
                // The command is obtained from CommandCache using this instance and the property
                // name as the key, and it ignores its parameter.
                return CommandCache.GetOrCreate(this, nameof(OKClicked), _ => {
                    CloseWindow();
                });
            }
        }

        private void CloseWindow() {
            this.SafelyCloseWindow();
        }
    }
}
