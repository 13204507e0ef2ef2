// Stands in for Caliburn.Micro 3: ViewLocator (finds the view type for a view model) and the assemblies it searches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Caliburn.Micro
{
    /// <summary>
    /// Finds the view for a view model by name: a model X.YViewModel, with the namespace X mapped
    /// to Z, is shown by Z.Y followed by the mapping's view suffix ("View": Z.YView).
    /// </summary>
    public static class ViewLocator
    {
        private static readonly List<Tuple<string, string, string>> _namespaceMappings = new List<Tuple<string, string, string>>();

        /// <summary>
        /// The assemblies searched for views (set by the bootstrapper from SelectAssemblies).
        /// When empty, the loaded assemblies are searched.
        /// </summary>
        internal static readonly List<Assembly> Assemblies = new List<Assembly>();

        /// <summary>
        /// Maps the view models of namespace nsSource to views in namespace nsTarget.
        /// </summary>
        public static void AddNamespaceMapping(string nsSource, string nsTarget, string viewSuffix = "View")
        {
            _namespaceMappings.Add(Tuple.Create(nsSource, nsTarget, viewSuffix));
        }

        /// <summary>
        /// The view type for the model type, or null when none is found.
        /// </summary>
        internal static Type LocateTypeForModelType(Type modelType)
        {
            string name = modelType.Name;
            if (name.EndsWith("ViewModel", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "ViewModel".Length);
            }

            IEnumerable<Assembly> assemblies = Assemblies.Count > 0
                ? Assemblies
                : AppDomain.CurrentDomain.GetAssemblies();
            foreach (Tuple<string, string, string> mapping in _namespaceMappings.Where(m => m.Item1 == modelType.Namespace))
            {
                string viewName = mapping.Item2 + "." + name + mapping.Item3;
                foreach (Assembly assembly in assemblies)
                {
                    Type viewType = assembly.GetType(viewName);
                    if (viewType != null)
                    {
                        return viewType;
                    }
                }
            }
            return null;
        }
    }
}
