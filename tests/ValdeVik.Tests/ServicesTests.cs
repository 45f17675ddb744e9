/*
 * Exercises the client service layer: sign-in, release manifests, usage charts, the saved session,
 * ads and help images, the raw API client and point-to-money formatting. Tests that need a server
 * use the shared StandIn.Server, which starts on first access. The manifest tests need no server:
 * they sign locally with the embedded certificate's private key and verify with the same
 * certificate. The constructor wipes the home folder, and several tests change static client state
 * such as AccountSession, ApiClient.BaseAddress and cached image URLs, so the class joins the
 * non-parallel Home collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ValdeVik.Client.Services;
using ValdeVik.StandIn;
using Xunit;

namespace ValdeVik.Tests
{
    /// <summary>
    /// Joining the Home collection keeps these tests from running in parallel with other tests that
    /// share the home folder or static client state.
    /// </summary>
    [Collection("Home")]
    public class ServicesTests
    {
        public ServicesTests()
        {
            // xUnit builds a new instance for every test, so this empties the home folder before
            // each one, and sessions, cached URLs and images from an earlier test cannot leak in.
            HomeCollection.Reset();
        }

        /// <summary>
        /// Signs in with the credentials the shared server was started with and returns the access
        /// token AccountSession now holds, for tests that call authenticated endpoints.
        /// </summary>
        private static async Task<string> SignIn()
        {
            await AccountClient.SignInAsync(StandIn.Username, StandIn.Password);
            return AccountSession.AccessToken;
        }

        [Fact]
        public async Task UpdateCheck_AgainstStandIn_IsLatest()
        {
            // Reading StandIn.Server starts the lazy server so the update check has something to
            // reach; the check is then expected to report Latest with no update.
            Assert.NotNull(StandIn.Server);
            ClientUpdateResult result = await ClientUpdateService.CheckAsync();
            Assert.Equal(ClientUpdateStatus.Latest, result.Status);
            Assert.False(result.Manifest.HasUpdate);
        }

        /// <summary>A throw-away self-signed test certificate with its key (PKCS#12, password "test"); Mono has no CertificateRequest.</summary>
        private static readonly X509Certificate2 TestCertificate = new X509Certificate2(Convert.FromBase64String(
            "MIIF+QIBAzCCBb8GCSqGSIb3DQEHAaCCBbAEggWsMIIFqDCCAqcGCSqGSIb3DQEHBqCCApgwggKUAgEAMIICjQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIdQuxFLDmgvACAggAgIICYN/Gz2nKrQWkhNUKCt0J5uBkfzUMcsoQA37V9dON0T23I9VTAaSiMSzY"
            + "N3YuR7lgVGGPlOEYJh77eID5/vJDn3wX7E3joEDMR99Bs5tH+9r3u3yK3aIDL4J10lIP6Z4TnWHIaFGh9NNUq+dQXPqYY90nk2Xf"
            + "16HXt6g6XiRinww5m8tq8TEKxp57NY4KcPOame/lnyYyd9Mx2lyWDRkJmUXsW0Rh6ubYp90S0OIJHklY4dTyamzxhTTEznbhdnvL"
            + "4qKFLJ0L6XRETHvSr5VDpw97E3H5uiElUhTqt8A2tCLcX0XKB7FfwMyfRByzS/xhwtbr76/A3XAxhnSXm9689PDI9EdnC7v44yK5"
            + "fREDN4xCiz9VOZBuKFagHJN4EK4Eha6OSC8ZVBQ+dnriTM0RIFSIs6vol4g5/lSSmUQiuj8TImoIDz67VgyKk31yjRXH+7hj8AdR"
            + "8Vq+vJrKV/+E4kNWo63rlfmjsh6BOwMz4hC94yPRTUOc06z739mvsBOEZaM4mqLZkZtdpGBp8BRvJnXijvcc/9sHdgbKtZcBRVks"
            + "p9DqYQ2m7j0fi//K3Sc36QXShpwzw7axQ55QhPsp6XFFlFcIuBany/BesCcByTE2O+7Ywc2J0//0Itnq1y8nmp23Lct6cuf5xPxN"
            + "c4s1DSew32ukYFY8gi2yUYXH9u6eSlgNIkCyCbqIYccFad4UO71SqJU/GcJwDGreWGsdtWECySx3e/U6Oyv/3ezYPapa0KJTrNyX"
            + "rkRpxs8bRoWphJxLdqwS2x9pBT6iA37JbsMX8ZPdrTovY+sMJ6+jJK7qMIIC+QYJKoZIhvcNAQcBoIIC6gSCAuYwggLiMIIC3gYL"
            + "KoZIhvcNAQwKAQKgggKmMIICojAcBgoqhkiG9w0BDAEDMA4ECFcsUnUcJExcAgIIAASCAoBz9o1bm2Mvdd3oBMmu4hd1a/3I2jDs"
            + "jOnbbWS5APKSVVXfpx4MYG7N/gfTE+LDFgd3JI4IGaNZCHhlHHFtlsLcpE7n4mbe4y2sdQmllPja5No0sZ7VCAtPc7/p/S8nEwMZ"
            + "1zR1zZBh8tIpzsss9jwdz1i1prpltjo5NSUCQTaCfa+zmTvsLIOJ3vII2/XWmDINQ4reiNgid7ZWPpv5rDYKB3WxeDVlaekyoT1a"
            + "xJBg6TNm1rqZffs2xOPi/c6KNkHJFzV4pkhJ2+1Lk3j7ayyNPWFR3HUOfxU9PQZUlrRL6qjr278BC3Bk4J3duRngxjrz15fbEDqi"
            + "cAXNePg4+p9SfWCEJHilGpvPCGE6uOV0bT3arSH2t9YUy76B09Bua3+CWDrRIa6v2IXutvAzqYl+WkLrs7iZTqaLhMyai1fQ3OaE"
            + "7ojKAxU+EK+pQSEa53P2atdlVy+1M1f52UrYP4ARVCrSY0w51WeNfe7nA4NSL3or79+OB3P4BpY4zL1vkdWrZ9sioyx6qMDi7e6l"
            + "XMjGQIT7ZXqy5EJArzvejZ+nzE4YYxj+K73rtj4ayKvithaU1qStF+iBQ5+jQHx5VEEiQYxeLZkRqC5q1RoMi0FL1V/2Cz/B+Rx0"
            + "gByGDfV76qYkF7C7LcgCLxwMqCoZn1WcmLE/qIeHEU63/ZjFsVV6Hs/pegaDNqzJWiqVj6SPUjB79payQSpX/egWXo6YusuY2I3r"
            + "DN4RHKbG3mgdoJ5d9bUWeSwfJ38hzmORXZ1ND4BVBuy8ylW2PGZXbc0WpC7WPfrd2riX7y4oYtjJzAcSw03JaWshjP+ZUSNSZp+c"
            + "rpsqtmSGdw+msIcJfn5vHbv6MSUwIwYJKoZIhvcNAQkVMRYEFCVWS1nyYwvcIAtZlVVLzoM8wr0OMDEwITAJBgUrDgMCGgUABBS4"
            + "/DgBHPH3KmdX88Xe8HBknxU9QQQICTV2Ob9oq70CAggA"), "test", X509KeyStorageFlags.Exportable);

        /// <summary>A release manifest for client 1.0.0, signed with TestKey over the client's own canonical text.</summary>
        private static Dictionary<string, object> Signed(string latest, string minimum, bool mandatory)
        {
            // The URL and digest go into both the signed canonical text and the returned
            // dictionary, so the signature covers them.
            const string url = "https://downloads.example/client.exe", sha = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";
            // The signature is made over CanonicalPayload, the text the parser rebuilds from the
            // dictionary fields, so any field changed after signing breaks verification.
            string payload = ClientReleaseManifest.CanonicalPayload("r1", "stable", latest, minimum, url, sha, "notes", mandatory, "");
            // RSA PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes, matching the rsa-sha256 name
            // placed in the dictionary.
            byte[] signature = TestCertificate.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // has_update is true whenever latest differs from the client's 1.0.0, so
            // Signed("1.1.0", ...) sets it and Signed("1.0.0", ...) does not.
            return new Dictionary<string, object>
            {
                { "latest_version", latest }, { "min_supported_version", minimum }, { "mandatory", mandatory },
                { "has_update", latest != "1.0.0" }, { "release_id", "r1" }, { "channel", "stable" }, { "download_url", url },
                { "sha256", sha }, { "signature", Convert.ToBase64String(signature) }, { "signature_algorithm", "rsa-sha256" },
                { "release_notes", "notes" }, { "rollback_version", "" }, { "published_at", "2026-01-01T00:00:00Z" },
            };
        }

        private static ClientReleaseManifest Parse(Dictionary<string, object> data)
        {
            ClientReleaseManifest manifest;
            string error;
            // Parses as client 1.0.0 against the test certificate and discards the error; a
            // refused manifest comes back as whatever TryParse left in manifest, which the tamper
            // check expects to be null.
            ClientReleaseManifest.TryParse(data, "1.0.0", TestCertificate, out manifest, out error);
            return manifest;
        }

        [Fact]
        public void SignedManifest_NewerIsAnUpdate_BelowMinimumIsMandatory_TamperedIsRefused()
        {
            // Latest 1.1.0 is above the running 1.0.0, so this is an update; the minimum 1.0.0 is
            // not above the client, so it stays optional.
            ClientReleaseManifest newer = Parse(Signed("1.1.0", "1.0.0", false));
            Assert.True(newer.HasUpdate);
            Assert.Equal(SignatureStatus.Verified, newer.SignatureStatus);
            Assert.False(newer.RequiresUpdate);
            // Raising the minimum to 1.1.0 puts the running 1.0.0 below it, so the same release
            // becomes required.
            Assert.True(Parse(Signed("1.1.0", "1.1.0", false)).RequiresUpdate);

            Dictionary<string, object> tampered = Signed("1.1.0", "1.0.0", false);
            // Editing release_notes after signing changes the canonical text, so verification
            // fails and Parse yields null.
            tampered["release_notes"] = "other notes";
            Assert.Null(Parse(tampered));
        }

        [Fact]
        public void SignedManifest_MandatoryReleaseTheClientAlreadyRuns_RequiresNoUpdate()
        {
            // A mandatory release equal to the running version: the mandatory flag alone forces
            // nothing when there is nothing newer.
            ClientReleaseManifest same = Parse(Signed("1.0.0", "1.0.0", true));
            Assert.False(same.HasUpdate);
            Assert.False(same.RequiresUpdate);
            // The same flag on a newer 1.1.0 does require the update, even though 1.0.0 still
            // meets the minimum.
            Assert.True(Parse(Signed("1.1.0", "1.0.0", true)).RequiresUpdate);
        }

        [Fact]
        public async Task Usage_TodaySevenAndThirtyDays_BecomeChartSlots()
        {
            string token = await SignIn();
            // A fresh model name each run keeps this test's rows apart from other usage the shared
            // server has recorded.
            string model = "usage-" + Guid.NewGuid().ToString("N");
            // Records 1000 input, 200 cache and 300 output tokens directly; adding the served call
            // below (4, 5, 6) gives the expected 1004, 205 and 306 over two requests.
            StandIn.Server.State.Record(model, 1000, 200, 300);
            // A served call whose two earlier messages (5 words) are the cached prefix: 4 words of new input, 6 of output.
            await AccountClient.FetchApiKeyAsync();
            // The proxy is bypassed so the call reaches the local server, and it authenticates
            // with the API key fetched above rather than the access token.
            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccountSession.ApiKey);
                string body = "{\"model\":\"" + model + "\",\"messages\":[{\"role\":\"user\",\"content\":\"a b c\"},"
                    + "{\"role\":\"assistant\",\"content\":\"d e\"},{\"role\":\"user\",\"content\":\"f g h i\"}]}";
                var reply = await http.PostAsync(AccountSession.NewApiBaseUrl + "/v1/chat/completions", new StringContent(body, Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            }
            // Each period is paired with its expected slot count: 24 slots for "today", and 7 and
            // 30 for the day ranges.
            foreach (var period in new[] { Tuple.Create("today", 24), Tuple.Create("7", 7), Tuple.Create("30", 30) })
            {
                // One now goes to both the request path and the slot builder so they describe the
                // same window; rows are narrowed to this test's model before bucketing.
                DateTime now = DateTime.UtcNow;
                UsageData data = UsageClient.Parse(await ApiClient.GetAsync(UsageClient.BuildPath(period.Item1, now), token));
                List<UsagePeriodSlot> slots = UsageClient.BuildChartSlots(period.Item1, now, data.Rows.Where(r => r.ModelName == model));
                Assert.Equal(period.Item2, slots.Count);
                // Both recordings fall into one slot, so exactly one slot has data, and it holds a
                // single row whose counts are the sums.
                UsagePeriodSlot used = Assert.Single(slots, s => s.HasData);
                UsageRow row = Assert.Single(used.Rows);
                Assert.Equal(new long[] { 1004, 205, 306, 2 }, new long[] { row.InputTokens, row.CacheTokens, row.OutputTokens, row.RequestCount });
                Assert.Equal("0.01", UsageClient.FormatPoints(row.QuotaConsumed, data.QuotaPerPoint));
            }
        }

        [Fact]
        public void Session_SavesLoadsAndClears_ExpiredLoadsAsNone()
        {
            // An expiry far ahead keeps the session valid for the round trip; DateTimeKind.Utc
            // lets the equality check compare the exact instant after loading.
            var expires = new DateTime(2100, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            SessionStore.Save(new StoredSession { AccessToken = "t1", AccountId = "a1", Username = "alice", Phone = "p", Status = "active", ExpiresAtUtc = expires });
            StoredSession loaded = SessionStore.Load();
            Assert.Equal(new[] { "t1", "a1", "alice", "p", "active" }, new[] { loaded.AccessToken, loaded.AccountId, loaded.Username, loaded.Phone, loaded.Status });
            Assert.Equal(expires, loaded.ExpiresAtUtc);
            SessionStore.Clear();
            Assert.Null(SessionStore.Load());

            // A session that expired a minute ago: RestoreSession refuses it, and Load then
            // returns null, so it is not offered again.
            SessionStore.Save(new StoredSession { AccessToken = "t2", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1) });
            Assert.False(AccountClient.RestoreSession());
            Assert.Null(SessionStore.Load());
        }

        [Fact]
        public async Task AdsAndHelpQr_FetchAndLoadTheirImages()
        {
            string token = await SignIn();
            Assert.True((await WelcomeAdService.FetchAsync(token)).Displayable);
            AppAd ad = await AppAdService.FetchAsync(token);
            Assert.True(ad.HasImage && ad.Clickable);
            // 0x89 is the first byte of the PNG signature, so the loaded bytes are a PNG image;
            // loading also records the URL that ReadCachedUrl returns.
            Assert.Equal(0x89, (await AppAdService.LoadImageAsync(ad.ImageUrl))[0]);
            Assert.Equal(ad.ImageUrl, AppAdService.ReadCachedUrl());

            HelpQr qr = await HelpQrService.FetchAsync(token);
            Assert.True(qr.HasImage);
            byte[] image = await HelpQrService.LoadImageAsync(qr.ImageUrl, false);
            // The freshly loaded bytes must equal what the cache returns for the recorded URL.
            Assert.Equal(image, HelpQrService.TryLoadCached(HelpQrService.ReadCachedUrl()));
            HelpQrService.ForgetCachedUrl();
            // Once the cached URL is forgotten, TryLoadNewestCached returns null too.
            Assert.Null(HelpQrService.TryLoadNewestCached());
        }

        [Fact]
        public async Task HelpImage_ServesTheCachedImageWhenTheServerIsGone()
        {
            // Binding to port 0 lets the OS pick a free port, which is released at once so the
            // test's own server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/api/v1/stand-in/images/banner.png";
            byte[] first;
            // A separate server on that port, disposed right after the first load so later loads
            // find nothing listening.
            using (var server = new StandInServer(port, "bob", "pw"))
            {
                server.Start();
                first = await HelpImage.LoadAsync("test-slot", url, false);
            }
            Assert.NotNull(first);
            // With the last argument true, the load returns null once the server is gone; with
            // false, it falls back to the bytes cached under the same slot by the first load.
            Assert.Null(await HelpImage.LoadAsync("test-slot", url, true));
            Assert.Equal(first, await HelpImage.LoadAsync("test-slot", url, false));
            Assert.Equal(first, HelpImage.TryReadNewestCache("test-slot"));
        }

        [Fact]
        public async Task ApiClient_ErrorEnvelopeReachesResponse_UnreachableServerIsFlagged()
        {
            Assert.NotNull(StandIn.Server);
            // A wrong password yields 401, and the server's error envelope surfaces as ErrorCode,
            // ErrorField and a non-empty ErrorMessage.
            ApiResponse wrong = await ApiClient.PostAsync("/api/v1/auth/login",
                new Dictionary<string, object> { { "username", StandIn.Username }, { "password", "nope" } });
            Assert.False(wrong.Ok);
            Assert.Equal(401, wrong.StatusCode);
            Assert.Equal("AUTH_INVALID_CREDENTIALS", wrong.ErrorCode);
            Assert.Equal("password", wrong.ErrorField);
            Assert.False(string.IsNullOrEmpty(wrong.ErrorMessage));

            // BaseAddress is a static property changed through reflection, so it is restored in
            // finally; otherwise later tests would keep calling the dead address.
            var address = typeof(ApiClient).GetProperty("BaseAddress");
            object saved = address.GetValue(null);
            try
            {
                // Nothing is expected to listen on loopback port 1, and ApiClient reports the
                // failed connection as IsUnreachable instead of throwing.
                address.SetValue(null, "http://127.0.0.1:1");
                ApiResponse gone = await ApiClient.GetAsync("/api/v1/me/balance");
                Assert.True(gone.IsUnreachable);
                Assert.False(gone.Ok);
            }
            finally
            {
                address.SetValue(null, saved);
            }
        }

        [Fact]
        public void PointsMoney_PlanTotalsRoundUpToTenthsAndSpendToFen()
        {
            // Plan totals round up and show one decimal, e.g. 110 gives "110.0", and 110 minus 100
            // converts to exactly 10.0; spend keeps two decimals, so 1250000 / 500000 = 2.5 shows
            // as "2.50".
            Assert.Equal("110.0", PointsMoney.FormatYuanCeil(110));
            Assert.Equal(10.0m, PointsMoney.ToYuanCeil(110) - PointsMoney.ToYuanCeil(100));
            Assert.Equal("2.50", PointsMoney.FormatYuan(1250000.0 / 500000));
        }
    }
}
