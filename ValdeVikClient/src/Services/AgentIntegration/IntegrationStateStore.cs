using System;
using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>One tool's integration state: on or off, the ids we wrote, and the values we replaced.</summary>
    internal sealed class IntegrationRecord
    {
        public bool Enabled { get; set; }
        public List<string> OwnedIds { get; set; } = new List<string>();
        public Dictionary<string, string> Backup { get; set; }
    }

    /// <summary>
    /// Per-tool integration state in AppPaths.IntegrationState. Called from worker threads and on
    /// every forwarded request, so reads and writes share one lock and writes are atomic.
    /// </summary>
    internal static class IntegrationStateStore
    {
        private static readonly object Sync = new object();

        public static Dictionary<string, IntegrationRecord> Load()
        {
            lock (Sync)
            {
                // A damaged file reads as no state at all.
                Dictionary<string, IntegrationRecord> states =
                    ModelsJsonDocument.ReadJsonFile<Dictionary<string, IntegrationRecord>>(AppPaths.IntegrationState)
                    ?? new Dictionary<string, IntegrationRecord>();
                foreach (IntegrationRecord record in states.Values)
                {
                    if (record != null && record.OwnedIds == null) record.OwnedIds = new List<string>();
                }
                return states;
            }
        }

        public static IntegrationRecord Get(string key)
        {
            IntegrationRecord record;
            return Load().TryGetValue(key, out record) && record != null ? record : new IntegrationRecord();
        }

        public static void Save(string key, bool enabled, List<string> ownedIds)
        {
            Update(key, record =>
            {
                record.Enabled = enabled;
                record.OwnedIds = ownedIds ?? new List<string>();
            });
        }

        public static void SaveBackup(string key, Dictionary<string, string> backup)
        {
            Update(key, record => record.Backup = backup);
        }

        private static void Update(string key, Action<IntegrationRecord> change)
        {
            lock (Sync)
            {
                ModelsJsonDocument.UpdateRecord(AppPaths.IntegrationState, key, change);
            }
        }
    }
}
