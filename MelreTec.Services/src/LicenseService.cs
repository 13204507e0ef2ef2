/*
 * Decides whether the application runs fully or as expired by reading a semicolon-separated hidden
 * state file and a key file in a fixed directory, and by comparing the machine fingerprint stored
 * in the state file with one computed now. The fingerprint is computed at most once per process
 * (unless it faults) in a cached task guarded by a lock. A full status can be computed ahead of
 * time by PrewarmLicenseStatus and is handed to the next GetLicenseStatus call once. File errors
 * become title and message properties instead of exceptions.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using RSLicensing.Common;
using MelreTec.Common;
using Newtonsoft.Json;

namespace MelreTec.Services
{
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Safe to combine at static initialisation because LicenseDirectoryPath is a const, so its
        /// value does not depend on field order.
        /// </summary>
        private static readonly string HideFilePath = Path.Combine(LicenseDirectoryPath, "bqd.dbf");
        private static readonly string RegisterFilePath = Path.Combine(LicenseDirectoryPath, "RegFile.reg");

        // Guards the lazy populate of BaseStringTask so the background populator and the synchronous
        // fallback cannot both run SetDefaults + Encryption concurrently before either publishes.
        private static readonly object BaseStringLock = new object();

        // Hardware fingerprint (SetDefaults + GetSystemInfo + Encryption.Boring)
        // is the single most expensive piece of the license pipeline and is stable across all
        // LicenseService instances in the same process. Cached as a Task<string> so the first caller
        // publishes either the computed value or the exception, and waiters always observe a
        // terminal state. If a faulted Task is cached, the next caller replaces it and recomputes.
        private static Task<string> _baseStringTask;

        private const string LicenseDirectoryPath = @"C:\ProgramData\MelreTec Clariti\lm";
        private const string LicenseFileInUseTitle = "License file in use";
        private const string LicenseFileInUseMessage = "Clariti cannot start because its license file is already in use. Close all Clariti windows, end any remaining MelreTec Clariti tasks in Task Manager, then restart Clariti.";
        private const string LicenseFileAccessErrorTitle = "License file access error";
        private const string LicenseFileAccessErrorMessage = "Clariti cannot access its license file. Restart Clariti and contact MelreTec support if the problem continues.";
        public const string RegisteredToOtherComputerTitle = "License registered to another computer";
        public const string RegisteredToOtherComputerMessage = "This license was registered to a different computer. Send the ID shown in the License window to MelreTec for a new key.";
        /// <summary>
        /// Win32 sharing-violation and lock-violation codes, matched against the low 16 bits of an
        /// IOException's HResult in IsFileInUseException.
        /// </summary>
        private const int SharingViolationErrorCode = 0x20;
        private const int LockViolationErrorCode = 0x21;

        /// <summary>
        /// Returns the cached <c>SetDefaults + GetSystemInfo + Encryption.Boring</c>
        /// result, lazily computing it the first time any instance asks.
        /// </summary>
        private static Task<string> BaseStringTask()
        {
            // The lock makes concurrent first callers share one task instead of each starting its
            // own fingerprint computation.
            lock (BaseStringLock)
            {
                // A faulted task is replaced, so one failed computation is retried on the next
                // call; a running or completed task is reused.
                if (_baseStringTask == null || _baseStringTask.IsFaulted)
                {
                    _baseStringTask = Task.Run(() =>
                    {
                        // SetDefaults sets the static SystemInfo flags that choose the hardware
                        // identifiers, so it must run before GetSystemInfo.
                        SetDefaults();
                        return Encryption.Boring(Encryption.InverseByBase(SystemInfo.GetSystemInfo("melretec"), 10));
                    });
                }
                return _baseStringTask;
            }
        }

        // Pre-computed license-status result. BaseStringTask only warms the static hardware cache; this caches
        // the complete status value and is consumed once by the next GetLicenseStatus call.
        private static Task<LicenseStatusResult> _statusTask;
        private static readonly object StatusLock = new object();

        public string LicenseFileAccessMessage { get; private set; }

        public string LicenseFileAccessTitle { get; private set; }

        public bool IsRegisteredToOtherComputer { get; private set; }

        /// <summary>
        /// Starts the license-status work on a background thread, so the first GetLicenseStatus call
        /// can consume the finished task instead of doing the hide-file work synchronously.
        /// </summary>
        public static void PrewarmLicenseStatus()
        {
            // The lock and null check keep repeated calls from starting a second task while an
            // unconsumed one is still pending.
            lock (StatusLock)
            {
                // Runs on a throwaway instance; Captured copies that instance's access title and
                // message into the result, and GetLicenseStatus copies them onto the caller's
                // instance.
                if (_statusTask == null)
                    _statusTask = Task.Run(() => new LicenseService().ComputeLicenseStatus());
            }
        }

        private static Task<LicenseStatusResult> TakePrewarmedStatus()
        {
            lock (StatusLock)
            {
                // Swapping the field to null hands the prewarmed result out once, so later calls
                // recompute and see changes such as a new registration.
                var task = _statusTask;
                _statusTask = null;
                return task;
            }
        }

        /// <summary>
        /// Ensures the hidden state file exists, either by copying it (and the key file, if
        /// present) from the application's base directory or by writing a fresh one.
        /// </summary>
        public void InitializeHideFile()
        {
            if (!Directory.Exists(LicenseDirectoryPath))
            {
                DirectoryInfo licenseDir = Directory.CreateDirectory(LicenseDirectoryPath);
                // The hidden attribute is applied only when the directory is created here, not to
                // an existing directory.
                licenseDir.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
            }

            FileInfo fileInfo = new FileInfo(HideFilePath);

            SetDefaults();
            // This zero is passed as MakeHideFile's salt-index argument, so a freshly written
            // state file has zero remaining days and salt index 0.
            int days = 0;

            // Also warms the cached fingerprint when the state file already exists, so later reads
            // do not pay for it.
            string baseString = MakeBaseString();

            if (fileInfo.Exists == false)
            {
                string fromFile = AppDomain.CurrentDomain.BaseDirectory + "bqd.dbf";
                if (File.Exists(fromFile))
                {
                    try
                    {
                        // File.Copy without overwrite throws if the target exists; any failure is
                        // only logged, so a failed copy leaves the state file absent.
                        File.Copy(fromFile, HideFilePath);
                        File.SetAttributes(HideFilePath, File.GetAttributes(HideFilePath) | FileAttributes.Hidden);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }

                    // The key file is copied only in the branch where the state file came from the
                    // base directory.
                    fromFile = AppDomain.CurrentDomain.BaseDirectory + "RegFile.reg";
                    if (File.Exists(fromFile))
                    {
                        try
                        {
                            File.Copy(fromFile, RegisterFilePath);
                            File.SetAttributes(RegisterFilePath, File.GetAttributes(RegisterFilePath) | FileAttributes.Hidden);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                }
                else
                {
                    // A fresh file expires now with zero days, so ComputeLicenseStatus reports
                    // Expired until RegisterProduct succeeds.
                    DateTime date = DateTime.Now;
                    MakeHideFile(0, date, baseString, HideFilePath, days);
                }
            }
        }

        public int CreateNewSaltIndex()
        {
            // When the state file does not parse, SaltIndex stays 0 and the result is 1.
            var obj = GetHideFileInfo();
            return obj.SaltIndex + 1;
        }

        public RunTypes GetLicenseStatus(out int daysRemaining, out string baseString, out string storedKey, out int saltIndex)
        {
            // Consume the status precomputed at startup if there is one, otherwise compute it synchronously.
            var prewarmed = TakePrewarmedStatus();
            // GetAwaiter().GetResult() blocks until the prewarm task finishes and rethrows its
            // exception directly rather than wrapped in an AggregateException.
            LicenseStatusResult status = prewarmed != null ? prewarmed.GetAwaiter().GetResult() : ComputeLicenseStatus();

            daysRemaining = status.DaysRemaining;
            baseString = status.BaseString;
            storedKey = status.StoredKey;
            saltIndex = status.SaltIndex;
            // Copying the access text here makes this instance reflect the result even when
            // another instance produced it.
            LicenseFileAccessTitle = status.AccessTitle;
            LicenseFileAccessMessage = status.AccessMessage;
            IsRegisteredToOtherComputer = status.IsRegisteredToOtherComputer;
            return status.RunType;
        }

        private LicenseStatusResult ComputeLicenseStatus()
        {
            var status = new LicenseStatusResult();
            // Cleared first so a message from an earlier call is not captured into this result.
            ClearLicenseFileAccessMessage();
            try
            {
                // Must run before GetHideFileInfo so the state file exists before it is read.
                InitializeHideFile();

                HideInfo info = GetHideFileInfo();
                status.DaysRemaining = info.DaysRemaining;
                status.SaltIndex = info.SaltIndex;
                status.BaseString = info.BaseString;
                status.IsRegisteredToOtherComputer = info.IsRegisteredToOtherComputer;
                status.StoredKey = FileReadWrite.ReadFile(RegisterFilePath);
            }
            catch (IOException ex)
            {
                // Chooses the in-use or the generic access message from the exception's error
                // code, then reports Expired.
                SetLicenseFileAccessMessage(ex);
                return Expired(status);
            }
            catch (Exception exception) when (exception is FormatException
                || exception is OverflowException
                || exception is IndexOutOfRangeException
                || exception is ArgumentOutOfRangeException)
            {
                // Parse and range errors get the generic access message; other exception types are
                // not caught and propagate to the caller.
                Console.WriteLine(exception.Message);
                LicenseFileAccessTitle = LicenseFileAccessErrorTitle;
                LicenseFileAccessMessage = LicenseFileAccessErrorMessage;
                return Expired(status);
            }

            // Full requires a key file, a positive day count and a matching key; every other path
            // returns Expired.
            if (CheckRegisterExist())
            {
                if (status.DaysRemaining > 0)
                {
                    if (CheckRegister(status.StoredKey))
                    {
                        status.RunType = RunTypes.Full;
                        return Captured(status);
                    }

                    return Expired(status);
                }
                else
                {
                    // Hides a zero or negative count and the stored key from the caller once the
                    // licence has run out.
                    status.DaysRemaining = 0;
                    status.StoredKey = string.Empty;
                    return Expired(status);
                }
            }
            else
            {
                // Without a key file, any day count in the state file is discarded.
                status.DaysRemaining = 0;
                return Expired(status);
            }
        }

        /// <summary>
        /// Every non-Full outcome passes through here, so RunType is always set before the result
        /// is returned.
        /// </summary>
        private LicenseStatusResult Expired(LicenseStatusResult result)
        {
            result.RunType = RunTypes.Expired;
            return Captured(result);
        }

        /// <summary>
        /// Copies this instance's access title and message into the result, which matters when the
        /// result was computed on the prewarm instance.
        /// </summary>
        private LicenseStatusResult Captured(LicenseStatusResult result)
        {
            result.AccessTitle = LicenseFileAccessTitle;
            result.AccessMessage = LicenseFileAccessMessage;
            return result;
        }

        private bool CheckRegisterExist()
        {
            return File.Exists(RegisterFilePath);
        }

        public bool RegisterProduct(string password, RSLicensing.Common.KeyData keyData)
        {
            ClearLicenseFileAccessMessage();
            try
            {
                HideInfo info = GetHideFileInfo();

                string baseString = info.BaseString;
                // Months become days at 30.5 per month, truncated: 12 months gives 366 days, 1
                // month gives 30.
                int days = (int)(keyData.DurationMonths * 30.5);

                DateTime date;
                // Time left on a still-valid licence is kept. For example, an expiry 10 days ahead
                // plus 366 days gives a date 376 days from now; otherwise counting starts today.
                if (info.ExpirationDate > DateTime.Now)
                {
                    date = info.ExpirationDate.AddDays(days);
                }
                else
                {
                    date = DateTime.Now.AddDays(days);
                }

                // Ceiling counts a partial day as a whole one, so 365.99 days becomes 366.
                int remainingDays = (int)Math.Ceiling((date - DateTime.Now).TotalDays);

                // The key is written first and then read back by CheckRegister, so the state file
                // is updated only if the written key compares equal after normalisation.
                MakeRegFile(password);

                if (File.Exists(RegisterFilePath) && CheckRegister(password))
                {
                    // Read from the old state file before MakeHideFile overwrites it.
                    int saltIndex = CreateNewSaltIndex();

                    // baseString is the fingerprint computed now, so registering on a machine
                    // flagged as another computer rewrites the state with this machine's
                    // fingerprint, counting from today because ExpirationDate was left at its
                    // default.
                    MakeHideFile(remainingDays, date, baseString, HideFilePath, saltIndex);

                    return true;
                }
            }
            catch (IOException ex)
            {
                // An IOException sets the access message and yields false; other exceptions
                // propagate.
                SetLicenseFileAccessMessage(ex);
            }

            return false;
        }

        private void SetLicenseFileAccessMessage(IOException exception)
        {
            Console.WriteLine(exception.Message);

            if (IsFileInUseException(exception))
            {
                LicenseFileAccessTitle = LicenseFileInUseTitle;
                LicenseFileAccessMessage = LicenseFileInUseMessage;
            }
            else
            {
                LicenseFileAccessTitle = LicenseFileAccessErrorTitle;
                LicenseFileAccessMessage = LicenseFileAccessErrorMessage;
            }
        }

        private void ClearLicenseFileAccessMessage()
        {
            LicenseFileAccessTitle = string.Empty;
            LicenseFileAccessMessage = string.Empty;
        }

        private static bool IsFileInUseException(IOException exception)
        {
            // The low 16 bits of HResult carry the Win32 code, for example 0x80070020 gives 0x20,
            // which counts as in use.
            int errorCode = exception.HResult & 0xffff;
            return errorCode == SharingViolationErrorCode
                || errorCode == LockViolationErrorCode;
        }

        public string MakeBaseString()
        {
            // Same value as GetSystemInfo + Encryption.Boring, but cached for the app lifetime so repeated calls
            // (validate, status check, register) don't redo the slow work.
            return BaseStringTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Selects which hardware identifiers SystemInfo uses for the fingerprint.
        /// </summary>
        private static void SetDefaults()
        {
            // UseBaseBoardManufacturer
            SystemInfo.UseBaseBoardManufacturer = false;

            // Product of the base board
            SystemInfo.UseBaseBoardProduct = true;

            // UseBiosManufacturer
            SystemInfo.UseBiosManufacturer = false;

            // Version of the BIOS
            SystemInfo.UseBiosVersion = true;

            // UseDiskDriveSignature
            SystemInfo.UseDiskDriveSignature = true;

            // UsePhysicalMediaSerialNumber
            SystemInfo.UsePhysicalMediaSerialNumber = false;

            // UseProcessorID
            SystemInfo.UseProcessorID = true;

            // UseVideoControllerCaption
            SystemInfo.UseVideoControllerCaption = false;

            // UseWindowsSerialNumber
            SystemInfo.UseWindowsSerialNumber = false;
        }

        public HideInfo GetHideFileInfo()
        {
            // Field layout is start ticks, remaining days at write time, fingerprint, expiry
            // ticks, salt index. The trailing semicolon written by MakeHideFile adds an empty
            // sixth element, hence the check for at least 5.
            string[] arr = FileReadWrite.ReadFile(HideFilePath).Split(';');

            SetDefaults();

            long days;
            int remainingDays;
            string baseString = MakeBaseString();
            // BaseString is always the current machine's fingerprint, never the stored one.
            HideInfo info = new HideInfo { BaseString = baseString };

            int d = 0;
            int saltIndex = 0;

            // Any parse failure or out-of-range tick value leaves zero days, the default expiry
            // and salt 0. The tick bounds keep new DateTime from throwing.
            if (arr.Length >= 5
                && long.TryParse(arr[0], out var storedTicks)
                && storedTicks >= 0
                && storedTicks <= DateTime.MaxValue.Ticks
                && int.TryParse(arr[1], out remainingDays)
                && long.TryParse(arr[3], out var storedExpirationTicks)
                && storedExpirationTicks >= 0
                && storedExpirationTicks <= DateTime.MaxValue.Ticks
                && int.TryParse(arr[4], out saltIndex))
            {
                if (baseString != arr[2])
                {
                    // Returns early with DaysRemaining 0 and no expiry or salt index filled in.
                    info.IsRegisteredToOtherComputer = true;
                    return info;
                }

                DateTime dt = new DateTime(storedTicks);
                // Whole days elapsed since the state file was last written.
                int used = (DateTime.Now - dt).Days;
                // If the clock is earlier than the write time, days equals remainingDays, so d
                // becomes 0: for example, 100 stored days give 0, while a write 30 days ago gives
                // 70.
                if (used < 0)
                {
                    days = remainingDays;
                }
                else
                {
                    days = used;
                }
                // Can go negative once more days have passed than were stored;
                // ComputeLicenseStatus treats anything not above zero as expired.
                d = remainingDays - Convert.ToInt32(days);

                var expirationDate = new DateTime(storedExpirationTicks);

                info.DaysRemaining = d;
                info.ExpirationDate = expirationDate;
                info.SaltIndex = saltIndex;
            }
            return info;
        }

        private bool CheckRegister(string password)
        {
            string dataInFile = FileReadWrite.ReadFile(RegisterFilePath);
            // Both sides drop dashes and spaces and are upper-cased, so "abcde-12345" matches
            // "ABCDE12345"; null on either side compares as empty.
            string formattedPassword = (password ?? string.Empty).Replace("-", "").Replace(" ", "").ToUpperInvariant();

            if (dataInFile == null)
                dataInFile = string.Empty;

            string formatedDataInFile = dataInFile.Replace("-", "").Replace(" ", "").ToUpperInvariant();

            return formattedPassword == formatedDataInFile;
        }

        private void MakeHideFile(int days, DateTime exprirationDate, string baseString, string hideFilePath, int saltIndex)
        {
            // Stamps the current time as the start, so GetHideFileInfo counts elapsed days from
            // this write.
            string dataInFile = DateTime.Now.Ticks.ToString() + ";";
            dataInFile += days.ToString() + ";";
            dataInFile += baseString + ";";
            dataInFile += exprirationDate.Ticks.ToString() + ";";
            // Each field ends with a semicolon, in the order GetHideFileInfo reads them.
            dataInFile += saltIndex.ToString() + ";";

            FileReadWrite.WriteFile(hideFilePath, dataInFile);

            // The hidden attribute is added after every write, in case it was lost.
            File.SetAttributes(hideFilePath, File.GetAttributes(hideFilePath) | FileAttributes.Hidden);
        }

        public void MakeRegFile(string password)
        {
            // Writes the key as entered; normalisation happens only when CheckRegister compares.
            FileReadWrite.WriteFile(RegisterFilePath, password);
        }

        public string FormatSerialNumber(string serial)
        {
            if (string.IsNullOrEmpty(serial))
            {
                return string.Empty;
            }

            // For example, "abcde 12345fghij67890klmno" becomes "ABCDE-12345-FGHIJ-67890-KLMNO";
            // any other length gives an empty string.
            string cleanSerial = serial.Replace(" ", "").Replace("-", "").ToUpper();

            if (cleanSerial.Length != 25 || !IsAllAlphanumeric(cleanSerial))
            {
                return string.Empty;
            }

            string[] parts = new string[5];

            for (int i = 0; i < 5; i++)
            {
                parts[i] = cleanSerial.Substring(i * 5, 5);
            }

            return string.Join("-", parts);
        }

        private static bool IsAllAlphanumeric(string value)
        {
            foreach (char c in value)
            {
                // Only ASCII A–Z and 0–9 pass, so accented or other non-ASCII letters make the
                // serial invalid.
                if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Snapshot of the license file contents read by GetHideFileInfo.
    /// </summary>
    public class HideInfo
    {
        /// <summary>
        /// Can be negative after expiry, and is left at 0 when the file is unreadable or belongs to
        /// another computer.
        /// </summary>
        public int DaysRemaining { get; set; }

        public DateTime ExpirationDate { get; set; }

        public int SaltIndex { get; set; }

        public string BaseString { get; set; }

        public bool IsRegisteredToOtherComputer { get; set; }
    }

    // Full result of one license-file read, produced either on the synchronous path or precomputed
    // at startup by LicenseService.PrewarmLicenseStatus().
    internal class LicenseStatusResult
    {
        /// <summary>
        /// Every return path in ComputeLicenseStatus sets this, either to Full or through Expired.
        /// </summary>
        public RunTypes RunType { get; set; }

        public int DaysRemaining { get; set; }

        public int SaltIndex { get; set; }

        public string BaseString { get; set; } = string.Empty;

        public string StoredKey { get; set; } = string.Empty;

        public string AccessTitle { get; set; } = string.Empty;

        public string AccessMessage { get; set; } = string.Empty;

        public bool IsRegisteredToOtherComputer { get; set; }
    }
}
