using System;
using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>The user's choice for one model on one card: context label and reasoning level ("off" = off).</summary>
    internal sealed class ModelPreference
    {
        public string Context { get; set; }
        public string Reasoning { get; set; }
    }

    /// <summary>
    /// Per-card model selection (keyed by the card's selection key) in AppPaths.ModelSelection.
    /// Reads and writes share one lock and writes are atomic, like IntegrationStateStore.
    /// </summary>
    internal static class ModelSelectionStore
    {
        private static readonly object Sync = new object();

        /// <summary>One card's saved model selection.</summary>
        private sealed class Record
        {
            public List<string> Unchecked { get; set; }
            public Dictionary<string, ModelPreference> Preferences { get; set; }
            public string Selected { get; set; }
        }

        public static HashSet<string> LoadUnchecked(string key)
        {
            Record record = Get(key);
            return new HashSet<string>(record.Unchecked ?? new List<string>(), StringComparer.Ordinal);
        }

        public static Dictionary<string, ModelPreference> LoadPreferences(string key)
        {
            Record record = Get(key);
            Dictionary<string, ModelPreference> preferences = new Dictionary<string, ModelPreference>(StringComparer.Ordinal);
            if (record.Preferences != null)
            {
                foreach (KeyValuePair<string, ModelPreference> pair in record.Preferences)
                {
                    if (pair.Value != null) preferences[pair.Key] = pair.Value;
                }
            }
            return preferences;
        }

        public static string LoadSelected(string key)
        {
            return Get(key).Selected;
        }

        public static void SaveSelected(string key, string presetId)
        {
            Update(key, record => record.Selected = presetId);
        }

        /// <summary>Replaces the card's unchecked set and preferences; the single selection is kept.</summary>
        public static void SaveAll(string key, HashSet<string> uncheckedIds, Dictionary<string, ModelPreference> preferences)
        {
            Update(key, record =>
            {
                record.Unchecked = uncheckedIds == null ? new List<string>() : new List<string>(uncheckedIds);
                record.Preferences = preferences == null
                    ? new Dictionary<string, ModelPreference>()
                    : new Dictionary<string, ModelPreference>(preferences);
            });
        }

        private static Record Get(string key)
        {
            Record record;
            return Load().TryGetValue(key, out record) && record != null ? record : new Record();
        }

        private static Dictionary<string, Record> Load()
        {
            lock (Sync)
            {
                // A damaged file reads as no saved selection.
                return ModelsJsonDocument.ReadJsonFile<Dictionary<string, Record>>(AppPaths.ModelSelection)
                    ?? new Dictionary<string, Record>();
            }
        }

        private static void Update(string key, Action<Record> change)
        {
            lock (Sync)
            {
                ModelsJsonDocument.UpdateRecord(AppPaths.ModelSelection, key, change);
            }
        }
    }
}
