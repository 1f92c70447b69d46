using System;
using System.Security.Cryptography;
using System.Text;

namespace NORBEZA.Omega.Auth
{
    /// <summary>
    /// Adds a token to the launcher page URL that the site can check: a Unix timestamp and the
    /// HMAC-SHA256 of it keyed with the shared secret, as query parameters.
    /// </summary>
    public static class LauncherAuthToken
    {
        public static Uri BuildAuthenticatedUri(Uri pageUri, string secret)
        {
            if (pageUri == null)
                throw new ArgumentNullException(nameof(pageUri));

            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string signature;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp))).Replace("-", "").ToLowerInvariant();
            }

            var builder = new UriBuilder(pageUri);
            string query = builder.Query.TrimStart('?');
            builder.Query = (query.Length > 0 ? query + "&" : "") + "ts=" + timestamp + "&token=" + signature;
            return builder.Uri;
        }
    }
}
