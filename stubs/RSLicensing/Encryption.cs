// Stand-in for the string helpers of the maker's licensing library, which is not available here.
// They turn the machine description into a fixed ID; nothing here can turn it back.
using System.Security.Cryptography;
using System.Text;

namespace RSLicensing.Common
{
    public static class Encryption
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Writes each character code in the given base with every digit replaced by its
        /// complement (base - 1 - digit).
        /// </summary>
        public static string InverseByBase(string text, int numberBase)
        {
            var result = new StringBuilder();
            foreach (char c in text)
            {
                int code = c;
                var digits = new StringBuilder();
                do
                {
                    digits.Insert(0, Alphabet[numberBase - 1 - code % numberBase]);
                    code /= numberBase;
                }
                while (code > 0);
                result.Append(digits).Append('.');
            }
            return result.ToString();
        }

        /// <summary>
        /// Reduces the text to an ID of 25 upper-case letters and digits (a SHA-256 digest
        /// written in base 36).
        /// </summary>
        public static string Boring(string text)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            var result = new StringBuilder(25);
            for (int i = 0; i < 25; i++)
                result.Append(Alphabet[hash[i] % Alphabet.Length]);
            return result.ToString();
        }
    }
}
