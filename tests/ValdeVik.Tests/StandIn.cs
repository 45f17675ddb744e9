using System;
using ValdeVik.StandIn;

namespace ValdeVik.Tests
{
    /// <summary>
    /// The stand-in middleware and upstream, started once per test process on the port that
    /// test.runsettings hands the client through TSS_MIDDLEWARE_BASE_URL.
    /// </summary>
    internal static class StandIn
    {
        public const string Username = "alice";
        public const string Password = "secret-pw";

        private static readonly Lazy<StandInServer> Instance = new Lazy<StandInServer>(() =>
        {
            var server = new StandInServer(new Uri(Environment.GetEnvironmentVariable("TSS_MIDDLEWARE_BASE_URL")).Port, Username, Password);
            server.Start();
            return server;
        });

        public static StandInServer Server => Instance.Value;
    }
}
