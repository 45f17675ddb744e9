namespace ValdeVik.Client.Services
{
    /// <summary>How far an update manifest's signature was checked.</summary>
    internal enum SignatureStatus
    {
        /// <summary>The manifest carried no package, so there was nothing to check.</summary>
        Missing,
        Verified,
        Invalid,
    }

    /// <summary>The outcome of one update check, and of starting the update it found.</summary>
    internal enum ClientUpdateStatus
    {
        Latest,
        UpdateAvailable,
        MandatoryUpdate,
        UpdateStarted,
        UpdateFailed,
        InvalidManifest,
        CheckFailed,
    }
}
