/*
 * Fetches the welcome ad settings with the caller's access token and turns them into a
 * WelcomeAdInfo. A failed call or a reply without data returns null, not a disabled object. Text
 * and URL are trimmed, so whitespace-only values count as empty when Displayable is checked.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services
{
    internal sealed class WelcomeAdInfo
    {
        public bool Enabled;
        public bool Displayable
        {
            // Text and Url start empty and FetchAsync never sets them to null, so Length is safe
            // here.
            get { return Enabled && Text.Length > 0 && Url.Length > 0; }
        }

        public string Text = string.Empty;
        public string Url = string.Empty;
    }

    internal static class WelcomeAdService
    {
        public static async Task<WelcomeAdInfo> FetchAsync(string accessToken)
        {
            // The rest of the method may run off the caller's synchronization context.
            ApiResponse response = await ApiClient.GetAsync("/api/v1/welcome-ad", accessToken)
                .ConfigureAwait(false);
            if (!response.Ok || response.Data == null)
            {
                return null;
            }

            return new WelcomeAdInfo
            {
                Enabled = ReadBool(response.Data, "enabled"),
                Text = (ApiResponse.Text(response.Data, "text") ?? string.Empty).Trim(),
                Url = (ApiResponse.Text(response.Data, "url") ?? string.Empty).Trim()
            };
        }

        private static bool ReadBool(Dictionary<string, object> source, string key)
        {
            object raw = ApiResponse.Value(source, key);
            if (raw is bool)
            {
                return (bool)raw;
            }

            // A null value becomes an empty string and reads as false. Unlike the Bool helper in
            // UsageClient, "1" counts as true here.
            return string.Equals(Convert.ToString(raw), "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Convert.ToString(raw), "1", StringComparison.Ordinal);
        }
    }
}
