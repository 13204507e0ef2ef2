using System.Reflection;

namespace MelreTec.Common
{
    public static class AppVersionInfo
    {
        /// <summary>
        /// The entry assembly's informational version; its assembly version when that is missing or
        /// empty; an empty string when there is no entry assembly.
        /// </summary>
        public static string GetInformationalVersion()
        {
            var assembly = Assembly.GetEntryAssembly();
            var informationalVersion = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrEmpty(informationalVersion))
            {
                informationalVersion = assembly?.GetName().Version?.ToString() ?? string.Empty;
            }
            return informationalVersion;
        }
    }
}
