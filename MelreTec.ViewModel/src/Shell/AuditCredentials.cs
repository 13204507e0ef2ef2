using System;

namespace MelreTec.ViewModel.Shell
{
    /// <summary>
    /// The credentials that unlock the Audit log.
    ///
    /// Note where this check runs: in the client. That is a deterrent, not a security boundary.
    /// </summary>
    public static class AuditCredentials
    {
        private const string UserName = "Audit";
        private const string Password = "<audit-password>";

        /// <summary>
        /// The username comparison ignores case and the password comparison is exact and ordinal. A
        /// null username or password never matches the non-null constants.
        /// </summary>
        public static bool Matches(string username, string password) =>
            string.Equals(username, UserName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(password, Password, StringComparison.Ordinal);

        /// <summary>
        /// The audit entry written for a failed attempt. Only the attempted username is recorded - never the
        /// password that was typed - so the audit never doubles as a leak of the thing it is meant to guard.
        /// </summary>
        public static string FailedLoginDescription(string typedUsername) =>
            $"Failed login attempt to Audit section (username entered: '{typedUsername}')";
    }
}
