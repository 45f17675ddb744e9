using System;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// The signed-in session as SessionStore keeps it on disk between runs.
    /// </summary>
    internal sealed class StoredSession
    {
        public string AccessToken { get; set; }
        public string AccountId { get; set; }
        public string Username { get; set; }
        public string Phone { get; set; }
        public string Status { get; set; }
        /// <summary>When the access token stops being accepted; MaxValue when the server gave none.</summary>
        public DateTime ExpiresAtUtc { get; set; }
    }
}
