using System;
using System.Security.Cryptography;
using System.Text;

namespace CalleBex
{
    /// <summary>
    /// Stable 16-hex identity for any persisted gutter component, derived from
    /// its source key (first 8 bytes of SHA1 over the UTF-8 source key).
    /// </summary>
    public static class ComponentIdFactory
    {
        /// <summary>SHA1(sourceKey) first 8 bytes -> 16 lowercase hex chars.</summary>
        public static string Build(string sourceKey)
        {
            // A null or empty key throws, so every component id comes from a real key.
            if (string.IsNullOrEmpty(sourceKey))
                throw new ArgumentException("sourceKey must not be empty.", nameof(sourceKey));

            byte[] bytes;
            using (var sha = SHA1.Create())
            {
                bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sourceKey));
            }

            var sb = new StringBuilder(16);
            // Only the first 8 of the 20 hash bytes are kept, giving 16 hex chars. Equal keys
            // always give equal ids, in every session.
            for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Builds a source-key string: the type prefix, "::" and the fragments
        /// joined by "|".
        /// </summary>
        public static string BuildSourceKey(string typePrefix, params string[] fragments)
        {
            // Null fragments give just "prefix::"; BuildSourceKey("end", "r1", "start") gives
            // "end::r1|start".
            return typePrefix + "::" + string.Join("|", fragments ?? System.Array.Empty<string>());
        }
    }
}
