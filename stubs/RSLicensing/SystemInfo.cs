// Stand-in for the machine description of the maker's licensing library, which is not available
// here. It joins the chosen hardware and system identifiers into one plain string; identifiers
// with no plain source on this system add nothing.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace RSLicensing.Common
{
    public static class SystemInfo
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
        private const string WindowsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static bool UseBaseBoardManufacturer { get; set; }

        public static bool UseBaseBoardProduct { get; set; }

        public static bool UseBiosManufacturer { get; set; }

        public static bool UseBiosVersion { get; set; }

        public static bool UseDiskDriveSignature { get; set; }

        public static bool UsePhysicalMediaSerialNumber { get; set; }

        public static bool UseProcessorID { get; set; }

        public static bool UseVideoControllerCaption { get; set; }

        public static bool UseWindowsSerialNumber { get; set; }

        /// <summary>
        /// Returns the software name followed by each chosen identifier.
        /// </summary>
        public static string GetSystemInfo(string softwareName)
        {
            var info = new StringBuilder(softwareName);
            if (UseBaseBoardManufacturer)
                info.Append(Read(BiosKey, "BaseBoardManufacturer", "board_vendor"));
            if (UseBaseBoardProduct)
                info.Append(Read(BiosKey, "BaseBoardProduct", "board_name"));
            if (UseBiosManufacturer)
                info.Append(Read(BiosKey, "BIOSVendor", "bios_vendor"));
            if (UseBiosVersion)
                info.Append(Read(BiosKey, "BIOSVersion", "bios_version"));
            if (UseDiskDriveSignature)
                info.Append(SystemDriveSize());
            if (UseProcessorID)
                info.Append(Environment.ProcessorCount).Append(RuntimeInformation.ProcessArchitecture);
            if (UseWindowsSerialNumber)
                info.Append(Read(WindowsKey, "ProductId", null));
            return info.ToString();
        }

        /// <summary>
        /// Reads a value from the registry on Windows, or from /sys/class/dmi/id elsewhere.
        /// </summary>
        private static string Read(string registryKey, string registryValue, string dmiFile)
        {
            if (OperatingSystem.IsWindows())
                return Registry.GetValue(registryKey, registryValue, null) as string ?? string.Empty;

            string path = dmiFile == null ? null : Path.Combine("/sys/class/dmi/id", dmiFile);
            return path != null && File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }

        private static string SystemDriveSize()
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory);
            return new DriveInfo(string.IsNullOrEmpty(root) ? "/" : root).TotalSize.ToString();
        }
    }
}
