// Stand-in, not the real service: placeholder part of the stand-in program; nothing is served yet.
using System.Net;

namespace ValdeVik.StandIn
{
    internal sealed class Upstream
    {
        private readonly StandInState _state;

        public Upstream(StandInState state) { _state = state; }

        public void Handle(HttpListenerContext context)
        {
            StandInServer.WriteJson(context.Response, 404, new { error = new { message = "not found" } });
        }
    }
}
