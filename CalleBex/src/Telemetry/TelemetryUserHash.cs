using System;
using System.Security.Cryptography;
using System.Text;

namespace CalleBex.Telemetry
{
    /// <summary>
    /// Deterministic HMAC-SHA256 of a user identifier, rendered as a Guid
    /// with version-5 bits. One-way: the original identifier cannot be
    /// recovered from the Guid. The HMAC key is a fixed in-source literal.
    /// </summary>
    internal static class TelemetryUserHash
    {
        private const string UserIdKey = "<user-id-hmac-key>";

        public static Guid ComputeUserId(string userName)
        {
            // Trimmed and upper-cased invariantly, so " user " and "USER" give the same id.
            string normalized = (userName ?? string.Empty).Trim().ToUpperInvariant();

            byte[] keyBytes = Encoding.UTF8.GetBytes(UserIdKey);
            byte[] dataBytes = Encoding.UTF8.GetBytes(normalized);

            byte[] hash;
            using (var hmac = new HMACSHA256(keyBytes))
            {
                hash = hmac.ComputeHash(dataBytes);
            }

            // 32-byte HMAC-SHA256 → first 16 bytes → enforce version/variant bits.
            var guidBytes = new byte[16];
            // Only the first 16 of the 32 hash bytes are kept. The two overwrites below then fix 6
            // of those 128 bits.
            Buffer.BlockCopy(hash, 0, guidBytes, 0, 16);
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50); // version 5
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80); // variant 10xx

            return new Guid(guidBytes);
        }
    }
}
