using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// The outcome of one Apply, Revert or PurgeAll. Error is set only on failure; RemovedIds lists
    /// the ids the tool took out of its config, which the coordinator drops from ownership and the
    /// start-up purge reports.
    /// </summary>
    internal sealed class AgentApplyResult
    {
        private AgentApplyResult(bool ok, string error, List<string> removedIds)
        {
            Ok = ok;
            Error = error;
            RemovedIds = removedIds ?? new List<string>();
        }

        public bool Ok { get; private set; }
        public string Error { get; private set; }
        public List<string> RemovedIds { get; private set; }

        public static AgentApplyResult Failure(string error)
        {
            return new AgentApplyResult(false, error, null);
        }

        /// <summary>
        /// ids are the ids this call wrote or touched; the coordinator records ownership from the
        /// models it passed in, so they are not kept, and nothing is reported removed.
        /// </summary>
        public static AgentApplyResult Success(List<string> ids)
        {
            return Success(ids, null);
        }

        public static AgentApplyResult Success(List<string> ids, List<string> removedIds)
        {
            return new AgentApplyResult(true, null, removedIds);
        }
    }
}
