// Stand-in for the serial key validator of the maker's licensing library (RSLicensing.Validator),
// which is not available here. It refuses every key: the licence check stays in force.
using RSLicensing.Common;

namespace RSLicensing.Validator
{
    /// <summary>
    /// The outcome of a key validation.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }

        public KeyData KeyData { get; set; }

        public string ErrorMessage { get; set; }
    }

    public static class SerialKeyValidator
    {
        /// <summary>
        /// Checks a serial key for a product and machine. This stand-in accepts no key.
        /// </summary>
        public static ValidationResult ValidateWithResult(string serialKey, ProductTypes product, int productVersion, int saltIndex, string baseString)
        {
            return new ValidationResult
            {
                IsValid = false,
                ErrorMessage = "The serial key is not valid for this product and computer."
            };
        }
    }
}
