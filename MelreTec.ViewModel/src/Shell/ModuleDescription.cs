using Caliburn.Micro;

namespace MelreTec.ViewModel.Shell
{
    /// <summary>
    /// One module of the shell: its title, the screen it activates and whether it can be selected.
    /// </summary>
    public class ModuleDescription : PropertyChangedBase
    {
        private bool _isEnabled;

        public ModuleDescription( string moduleTitle, IScreen moduleItem, bool isEnabled )
        {
            ModuleTitle = moduleTitle;
            ModuleItem = moduleItem;
            _isEnabled = isEnabled;
        }

        public string ModuleTitle { get; }

        public IScreen ModuleItem { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                NotifyOfPropertyChange( () => IsEnabled );
            }
        }
    }
}
