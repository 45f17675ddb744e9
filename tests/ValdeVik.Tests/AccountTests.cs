using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.Forwarding;
using Xunit;

namespace ValdeVik.Tests
{
    [Collection("Home")]
    public class AccountTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts signed out with no saved
        /// session.
        /// </summary>
        public AccountTests()
        {
            HomeCollection.Reset();
            AccountSession.Clear();
            Assert.NotNull(StandIn.Server);
        }

        [Fact]
        public async Task SignIn_SavesTheSessionAndSignsIn()
        {
            ApiResponse response = await AccountClient.SignInAsync(StandIn.Username, StandIn.Password);
            Assert.True(response.Ok);
            Assert.Equal(StandIn.Username, AccountSession.Username);
            StoredSession saved = SessionStore.Load();
            Assert.Equal(AccountSession.AccessToken, saved.AccessToken);
            Assert.True(saved.ExpiresAtUtc > System.DateTime.UtcNow);
        }

        [Fact]
        public async Task SignIn_WrongPasswordOrUser_GivesTheServersFieldError()
        {
            // A known user with a bad password must fail on the "password" field and must save
            // nothing; an unknown user fails on "username" instead.
            ApiResponse response = await AccountClient.SignInAsync(StandIn.Username, "wrong");
            Assert.Equal("password", response.ErrorField);
            Assert.False(AccountSession.IsAuthenticated);
            Assert.Null(SessionStore.Load());
            Assert.Equal("username", (await AccountClient.SignInAsync("nobody", StandIn.Password)).ErrorField);
        }

        [Fact]
        public async Task RestoreSession_SignsInFromTheSavedSession()
        {
            await AccountClient.SignInAsync(StandIn.Username, StandIn.Password);
            string token = AccountSession.AccessToken;
            AccountSession.Clear();
            Assert.True(AccountClient.RestoreSession());
            Assert.Equal(token, AccountSession.AccessToken);
        }

        [Fact]
        public async Task FetchApiKey_ASavedSessionTheMiddlewareRefuses_IsClearedAndNotRestoredAgain()
        {
            // A token the stand-in never issued, as after the server forgot it or a password change elsewhere.
            SessionStore.Save(new StoredSession { AccessToken = "tok-refused", Username = StandIn.Username, ExpiresAtUtc = System.DateTime.UtcNow.AddDays(1) });
            Assert.True(AccountClient.RestoreSession());
            Assert.False(await AccountClient.FetchApiKeyAsync());
            Assert.False(AccountSession.IsAuthenticated);
            Assert.False(AccountClient.RestoreSession());
        }

        [Fact]
        public async Task FetchApiKey_SetsTheKeyTheForwarderServesWith_OrTheErrorWhenSignedOut()
        {
            // The constructor left the client signed out, so this fetch must fail, record an error
            // and leave no key.
            await AccountClient.FetchApiKeyAsync();
            Assert.NotNull(AccountSession.ApiKeyError);
            Assert.False(AccountSession.HasApiKey);

            await AccountClient.SignInAsync(StandIn.Username, StandIn.Password);
            await AccountClient.FetchApiKeyAsync();
            Assert.Equal(StandIn.Server.BaseUrl, AccountSession.NewApiBaseUrl);
            Assert.Equal(StandIn.Server.State.ApiKey, AccountSession.ApiKey);
            Assert.Null(AccountSession.ApiKeyError);

            // The key the start fetched is what the local forwarder then serves with.
            Assert.True(LocalForwardService.Start());
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:9317/v1/chat/completions")
                {
                    Content = new StringContent("{\"model\":\"m\",\"messages\":[{\"role\":\"user\",\"content\":\"ping from start\"}]}", Encoding.UTF8, "application/json")
                };
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer tss-local");
                using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
                {
                    HttpResponseMessage reply = await http.SendAsync(request);
                    Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
                    Assert.Contains("ping from start", await reply.Content.ReadAsStringAsync());
                }
            }
            finally
            {
                // Stopped in finally so that a failed assertion does not leave the forwarder bound
                // to its port for later tests.
                LocalForwardService.Stop();
            }
        }

        [Fact]
        public async Task Balance_FollowsUsageAndPaidOrders()
        {
            await AccountClient.SignInAsync(StandIn.Username, StandIn.Password);
            // -1 is returned if the reply has no points value.
            int before = (await AccountClient.FetchBalanceAsync()).DataInt("points", -1);
            StandIn.Server.State.Record("balance-test", 250000, 0, 0);
            ApiResponse order = await ApiClient.PostAsync("/api/v1/recharges",
                new Dictionary<string, object> { { "amount_cny_fen", 5000 }, { "channel", "alipay" } }, "k-" + before, AccountSession.AccessToken);
            // The order is not paid yet, so only the usage shows: before - 1.
            Assert.Equal(before - 1, (await AccountClient.FetchBalanceAsync()).DataInt("points", -1));
            // Marking the 5000-fen order paid must add 53 points, so a starting balance of 100
            // goes to 99 and then to 152.
            Assert.True(StandIn.Server.Middleware.MarkPaid(ApiResponse.Text(ApiResponse.Object(order.Data["order"]), "id")));
            Assert.Equal(before - 1 + 53, (await AccountClient.FetchBalanceAsync()).DataInt("points", -1));
        }
    }
}
