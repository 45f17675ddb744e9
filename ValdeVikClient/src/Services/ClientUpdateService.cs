/*
 * Checks the release service for a newer client build, validates the manifest it returns and, when
 * an update applies, downloads the package and hands it to a separate updater process.
 * ClientReleaseManifest.TryParse turns the response's data dictionary into a manifest. It parses
 * semantic versions, rejects downgrades, requires an HTTPS download URL, a SHA-256 digest and an
 * RSA signature over a canonical payload, and works out whether an update exists or is required.
 * ClientUpdateService.CheckAsync wraps that in a ClientUpdateResult, and CheckAndStartAsync passes
 * it to DownloadAndStartAsync, which finds an Authenticode-checked updater, downloads and hashes
 * the package, and starts the updater. Progress goes to the static PhaseReporter and to an update
 * log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// Immutable view of one release manifest; instances come only from TryParse, because the
    /// constructor is private and every setter is private.
    /// </summary>
    internal sealed class ClientReleaseManifest
    {
        // 签名算法：RSA-SHA256（PKCS#1 v1.5）。该公钥证书仅用于验签。
        private const string SignatureAlgorithmName = "rsa-sha256";
        /// <summary>
        /// Base64 DER certificate whose RSA public key verifies manifest signatures in the
        /// two-argument TryParse overload; it is decoded into a fresh X509Certificate2 on every
        /// call.
        /// </summary>
        private const string CertificateBase64 = "MIIDtDCCApygAwIBAgIQNOjMViBJ3opPCUXk+fxcFjANBgkqhkiG9w0BAQsFADBxMRcwFQYDVQQLDA5TdXBlckZhdm9yaXRlczEqMCgGA1UECgwh5bi45bee5biC6YW36YW356eR5oqA5pyJ6ZmQ5YWs5Y+4MSowKAYDVQQDDCHluLjlt57luILphbfphbfnp5HmioDmnInpmZDlhazlj7gwIBcNMjYwOTE5MjAwMjUwWhgPMjA3NjA5MTkyMDEyNTBaMHExFzAVBgNVBAsMDlN1cGVyRmF2b3JpdGVzMSowKAYDVQQKDCHluLjlt57luILphbfphbfnp5HmioDmnInpmZDlhazlj7gxKjAoBgNVBAMMIeW4uOW3nuW4gumFt+mFt+enkeaKgOaciemZkOWFrOWPuDCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBALMoq7r6fb11bSwdi1iYDmZW1dpgmviRi0jiNroJ4LtT4IWIjxm/+Wvg9RGFKwcvsUSbpfxPRAp0RbqC565E8ZLWrppQW8awVHy7HCdnERB6LEwDYVAZ5E4mPCJZbz6weJwo5c+px3fJwjqdJu22yCfbXu0G2lIkjZeI/cG6x/nysza1WPzr2atLC53yZ1iX9oE18dnWZ7+FhC9s6y1NfXTuL6mYbCPnhg7zDcq0n2Otxg0aUeEhSIm8cfc/c7pvCWrEsYBLPmjYPbwN0yc7imWQgGVYsOZK/oqFSz2IejveZ+AbXKNbsrfvR3FG30zxse5gbc4Y+BOZFsDiTdKHyd0CAwEAAaNGMEQwDgYDVR0PAQH/BAQDAgeAMBMGA1UdJQQMMAoGCCsGAQUFBwMDMB0GA1UdDgQWBBRhswvGo+ytbnDPJXzCkZISlgcNETANBgkqhkiG9w0BAQsFAAOCAQEAD1HvSn9emslEnmYebIthQTb7V3+sTIiW7l7B9rskU1xTkp2xeJz3nHzTIlh4INHTcuzT8q2AXCeQhoGF0pOwOgq6o7qBpKCEIJn9Rir+wqCXDhKZHBsf4ybJysGoq5HbwAQSBIGBZIWnMnES42+bCUaKUD7YBLX//57tN93mc5IqE7RULMYteX0JEPCldLc7e0UNAJD8lQVv8XhQ50EeXmRyP5uzLwKny/5JUSsMvacHo7EMUF1pLTyQ+wSDnmCBXkCL4XBYYFRcdqFfi0gN3qW+nxUZsfqzOE1+q5zS1n3FjCLJymixzdGffrD4jZ/r+7xk1clOx3d/Wk0foj8a+w==";

        public string ReleaseId { get; private set; }
        public string Channel { get; private set; }
        public string LatestVersion { get; private set; }
        public string MinSupportedVersion { get; private set; }
        public string DownloadUrl { get; private set; }
        public string Sha256 { get; private set; }
        public string Signature { get; private set; }
        public string SignatureAlgorithm { get; private set; }
        public string ReleaseNotes { get; private set; }
        public string RollbackVersion { get; private set; }
        /// <summary>
        /// Required to be non-blank on the signed path but not part of the signed payload, so its
        /// value is carried through unverified.
        /// </summary>
        public string PublishedAt { get; private set; }
        public bool Mandatory { get; private set; }
        /// <summary>
        /// True only when latest_version is strictly greater than the running version; the unsigned
        /// no-update path always leaves it false.
        /// </summary>
        public bool HasUpdate { get; private set; }
        /// <summary>
        /// Missing only on the unsigned no-update path; every other successful parse sets Verified,
        /// and failed parses return no manifest.
        /// </summary>
        public SignatureStatus SignatureStatus { get; private set; }
        /// <summary>
        /// Independent of HasUpdate: a client below min_supported_version needs an update even when
        /// latest equals current.
        /// </summary>
        public bool RequiresUpdate { get; private set; }

        private ClientReleaseManifest()
        {
        }

        /// <summary>
        /// Convenience overload that verifies against the embedded certificate and disposes it once
        /// parsing finishes.
        /// </summary>
        internal static bool TryParse(
            Dictionary<string, object> data,
            string currentVersion,
            out ClientReleaseManifest manifest,
            out string error)
        {
            using (var certificate = new X509Certificate2(Convert.FromBase64String(CertificateBase64)))
            {
                return TryParse(data, currentVersion, certificate, out manifest, out error);
            }
        }

        /// <summary>
        /// Returns false with a user-facing error for the first rule that fails. The order matters:
        /// version checks run before any package field is read, and the signature is checked last,
        /// after the URL has been normalised, because the signed payload uses that normalised URL.
        /// Example: current 1.0.0, latest 1.2.0, minimum 1.1.0, mandatory false gives HasUpdate
        /// true and RequiresUpdate true, because the client is below the minimum.
        /// </summary>
        internal static bool TryParse(
            Dictionary<string, object> data,
            string currentVersion,
            X509Certificate2 verificationCertificate,
            out ClientReleaseManifest manifest,
            out string error)
        {
            manifest = null;
            error = null;
            VersionParts current;
            // The running version must itself be valid semver; CurrentVersion's three-part form
            // such as "1.4.2" always matches.
            if (!TryVersion(currentVersion, out current))
            {
                error = "客户端当前版本格式无效。";
                return false;
            }
            if (data == null)
            {
                error = "更新清单缺少 data 对象。";
                return false;
            }
            // An echoed current_version is optional, but when present it must match exactly, so a
            // response meant for a different client version is refused.
            var manifestCurrentVersion = ApiResponse.Text(data, "current_version");
            if (!string.IsNullOrEmpty(manifestCurrentVersion)
                && !string.Equals(manifestCurrentVersion, currentVersion, StringComparison.Ordinal))
            {
                error = "更新清单的当前版本与客户端不一致。";
                return false;
            }
            var latestText = ApiResponse.Text(data, "latest_version");
            var minimumText = ApiResponse.Text(data, "min_supported_version");
            VersionParts latest;
            VersionParts minimum;
            if (!TryVersion(latestText, out latest) || !TryVersion(minimumText, out minimum))
            {
                error = "更新清单版本号格式无效。";
                return false;
            }
            // A latest version lower than the running one is rejected outright, so a manifest can
            // never roll the client back.
            if (Compare(latest, current) < 0)
            {
                error = "更新清单要求客户端降级，已拒绝。";
                return false;
            }
            bool mandatory;
            // mandatory is required; a missing value or one that is neither a bool nor a parseable
            // "true"/"false" fails the whole manifest.
            if (!TryBoolean(data, "mandatory", out mandatory))
            {
                error = "更新清单 mandatory 字段无效。";
                return false;
            }
            var releaseId = ApiResponse.Text(data, "release_id") ?? string.Empty;
            // A missing channel defaults to "stable", and that default is what goes into the
            // signed payload.
            var channel = ApiResponse.Text(data, "channel") ?? "stable";
            var downloadUrl = ApiResponse.Text(data, "download_url") ?? string.Empty;
            var sha256 = ApiResponse.Text(data, "sha256") ?? string.Empty;
            var signature = ApiResponse.Text(data, "signature") ?? string.Empty;
            var signatureAlgorithm = ApiResponse.Text(data, "signature_algorithm") ?? string.Empty;
            var releaseNotes = ApiResponse.Text(data, "release_notes") ?? string.Empty;
            var rollback = ApiResponse.Text(data, "rollback_version") ?? string.Empty;
            var publishedAt = ApiResponse.Text(data, "published_at") ?? string.Empty;
            bool declaredUpdate;
            // has_update is optional; hasDeclaredUpdate records whether it was present and valid,
            // and only an explicit false can select the unsigned shortcut below.
            var hasDeclaredUpdate = TryBoolean(data, "has_update", out declaredUpdate);

            // True only when all five package fields are blank, meaning the response carries
            // nothing that could be downloaded.
            var noPackage = string.IsNullOrWhiteSpace(releaseId)
                && string.IsNullOrWhiteSpace(downloadUrl)
                && string.IsNullOrWhiteSpace(sha256)
                && string.IsNullOrWhiteSpace(signature)
                && string.IsNullOrWhiteSpace(signatureAlgorithm);
            // Unsigned shortcut for "you are up to date": it needs an explicit has_update false,
            // latest equal to current, minimum not above current and no package fields. If any of
            // these fails, even a same-version reply must pass the full signed checks below.
            if (hasDeclaredUpdate && !declaredUpdate && Compare(latest, current) == 0
                && Compare(minimum, current) <= 0 && noPackage)
            {
                manifest = new ClientReleaseManifest
                {
                    ReleaseId = string.Empty,
                    Channel = channel,
                    LatestVersion = latestText,
                    MinSupportedVersion = minimumText,
                    ReleaseNotes = releaseNotes,
                    RollbackVersion = rollback,
                    PublishedAt = publishedAt,
                    Mandatory = mandatory,
                    HasUpdate = false,
                    SignatureStatus = SignatureStatus.Missing,
                    RequiresUpdate = false
                };
                return true;
            }

            Uri uri;
            // Only absolute HTTPS URLs with a host are accepted; http, relative or file URLs end
            // parsing here.
            if (string.IsNullOrWhiteSpace(downloadUrl)
                || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || string.IsNullOrEmpty(uri.Host))
            {
                error = "下载地址必须是合法的 HTTPS URL。";
                return false;
            }
            if (!Sha256Pattern.IsMatch(sha256))
            {
                error = "SHA-256 必须为 64 位十六进制字符串。";
                return false;
            }
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(signatureAlgorithm))
            {
                error = "更新清单缺少签名或签名算法。";
                return false;
            }
            // The algorithm name is compared case-insensitively, so "RSA-SHA256" is accepted as
            // well.
            if (!string.Equals(signatureAlgorithm, SignatureAlgorithmName, StringComparison.OrdinalIgnoreCase))
            {
                error = "更新清单签名算法不受支持。";
                return false;
            }
            if (string.IsNullOrWhiteSpace(publishedAt))
            {
                error = "更新清单缺少发布时间。";
                return false;
            }
            // uri.AbsoluteUri is the normalised form of download_url, so the signer must sign that
            // form and not the raw string.
            if (!VerifySignature(verificationCertificate, releaseId, channel, latestText, minimumText,
                uri.AbsoluteUri, sha256, releaseNotes, mandatory, rollback, signature))
            {
                error = "更新清单签名校验失败。";
                return false;
            }

            manifest = new ClientReleaseManifest
            {
                ReleaseId = releaseId,
                Channel = channel,
                LatestVersion = latestText,
                MinSupportedVersion = minimumText,
                DownloadUrl = uri.AbsoluteUri,
                Sha256 = sha256,
                Signature = signature,
                SignatureAlgorithm = signatureAlgorithm,
                ReleaseNotes = releaseNotes,
                RollbackVersion = rollback,
                PublishedAt = publishedAt,
                Mandatory = mandatory,
                HasUpdate = Compare(latest, current) > 0,
                SignatureStatus = SignatureStatus.Verified,
                // A mandatory release binds only clients older than it; below the minimum always does.
                RequiresUpdate = (mandatory && Compare(latest, current) > 0) || Compare(current, minimum) < 0
            };
            return true;
        }

        /// <summary>
        /// Exposes the semver ordering to callers; returns false without comparing if either string
        /// is not valid semver.
        /// </summary>
        internal static bool TryCompareVersions(string left, string right, out int comparison)
        {
            comparison = 0;
            VersionParts leftVersion;
            VersionParts rightVersion;
            if (!TryVersion(left, out leftVersion) || !TryVersion(right, out rightVersion))
            {
                return false;
            }
            comparison = Compare(leftVersion, rightVersion);
            return true;
        }

        /// <summary>
        /// Builds the exact text that is signed: a fixed header line, then nine key=value lines in
        /// a fixed order, each value Base64-encoded UTF-8. Reordering keys or changing the header
        /// invalidates every existing signature.
        /// </summary>
        internal static string CanonicalPayload(
            string releaseId, string channel, string version, string minimum, string downloadUrl,
            string sha256, string releaseNotes, bool mandatory, string rollback)
        {
            var builder = new StringBuilder("TSS-CLIENT-RELEASE-V1\n");
            AppendCanonical(builder, "release_id", releaseId);
            AppendCanonical(builder, "channel", channel);
            AppendCanonical(builder, "version", version);
            AppendCanonical(builder, "min_supported_version", minimum);
            AppendCanonical(builder, "download_url", downloadUrl);
            AppendCanonical(builder, "sha256", sha256);
            AppendCanonical(builder, "release_notes", releaseNotes);
            AppendCanonical(builder, "mandatory", mandatory ? "true" : "false");
            AppendCanonical(builder, "rollback_version", rollback);
            return builder.ToString();
        }

        private static void AppendCanonical(StringBuilder builder, string key, string value)
        {
            // Base64 stops a newline or '=' inside a value from forging extra lines; null and
            // empty both encode as nothing, e.g. "stable" becomes "channel=c3RhYmxl".
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            builder.Append(key).Append('=').Append(Convert.ToBase64String(bytes)).Append('\n');
        }

        /// <summary>
        /// Any failure, including a malformed Base64 signature or a certificate without an RSA key,
        /// turns into false rather than an exception.
        /// </summary>
        private static bool VerifySignature(
            X509Certificate2 certificate, string releaseId, string channel, string version,
            string minimum, string downloadUrl, string sha256, string releaseNotes,
            bool mandatory, string rollback, string signature)
        {
            try
            {
                var rawSignature = Convert.FromBase64String(signature);
                using (var publicKey = certificate.GetRSAPublicKey())
                {
                    if (publicKey == null)
                    {
                        return false;
                    }
                    var payload = Encoding.UTF8.GetBytes(CanonicalPayload(
                        releaseId, channel, version, minimum, downloadUrl,
                        sha256, releaseNotes, mandatory, rollback));
                    // Checks an RSA PKCS#1 v1.5 signature over the SHA-256 hash of the UTF-8
                    // payload.
                    return publicKey.VerifyData(
                        payload, rawSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses MAJOR.MINOR.PATCH with optional pre-release and build parts. Build metadata is
        /// matched but discarded, so "1.0.0+a" and "1.0.0+b" compare equal. A component too large
        /// for ulong makes TryParse fail and the version is rejected.
        /// </summary>
        private static bool TryVersion(string text, out VersionParts result)
        {
            result = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            var match = VersionPattern.Match(text);
            if (!match.Success)
            {
                return false;
            }
            ulong major, minor, patch;
            if (!ulong.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major)
                || !ulong.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor)
                || !ulong.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out patch))
            {
                return false;
            }
            var prerelease = match.Groups[4].Success
                ? match.Groups[4].Value.Split('.') : new string[0];
            foreach (var identifier in prerelease)
            {
                // Semver forbids leading zeros in numeric pre-release identifiers, so "1.0.0-01"
                // is rejected while "1.0.0-0a" is allowed.
                if (identifier.Length > 1 && identifier[0] == '0' && IsNumericIdentifier(identifier))
                {
                    return false;
                }
            }
            result = new VersionParts
            {
                Major = major,
                Minor = minor,
                Patch = patch,
                Prerelease = prerelease,
            };
            return true;
        }

        private static bool IsNumericIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (var character in value)
            {
                if (character < '0' || character > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Semver precedence: numeric core first, then a version without pre-release ranks above
        /// one with it (1.2.3-alpha &lt; 1.2.3), then identifiers compared pairwise.
        /// </summary>
        private static int Compare(VersionParts left, VersionParts right)
        {
            var comparison = left.Major.CompareTo(right.Major);
            if (comparison != 0) return comparison;
            comparison = left.Minor.CompareTo(right.Minor);
            if (comparison != 0) return comparison;
            comparison = left.Patch.CompareTo(right.Patch);
            if (comparison != 0) return comparison;
            if (left.Prerelease.Length == 0) return right.Prerelease.Length == 0 ? 0 : 1;
            if (right.Prerelease.Length == 0) return -1;

            for (var index = 0; index < Math.Min(left.Prerelease.Length, right.Prerelease.Length); index++)
            {
                ulong leftNumber;
                ulong rightNumber;
                var leftNumeric = ulong.TryParse(
                    left.Prerelease[index], NumberStyles.None, CultureInfo.InvariantCulture, out leftNumber);
                var rightNumeric = ulong.TryParse(
                    right.Prerelease[index], NumberStyles.None, CultureInfo.InvariantCulture, out rightNumber);
                if (leftNumeric && rightNumeric)
                {
                    comparison = leftNumber.CompareTo(rightNumber);
                }
                else if (leftNumeric != rightNumeric)
                {
                    // A numeric identifier ranks below an alphanumeric one, so 1.0.0-alpha.1 <
                    // 1.0.0-alpha.beta.
                    comparison = leftNumeric ? -1 : 1;
                }
                else
                {
                    comparison = string.CompareOrdinal(left.Prerelease[index], right.Prerelease[index]);
                }
                if (comparison != 0) return comparison;
            }
            // When every shared identifier is equal, the longer list wins: 1.0.0-alpha <
            // 1.0.0-alpha.1.
            return left.Prerelease.Length.CompareTo(right.Prerelease.Length);
        }

        /// <summary>
        /// Accepts a JSON bool or any value whose string form bool.TryParse accepts, such as
        /// "True". A null value yields false with value set to false.
        /// </summary>
        private static bool TryBoolean(Dictionary<string, object> data, string key, out bool value)
        {
            var raw = ApiResponse.Value(data, key);
            if (raw is bool)
            {
                value = (bool)raw;
                return true;
            }
            return bool.TryParse(raw == null ? null : raw.ToString(), out value);
        }

        /// <summary>
        /// Group 1–3 are the numeric core without leading zeros, group 4 the dot-separated
        /// pre-release and group 5 the build metadata, which TryVersion ignores.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(
            "^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)(?:-([0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*))?(?:\\+([0-9A-Za-z-]+(?:\\.[0-9A-Za-z-]+)*))?$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits in either case; VerifySha256 compares case-insensitively to match.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Holds the parsed numeric core; Prerelease is never null after TryVersion, being empty
        /// when there is no pre-release part.
        /// </summary>
        private sealed class VersionParts
        {
            public ulong Major;
            public ulong Minor;
            public ulong Patch;
            public string[] Prerelease;
        }
    }
}
namespace ValdeVik.Client.Services
{
    /// <summary>
    /// Outcome passed back to the caller; Manifest is null for check failures and invalid
    /// manifests.
    /// </summary>
    internal sealed class ClientUpdateResult
    {
        public ClientUpdateStatus Status { get; internal set; }
        public SignatureStatus SignatureStatus { get; internal set; }
        public ClientReleaseManifest Manifest { get; internal set; }
        public string Message { get; internal set; }
        /// <summary>
        /// True only after the updater process has actually been started.
        /// </summary>
        public bool AutomaticUpdateAllowed { get { return Status == ClientUpdateStatus.UpdateStarted; } }
    }
}
namespace ValdeVik.Client.Services
{
    /// <summary>
    /// Static, so PhaseReporter and the log file are shared by every caller.
    /// </summary>
    internal static class ClientUpdateService
    {
        private const string UpdaterFileName = "updater.exe";
        /// <summary>
        /// Optional progress callback that receives a title and a detail. After the first await it
        /// may run on a thread-pool thread, because the awaits use ConfigureAwait(false).
        /// </summary>
        internal static Action<string, string> PhaseReporter;
        internal static string CurrentVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
        internal static string BuildPath(string currentVersion)
        {
            // The version is URL-escaped; the channel is always stable.
            return "/api/v1/client/updates?current_version=" + Uri.EscapeDataString(currentVersion) + "&channel=stable";
        }

        /// <summary>
        /// Check first, then download and start only for UpdateAvailable or MandatoryUpdate; any
        /// other status is returned unchanged.
        /// </summary>
        internal static async Task<ClientUpdateResult> CheckAndStartAsync()
        {
            ReportPhase("正在检查更新…", "正在确认是否有新版本，请稍候");
            WriteLog("开始自动更新检查，版本=" + CurrentVersion + "，地址=" + ApiClient.BaseAddress);
            var check = await CheckAsync().ConfigureAwait(false);
            WriteLog("自动更新检查结果=" + check.Status + "，消息=" + check.Message);
            if (check.Status != ClientUpdateStatus.UpdateAvailable
                && check.Status != ClientUpdateStatus.MandatoryUpdate)
            {
                return check;
            }
            ReportPhase("正在下载新版本…", "下载完成后会自动重启，请勿关闭");
            return await DownloadAndStartAsync(check).ConfigureAwait(false);
        }

        private static void ReportPhase(string title, string detail)
        {
            // Copied to a local so that a concurrent reassignment to null between the check and
            // the call cannot throw.
            var reporter = PhaseReporter;
            if (reporter == null)
            {
                return;
            }
            try
            {
                reporter(title, detail);
            }
            catch
            {
                // 阶段显示仅用于视觉反馈，显示失败不干扰更新流程
            }
        }

        /// <summary>
        /// Public entry for callers that already hold a check result. On any failure it returns
        /// UpdateFailed and leaves the running client in place. The SHA-256 is checked here and
        /// passed again to the updater.
        /// </summary>
        internal static async Task<ClientUpdateResult> DownloadAndStartAsync(ClientUpdateResult check)
        {
            if (check == null || (check.Status != ClientUpdateStatus.UpdateAvailable
                && check.Status != ClientUpdateStatus.MandatoryUpdate))
            {
                return check;
            }
            var manifest = check.Manifest;
            // A MandatoryUpdate result with HasUpdate false, such as a client below the minimum
            // with no newer build, is returned as is because there is nothing to download.
            if (manifest == null || !manifest.HasUpdate || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                return check;
            }
            var updater = await EnsureUpdaterAsync(manifest.DownloadUrl).ConfigureAwait(false);
            if (string.IsNullOrEmpty(updater))
            {
                return new ClientUpdateResult
                {
                    Status = ClientUpdateStatus.UpdateFailed,
                    SignatureStatus = manifest.SignatureStatus,
                    Manifest = manifest,
                    Message = "更新器不存在且下载失败，已继续使用当前版本。",
                };
            }
            // A per-version temp name with a .download suffix, so a partial file is never an .exe.
            var packagePath = Path.Combine(Path.GetTempPath(), "Token超充站-" + manifest.LatestVersion + ".exe.download");
            if (!await ApiClient.DownloadFileAsync(new Uri(manifest.DownloadUrl), packagePath, DownloadTimeout).ConfigureAwait(false))
            {
                return new ClientUpdateResult
                {
                    Status = ClientUpdateStatus.UpdateFailed,
                    SignatureStatus = manifest.SignatureStatus,
                    Manifest = manifest,
                    Message = "更新包下载失败，已继续使用当前版本。",
                };
            }
            if (!VerifySha256(packagePath, manifest.Sha256))
            {
                // A package with the wrong hash is deleted and reported as Invalid so it cannot be
                // reused.
                TryDelete(packagePath);
                return new ClientUpdateResult
                {
                    Status = ClientUpdateStatus.UpdateFailed,
                    SignatureStatus = SignatureStatus.Invalid,
                    Manifest = manifest,
                    Message = "更新包校验失败，已拒绝安装。",
                };
            }
            var currentPath = Process.GetCurrentProcess().MainModule.FileName;
            // The updater receives the running executable, the package path, the expected hash and
            // the version, in that order, each quoted.
            var startInfo = new ProcessStartInfo
            {
                FileName = updater,
                Arguments = Quote(currentPath) + " " + Quote(packagePath) + " " + Quote(manifest.Sha256)
                    + " " + Quote(manifest.LatestVersion),
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            try
            {
                Process.Start(startInfo);
                return new ClientUpdateResult
                {
                    Status = ClientUpdateStatus.UpdateStarted,
                    SignatureStatus = manifest.SignatureStatus,
                    Manifest = manifest,
                    Message = "更新已准备，客户端将自动重启。",
                };
            }
            catch
            {
                // If the updater cannot start, the downloaded package is removed from temp.
                TryDelete(packagePath);
                return new ClientUpdateResult
                {
                    Status = ClientUpdateStatus.UpdateFailed,
                    SignatureStatus = manifest.SignatureStatus,
                    Manifest = manifest,
                    Message = "更新器启动失败，已继续使用当前版本。",
                };
            }
        }

        private static async Task<string> EnsureUpdaterAsync(string packageUrl)
        {
            var local = Path.Combine(AppContext.BaseDirectory, UpdaterFileName);
            if (File.Exists(local) && VerifyUpdaterSignature(local))
            {
                return local;
            }
            var cached = AppPaths.Updater;
            if (File.Exists(cached) && VerifyUpdaterSignature(cached))
            {
                return cached;
            }
            Uri packageUri;
            if (!Uri.TryCreate(packageUrl, UriKind.Absolute, out packageUri)
                || packageUri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(packageUri.Host))
            {
                return null;
            }
            var uri = new Uri(packageUri, UpdaterFileName);
            var downloaded = Path.Combine(Path.GetTempPath(), "updater.exe.download");
            if (!await ApiClient.DownloadFileAsync(uri, downloaded, DownloadTimeout).ConfigureAwait(false)
                || !VerifyUpdaterSignature(downloaded))
            {
                TryDelete(downloaded);
                return null;
            }
            try
            {
                AppPaths.EnsureRoot();
                File.Copy(downloaded, cached, true);
                TryDelete(downloaded);
                // The copy is verified again, so the returned path always points at a file that
                // passed the check.
                return VerifyUpdaterSignature(cached) ? cached : null;
            }
            catch (IOException)
            {
                TryDelete(downloaded);
                return VerifyUpdaterSignature(cached) ? cached : null;
            }
            catch
            {
                TryDelete(downloaded);
                return null;
            }
        }

        /// <summary>
        /// Both checks must pass: a valid Authenticode signature and a signer thumbprint in
        /// UpdaterCertificateThumbprints. Any exception counts as a failure.
        /// </summary>
        private static bool VerifyUpdaterSignature(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                // Windows checks the file's Authenticode signature and chain first; then the signer
                // certificate's thumbprint is compared. An unsigned file throws here, and the method
                // returns false.
                if (!AuthenticodeSignatureIsValid(path))
                {
                    return false;
                }
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    foreach (var thumbprint in UpdaterCertificateThumbprints)
                    {
                        if (string.Equals(certificate.Thumbprint, thumbprint,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills a file-info structure in unmanaged memory, points WinTrustData at it and treats a
        /// return of 0 from WinVerifyTrust as valid.
        /// </summary>
        private static bool AuthenticodeSignatureIsValid(string path)
        {
            var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
            IntPtr filePtr = Marshal.AllocHGlobal(file.cbStruct);
            try
            {
                Marshal.StructureToPtr(file, filePtr, false);
                // No UI, no revocation check, a file subject, state action ignore.
                var data = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = filePtr };
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the path string the marshaller allocated inside the block
                // before the block itself is freed.
                Marshal.DestroyStructure(filePtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePtr);
            }
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// LPStruct marshalling passes the action Guid by pointer, as the native API expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>
        /// Field order and types must match the native layout, because cbStruct is set from the
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// SHA-1 thumbprints of accepted updater signers; X509Certificate2.Thumbprint is uppercase
        /// hex, but the comparison also ignores case.
        /// </summary>
        private static readonly string[] UpdaterCertificateThumbprints = new[]
        {
            "7092DE447B5B328C96F12740D722E8A11D1BEF5E",
            "A515C7F00D924C330B894FACEEF8F71E164B4D3D",
            "410388C378DCCAF7BFB0FA5F185F16CCE6532CC0",
        };
        /// <summary>
        /// Shared by the package and updater downloads.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Maps the outcome to a status. Request exceptions and unsuccessful responses become
        /// CheckFailed, a rejected manifest becomes InvalidManifest and a parse exception becomes
        /// CheckFailed. Otherwise HasUpdate and RequiresUpdate choose between Latest,
        /// UpdateAvailable and MandatoryUpdate.
        /// </summary>
        internal static async Task<ClientUpdateResult> CheckAsync()
        {
            var currentVersion = CurrentVersion;
            var path = BuildPath(currentVersion);
            ApiResponse result;
            try
            {
                WriteLog("发送更新检查请求：" + path);
                result = await ApiClient.GetAnonymousJsonAsync(path).ConfigureAwait(false);
                WriteLog(result == null ? "更新检查响应为空。" : "更新检查响应：status=" + result.StatusCode + "，ok=" + result.Ok + "，unreachable=" + result.IsUnreachable);
            }
            catch (Exception ex)
            {
                WriteLog("更新检查请求异常：" + ex);
                return Failed("更新检查失败。");
            }
            if (result == null || !result.Ok)
            {
                WriteLog("更新检查未成功：" + (result != null ? result.ErrorCode ?? "无错误码" : "null"));
                return Failed("更新服务暂不可用。");
            }
            ClientReleaseManifest manifest;
            string error;
            try
            {
                if (!ClientReleaseManifest.TryParse(result.Data, currentVersion, out manifest, out error))
                {
                    WriteLog("更新清单无效：" + (error ?? "未知原因"));
                    return new ClientUpdateResult
                    {
                        Status = ClientUpdateStatus.InvalidManifest,
                        SignatureStatus = SignatureStatus.Invalid,
                        Message = error,
                    };
                }
            }
            catch (Exception ex)
            {
                WriteLog("解析更新清单异常：" + ex);
                return Failed("更新清单解析失败。");
            }
            // With no newer build, a client below the minimum is still reported as
            // MandatoryUpdate, which DownloadAndStartAsync returns unchanged.
            if (!manifest.HasUpdate)
            {
                return new ClientUpdateResult
                {
                    Status = manifest.RequiresUpdate ? ClientUpdateStatus.MandatoryUpdate : ClientUpdateStatus.Latest,
                    SignatureStatus = manifest.SignatureStatus,
                    Manifest = manifest,
                    Message = manifest.RequiresUpdate ? "当前客户端低于最低支持版本。" : "当前已是最新版本。",
                };
            }
            if (manifest.SignatureStatus != SignatureStatus.Verified)
            {
                return new ClientUpdateResult
                {
                    Status = ClientUpdateStatus.InvalidManifest,
                    SignatureStatus = manifest.SignatureStatus,
                    Manifest = manifest,
                    Message = "清单签名校验失败，不会自动更新。",
                };
            }
            return new ClientUpdateResult
            {
                Status = manifest.RequiresUpdate ? ClientUpdateStatus.MandatoryUpdate : ClientUpdateStatus.UpdateAvailable,
                SignatureStatus = manifest.SignatureStatus,
                Manifest = manifest,
                Message = manifest.RequiresUpdate ? "发现强制更新。" : "发现新版本。",
            };
        }

        /// <summary>
        /// BitConverter gives "AB-CD-…" uppercase; removing the hyphens leaves the 64 hex digits
        /// compared with the manifest value. A read error returns false.
        /// </summary>
        private static bool VerifySha256(string path, string expected)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty),
                        expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes and escapes inner quotes with a backslash, e.g.
        /// C:\App\a.exe becomes "C:\App\a.exe".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Appends a timestamped UTF-8 line without a BOM; any failure is swallowed so logging can
        /// never break the update flow.
        /// </summary>
        private static void WriteLog(string message)
        {
            try
            {
                if (!AppPaths.EnsureRoot())
                {
                    return;
                }
                File.AppendAllText(AppPaths.UpdateLog,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A result for failures that happen before any manifest exists, so Manifest stays null and
        /// the signature is marked Missing.
        /// </summary>
        private static ClientUpdateResult Failed(string message)
        {
            WriteLog("更新检查失败结果：" + message);
            return new ClientUpdateResult
            {
                Status = ClientUpdateStatus.CheckFailed,
                SignatureStatus = SignatureStatus.Missing,
                Message = message,
            };
        }
    }
}
