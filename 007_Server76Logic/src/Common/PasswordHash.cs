using System;
using System.Security.Cryptography;
using System.Text;

namespace Server76.Logic.Common
{
    /// <summary>
    /// Salted PBKDF2 (SHA-256) password hashes, stored as "iterations:salt:hash" in base64.
    /// </summary>
    public static class PasswordHash
    {
        private const int Iterations = 100_000;
        private const int SaltBytes = 16;
        private const int HashBytes = 32;

        public static string HashPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), salt, Iterations,
                HashAlgorithmName.SHA256, HashBytes);
            return $"{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
        }

        /// <summary>False for a missing password or a stored value that is no hash of this form.</summary>
        public static bool ValidatePassword(string password, string storedHash)
        {
            if (password == null || string.IsNullOrEmpty(storedHash))
                return false;
            var parts = storedHash.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations < 1)
                return false;
            try
            {
                var salt = Convert.FromBase64String(parts[1]);
                var expected = Convert.FromBase64String(parts[2]);
                var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations,
                    HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
