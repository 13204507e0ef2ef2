using System.Windows;

namespace MelreTec.View
{
    public partial class Resources : ResourceDictionary
    {
        /// <summary>
        /// This is the code-behind partial for Resources.xaml, the dictionary of the converters
        /// and templates that the views share.
        /// </summary>
        public Resources()
        {
        }
    }
}
