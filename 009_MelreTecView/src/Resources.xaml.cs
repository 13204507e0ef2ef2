using System.Windows;

namespace MelreTec.View
{
    public partial class Resources : ResourceDictionary
    {
        /// <summary>
        /// This is the code-behind partial for Resources.xaml, whose dictionary declares no
        /// entries.
        /// </summary>
        public Resources()
        {
        }
    }
}
