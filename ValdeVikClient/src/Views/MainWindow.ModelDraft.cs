/*
 * Manages a per-software model selection that is edited as a draft and saved only on request, plus
 * the recharge dialog that shares this window. Each slot holds a saved snapshot and a separate
 * draft copy. Every edit re-derives the dirty flag by comparing the draft with that snapshot.
 * Leaving with a dirty draft parks the leave action and opens a modal, and its save or discard
 * handler settles the draft before running that action. The catalog parser turns API records into
 * ModelInfo entries with context and reasoning choices, and cleans stored preferences that no
 * longer fit the model. The recharge half resets order state, loads plans from the API and builds
 * one radio card per plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ValdeVik.Client.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Null arguments become empty ordinal collections, and savedSelected is stored as given.
        /// The snapshot is always refreshed, but the draft is rebuilt from it only when the slot is
        /// not dirty.
        /// </summary>
        private void AdoptSavedSelection(
            string softwareKey,
            HashSet<string> savedUnchecked,
            Dictionary<string, ModelPreference> savedPreferences,
            string savedSelected)
        {
            ModelSelectionSlot slot = Slot(softwareKey);
            // 仅刷新磁盘快照；只要存在未提交草稿，界面草稿保持不变（切出再切回不会丢失）。
            slot.SavedUnchecked = savedUnchecked ?? new HashSet<string>(StringComparer.Ordinal);
            slot.SavedPreferences = savedPreferences ?? new Dictionary<string, ModelPreference>(StringComparer.Ordinal);
            slot.SavedSelected = savedSelected;
            // Returning here keeps unsaved edits across a switch away and back, as the comment
            // above says; the new snapshot becomes the baseline they are later compared against.
            if (slot.Dirty)
            {
                return;
            }
            // The draft gets copies rather than the snapshot objects, so editing the draft cannot
            // change the saved baseline.
            slot.DraftUnchecked = new HashSet<string>(slot.SavedUnchecked, StringComparer.Ordinal);
            slot.DraftPreferences = ClonePreferences(slot.SavedPreferences);
            slot.DraftSelected = savedSelected;
        }

        /// <summary>
        /// Recomputes On, Context and Level for every loaded model from the active slot's draft.
        /// Context and Level are first reset to the model defaults and then overridden only by
        /// non-empty preference fields, so a removed preference falls back to the default instead
        /// of keeping a stale value.
        /// </summary>
        private void ApplyPreferencesToModels()
        {
            bool single = _activeSlot.SingleSelect;
            string resolvedSelected = single
                ? ResolveSingleSelection(_activeSlot.DraftSelected)
                : null;
            foreach (ModelInfo model in _models)
            {
                // In single-select mode exactly one model is on: the one whose PresetId equals the
                // resolved selection. Models with an empty PresetId are always off here, while in
                // multi-select mode IsModelChecked treats them as on.
                if (single)
                {
                    model.On = !string.IsNullOrEmpty(model.PresetId)
                        && string.Equals(model.PresetId, resolvedSelected, StringComparison.Ordinal);
                }
                else
                {
                    model.On = IsModelChecked(model.PresetId);
                }
                model.Context = PickDefaultContext(model.Contexts, model.MaxContextTokens);
                model.Level = DefaultReasoningLabel(model);
                ModelPreference pref;
                if (!string.IsNullOrEmpty(model.PresetId) && ModelPreferences.TryGetValue(model.PresetId, out pref) && pref != null)
                {
                    if (!string.IsNullOrEmpty(pref.Context))
                    {
                        model.Context = pref.Context;
                    }
                    if (!string.IsNullOrEmpty(pref.Reasoning))
                    {
                        // The stored value "off" maps to the label "关"; any other value goes
                        // through ReasoningLabel, e.g. a stored raw option is shown by its display
                        // label.
                        model.Level = pref.Reasoning == "off" ? "关" : ReasoningLabel(pref.Reasoning);
                    }
                }
            }
        }

        /// <summary>
        /// 摘要单选：确保当前草稿选项仍在上游列表中；失效则回退到首项。
        /// </summary>
        private string ResolveSingleSelection(string presetId)
        {
            // An ordinal match on a non-empty id keeps the selection. Otherwise the first model
            // with a non-empty PresetId wins, e.g. models "", "a", "b" with presetId "z" give "a".
            // The result is null only when no model has a PresetId.
            if (!string.IsNullOrEmpty(presetId))
            {
                foreach (ModelInfo m in _models)
                {
                    if (string.Equals(m.PresetId, presetId, StringComparison.Ordinal))
                    {
                        return presetId;
                    }
                }
            }
            foreach (ModelInfo m in _models)
            {
                if (!string.IsNullOrEmpty(m.PresetId))
                {
                    return m.PresetId;
                }
            }
            return null;
        }

        private void MarkModelDraftDirty()
        {
            // The flag is recomputed rather than set to true, so changing a value and then
            // changing it back clears the dirty state again.
            ModelDraftDirty = !DraftEqualsBaseline();
        }

        private bool DraftEqualsBaseline()
        {
            // Both sides are resolved before comparing, so a stale saved id that falls back to the
            // same first model counts as unchanged. In this mode the unchecked set is not compared
            // at all.
            if (_activeSlot.SingleSelect)
            {
                string draft = ResolveSingleSelection(_activeSlot.DraftSelected);
                string saved = ResolveSingleSelection(_activeSlot.SavedSelected);
                if (!string.Equals(draft, saved, StringComparison.Ordinal))
                {
                    return false;
                }
                return PreferencesEqual(ModelPreferences, SavedModelPreferences);
            }

            // Set equality without regard to order: equal counts, then every draft id must be in
            // the saved set.
            if (UncheckedPresets.Count != SavedUncheckedPresets.Count)
            {
                return false;
            }
            foreach (string id in UncheckedPresets)
            {
                if (!SavedUncheckedPresets.Contains(id))
                {
                    return false;
                }
            }
            return PreferencesEqual(ModelPreferences, SavedModelPreferences);
        }

        /// <summary>
        /// Two maps are equal when they have the same keys and ordinal-equal Context and Reasoning
        /// for each key. A null saved entry never matches, while a null current entry is compared
        /// as if both fields were null. For example, {a: Context "128K"} against {a: Context
        /// "128K", Reasoning null} is equal, but against {} it differs by count.
        /// </summary>
        private static bool PreferencesEqual(
            Dictionary<string, ModelPreference> current,
            Dictionary<string, ModelPreference> saved)
        {
            if (current.Count != saved.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, ModelPreference> pair in current)
            {
                ModelPreference other;
                if (!saved.TryGetValue(pair.Key, out other) || other == null)
                {
                    return false;
                }
                ModelPreference value = pair.Value;
                if (!string.Equals(value == null ? null : value.Context, other.Context, StringComparison.Ordinal))
                {
                    return false;
                }
                if (!string.Equals(value == null ? null : value.Reasoning, other.Reasoning, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Makes a deep copy with a new ModelPreference per entry, so draft and snapshot never
        /// share objects. This matters because NormalizeStoredPreference edits entries in place.
        /// Null entries are dropped and a null source gives an empty map.
        /// </summary>
        private static Dictionary<string, ModelPreference> ClonePreferences(
            Dictionary<string, ModelPreference> source)
        {
            var clone = new Dictionary<string, ModelPreference>(StringComparer.Ordinal);
            if (source == null)
            {
                return clone;
            }
            foreach (KeyValuePair<string, ModelPreference> pair in source)
            {
                if (pair.Value != null)
                {
                    clone[pair.Key] = new ModelPreference
                    {
                        Context = pair.Value.Context,
                        Reasoning = pair.Value.Reasoning,
                    };
                }
            }
            return clone;
        }

        /// <summary>
        /// Does nothing for a slot with no key. In single-select mode the resolved selection, not
        /// the raw draft value, is persisted and written back to both fields, so a stale id is
        /// replaced by its fallback. The unchecked set and preferences are saved in both modes. The
        /// snapshot then takes copies of the draft, the dirty flag clears and the route map is
        /// resynced.
        /// </summary>
        private void CommitModelDraft()
        {
            ModelSelectionSlot slot = _activeSlot;
            if (string.IsNullOrEmpty(slot.Key))
            {
                return;
            }
            if (slot.SingleSelect)
            {
                string selected = ResolveSingleSelection(slot.DraftSelected);
                ModelSelectionStore.SaveSelected(slot.Key, selected);
                slot.SavedSelected = selected;
                slot.DraftSelected = selected;
            }
            ModelSelectionStore.SaveAll(
                slot.Key,
                slot.DraftUnchecked,
                slot.DraftPreferences);
            slot.SavedUnchecked = new HashSet<string>(slot.DraftUnchecked, StringComparer.Ordinal);
            slot.SavedPreferences = ClonePreferences(slot.DraftPreferences);
            slot.Dirty = false;
            SyncForwardRouteMap();
        }

        /// <summary>
        /// Rebuilds the draft from copies of the snapshot and then reapplies it to the model list
        /// and redraws, so the checkboxes and option labels visibly revert.
        /// </summary>
        private void DiscardModelDraft()
        {
            ModelSelectionSlot slot = _activeSlot;
            slot.DraftUnchecked = new HashSet<string>(slot.SavedUnchecked, StringComparer.Ordinal);
            slot.DraftPreferences = ClonePreferences(slot.SavedPreferences);
            slot.DraftSelected = slot.SavedSelected;
            slot.Dirty = false;
            ApplyPreferencesToModels();
            RenderModels();
            SyncForwardRouteMap();
        }

        /// <summary>
        /// While a leave is already waiting on the modal, further requests return without being
        /// queued, so they are dropped. A clean draft leaves at once. A dirty one stores the action
        /// and opens DraftModal, whose save and discard handlers run it through
        /// CompletePendingLeave.
        /// </summary>
        private void ResolveModelDraftBeforeLeave(Action leave)
        {
            if (_pendingLeaveAction != null)
            {
                return;
            }
            if (!ModelDraftDirty)
            {
                leave();
                return;
            }
            _pendingLeaveAction = leave;
            OpenModal(DraftModal, null);
        }

        /// <summary>
        /// Order matters: the modal closes, the draft is saved, agent integrations are refreshed
        /// without awaiting, and only then does the deferred leave run, after persistence.
        /// </summary>
        private void DraftSave_Click(object sender, RoutedEventArgs e)
        {
            CloseActiveModal();
            CommitModelDraft();
            AgentSwitchUi agentSwitch = CurrentSwitch();
            RefreshAgentIntegrationsAsync(agentSwitch);
            CompletePendingLeave();
        }

        /// <summary>
        /// The draft is restored before the deferred leave runs, so the window does not leave with
        /// unsaved values still shown.
        /// </summary>
        private void DraftDiscard_Click(object sender, RoutedEventArgs e)
        {
            CloseActiveModal();
            DiscardModelDraft();
            CompletePendingLeave();
        }

        /// <summary>
        /// The field is cleared before the action is invoked, so a leave that itself calls
        /// ResolveModelDraftBeforeLeave is not blocked by the pending guard. It does nothing when
        /// no leave is pending.
        /// </summary>
        private void CompletePendingLeave()
        {
            Action leave = _pendingLeaveAction;
            _pendingLeaveAction = null;
            if (leave != null)
            {
                leave();
            }
        }

        /// <summary>
        /// In multi-select mode model.On always follows the click, but only models with a PresetId
        /// are recorded in the unchecked set and mark the draft dirty. Models without one change on
        /// screen only.
        /// </summary>
        private void SetModelChecked(ModelInfo model, bool isChecked)
        {
            if (model == null)
            {
                return;
            }
            if (_activeSlot.SingleSelect)
            {
                SetSingleModelChecked(model, isChecked);
                return;
            }
            model.On = isChecked;
            if (string.IsNullOrEmpty(model.PresetId))
            {
                return;
            }
            if (isChecked)
            {
                UncheckedPresets.Remove(model.PresetId);
            }
            else
            {
                UncheckedPresets.Add(model.PresetId);
            }
            MarkModelDraftDirty();
        }

        /// <summary>
        /// Unchecking the selected item is refused and re-rendered, so its checkbox snaps back. A
        /// model without a PresetId cannot be selected.
        /// </summary>
        private void SetSingleModelChecked(ModelInfo model, bool isChecked)
        {
            if (!isChecked)
            {
                // 摘要仅单选：取消当前项无效，保持已选中的唯一模型。
                RenderModels();
                return;
            }
            if (string.IsNullOrEmpty(model.PresetId))
            {
                RenderModels();
                return;
            }
            // The previous value is the resolved one, so if the draft holds a stale id that falls
            // back to "a", clicking "a" stores "a" without recomputing dirty state, because the
            // effective choice did not change.
            string previous = ResolveSingleSelection(_activeSlot.DraftSelected);
            _activeSlot.DraftSelected = model.PresetId;
            if (!string.Equals(previous, model.PresetId, StringComparison.Ordinal))
            {
                MarkModelDraftDirty();
            }
            // Reapplying moves the On flag from the old model to the new one before the list is
            // drawn again.
            ApplyPreferencesToModels();
            RenderModels();
        }

        /// <summary>
        /// Group "context" sets Context, and any other group sets Level. The preference then keeps
        /// only deviations from the model defaults: a field equal to its default is null, the label
        /// "关" is stored as "off", and other labels map back to raw values through
        /// FindReasoningValue, which yields null for an unknown label.
        /// </summary>
        private void SetModelOption(ModelInfo model, string group, string label)
        {
            if (model == null || string.IsNullOrEmpty(model.PresetId))
            {
                return;
            }
            if (group == "context")
            {
                model.Context = label;
            }
            else
            {
                model.Level = label;
            }
            ModelPreference pref = new ModelPreference
            {
                Context = model.Context == PickDefaultContext(model.Contexts, model.MaxContextTokens)
                    ? null : model.Context,
                Reasoning = model.Level == DefaultReasoningLabel(model)
                    ? null : (model.Level == "关" ? "off" : FindReasoningValue(model, model.Level)),
            };
            // An all-default entry is removed rather than stored empty, so a model returned to its
            // defaults matches a baseline that has no entry for it.
            if (string.IsNullOrEmpty(pref.Context) && string.IsNullOrEmpty(pref.Reasoning))
            {
                ModelPreferences.Remove(model.PresetId);
            }
            else
            {
                ModelPreferences[model.PresetId] = pref;
            }
            MarkModelDraftDirty();
        }

        /// <summary>
        /// Reasoning is shown as "关" when the model lacks reasoning support or has no default
        /// option; otherwise the default option's display label.
        /// </summary>
        private static string DefaultReasoningLabel(ModelInfo model)
        {
            if (!model.SupportsReasoning || string.IsNullOrEmpty(model.DefaultReasoningOption))
            {
                return "关";
            }
            return ReasoningLabel(model.DefaultReasoningOption);
        }

        /// <summary>
        /// Reverse of ReasoningLabel: returns the first raw option whose label equals the given
        /// one, or null when none does.
        /// </summary>
        private static string FindReasoningValue(ModelInfo model, string label)
        {
            if (model == null || model.ReasoningOptions == null)
            {
                return null;
            }
            foreach (string value in model.ReasoningOptions)
            {
                if (string.Equals(ReasoningLabel(value), label, StringComparison.Ordinal))
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Models without a PresetId can never be in the unchecked set, so they always count as
        /// checked.
        /// </summary>
        private bool IsModelChecked(string presetId)
        {
            if (string.IsNullOrEmpty(presetId))
            {
                return true;
            }
            return !UncheckedPresets.Contains(presetId);
        }

        /// <summary>
        /// True only when the value's text parses as boolean true, e.g. "True" or "true". A missing
        /// value, "1" or "yes" gives false.
        /// </summary>
        private static bool ReadCompleteFlag(Dictionary<string, object> data)
        {
            object value = ApiResponse.Value(data, "complete");
            bool result;
            return value != null && bool.TryParse(value.ToString(), out result) && result;
        }

        /// <summary>
        /// A missing or non-array "models" value gives an empty list, and entries that are not
        /// objects are skipped.
        /// </summary>
        private List<ModelInfo> ReadCatalog(Dictionary<string, object> data)
        {
            List<ModelInfo> list = new List<ModelInfo>();
            object[] items = ApiResponse.Array(ApiResponse.Value(data, "models"));
            if (items == null)
            {
                return list;
            }
            foreach (object entry in items)
            {
                Dictionary<string, object> record = ApiResponse.Object(entry);
                if (record != null)
                {
                    list.Add(ParseModel(record));
                }
            }
            return list;
        }

        /// <summary>
        /// Missing text fields become empty strings, and both Id and Name come from "name".
        /// Multimodal and SupportsImages both read the "image" capability.
        /// </summary>
        private ModelInfo ParseModel(Dictionary<string, object> record)
        {
            string name = ApiResponse.Text(record, "name") ?? string.Empty;
            string presetId = ApiResponse.Text(record, "id") ?? string.Empty;
            Dictionary<string, object> capabilities = ApiResponse.Object(ApiResponse.Value(record, "capabilities"));
            string[] reasoningOptions = SortReasoningOptions(ReadStrings(ApiResponse.Value(record, "reasoning_options")));
            bool supportsReasoning = capabilities != null && ReadBool(capabilities, "reasoning");
            long maxContext = ReadLong(ApiResponse.Value(record, "max_context_tokens"));
            long maxOutput = ReadLong(ApiResponse.Value(record, "max_output_tokens"));
            List<ModelTag> tags = ParseTags(ApiResponse.Value(record, "tags"));
            string preferredReasoning = ApiResponse.Text(record, "default_reasoning_option") ?? string.Empty;
            // Turning reasoning off is always allowed when the model does not support reasoning,
            // so such models always get "关" as a thinking choice.
            bool allowReasoningOff = !supportsReasoning || ReadBool(record, "allow_reasoning_off");
            string[] contexts = BuildContextOptions(maxContext);
            List<string> thinking = new List<string>();
            // The thinking list puts "关" first when off is allowed, then one label per sorted
            // option, with duplicate labels skipped.
            if (allowReasoningOff)
            {
                thinking.Add("关");
            }
            if (supportsReasoning)
            {
                foreach (string option in reasoningOptions)
                {
                    string label = ReasoningLabel(option);
                    if (!thinking.Contains(label))
                    {
                        thinking.Add(label);
                    }
                }
            }
            string defaultContext = PickDefaultContext(contexts, maxContext);
            // Same fallback as DefaultReasoningValue, shown as a label; models without reasoning
            // or without options default to "关".
            string defaultReasoning = supportsReasoning && reasoningOptions.Length > 0
                ? ReasoningLabel(DefaultReasoningValue(reasoningOptions, preferredReasoning)) : "关";
            // Besides returning the draft preference, this call cleans the matching entries in
            // both the saved and draft maps and may remove them.
            ModelPreference pref = GetValidPreference(
                presetId, contexts, thinking.ToArray(), reasoningOptions, supportsReasoning);
            return new ModelInfo
            {
                Id = name,
                Name = name,
                PresetId = presetId,
                RouteName = ApiResponse.Text(record, "route_name") ?? string.Empty,
                Vendor = ApiResponse.Text(record, "vendor") ?? string.Empty,
                Price = ApiResponse.Text(record, "price_label") ?? string.Empty,
                Description = ApiResponse.Text(record, "description") ?? string.Empty,
                Intro = ApiResponse.Text(record, "intro") ?? string.Empty,
                Tags = tags,
                Contexts = contexts,
                Thinking = thinking.ToArray(),
                Context = pref != null && !string.IsNullOrEmpty(pref.Context) ? pref.Context : defaultContext,
                Level = pref != null && !string.IsNullOrEmpty(pref.Reasoning)
                    ? (pref.Reasoning == "off" ? "关" : ReasoningLabel(pref.Reasoning))
                    : defaultReasoning,
                Multimodal = capabilities != null && ReadBool(capabilities, "image"),
                On = IsModelChecked(presetId),
                MaxContextTokens = maxContext,
                MaxOutputTokens = maxOutput,
                SupportsToolCall = capabilities != null && ReadBool(capabilities, "tools"),
                SupportsImages = capabilities != null && ReadBool(capabilities, "image"),
                SupportsReasoning = supportsReasoning,
                ReasoningOptions = reasoningOptions,
                DefaultReasoningOption = supportsReasoning && reasoningOptions.Length > 0
                    ? DefaultReasoningValue(reasoningOptions, preferredReasoning) : string.Empty,
                AllowReasoningOff = allowReasoningOff,
                WireProtocols = ReadStrings(ApiResponse.Value(record, "wire_protocols")),
                DefaultReasoning = supportsReasoning && reasoningOptions.Length > 0
                    ? DefaultReasoningValue(reasoningOptions, preferredReasoning) : null,
            };
        }

        /// <summary>
        /// Returns the preferred value only when it is an exact entry of options; otherwise the
        /// first option. For example, options "low","high" with preferred "max" give "low". Returns
        /// empty for no options.
        /// </summary>
        private static string DefaultReasoningValue(string[] options, string preferred)
        {
            if (options == null || options.Length == 0)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(preferred) && Array.IndexOf(options, preferred) >= 0)
            {
                return preferred;
            }
            return options[0];
        }

        /// <summary>
        /// Options that appear in ReasoningOrder come first in that order, then the others in their
        /// received order. The inner break keeps a repeated ranked value once, but repeated
        /// unranked values are kept. Null gives an empty array, and a single option is returned as
        /// the same array.
        /// </summary>
        private static string[] SortReasoningOptions(string[] options)
        {
            if (options == null || options.Length <= 1)
            {
                return options ?? new string[0];
            }
            List<string> sorted = new List<string>(options.Length);
            foreach (string rank in ReasoningOrder)
            {
                foreach (string value in options)
                {
                    if (string.Equals(value, rank, StringComparison.Ordinal))
                    {
                        sorted.Add(value);
                        break;
                    }
                }
            }
            foreach (string value in options)
            {
                if (Array.IndexOf(ReasoningOrder, value) < 0)
                {
                    sorted.Add(value);
                }
            }
            return sorted.ToArray();
        }

        /// <summary>
        /// Tags without a name are skipped, non-object entries are ignored, and a missing color
        /// becomes an empty string.
        /// </summary>
        private static List<ModelTag> ParseTags(object value)
        {
            List<ModelTag> tags = new List<ModelTag>();
            object[] items = ApiResponse.Array(value);
            if (items == null)
            {
                return tags;
            }
            foreach (object entry in items)
            {
                Dictionary<string, object> record = ApiResponse.Object(entry);
                if (record == null)
                {
                    continue;
                }
                string name = ApiResponse.Text(record, "name");
                if (!string.IsNullOrEmpty(name))
                {
                    tags.Add(new ModelTag { Name = name, Color = ApiResponse.Text(record, "color") ?? string.Empty });
                }
            }
            return tags;
        }

        /// <summary>
        /// Adds the label of each preset token count up to the maximum, in preset order. The
        /// maximum's own label is appended unless it is empty (max ≤ 0), equals a preset count or
        /// is already listed. For example, a max of 200000 that is not a preset adds "200K" at the
        /// end.
        /// </summary>
        private static string[] BuildContextOptions(long maxTokens)
        {
            List<string> options = new List<string>();
            for (int index = 0; index < ContextPresetTokens.Length; index++)
            {
                if (ContextPresetTokens[index] <= maxTokens)
                {
                    options.Add(ContextPresetLabels[index]);
                }
            }
            string maxLabel = FormatTokenLabel(maxTokens);
            if (maxLabel.Length > 0 && Array.IndexOf(ContextPresetTokens, maxTokens) < 0 && !options.Contains(maxLabel))
            {
                options.Add(maxLabel);
            }
            return options.ToArray();
        }

        /// <summary>
        /// Prefers the label of DefaultContextTokens when the model reaches it and that label is
        /// offered; otherwise the last entry of the list. An empty list gives an empty string.
        /// </summary>
        private static string PickDefaultContext(string[] contexts, long maxTokens)
        {
            if (contexts.Length == 0)
            {
                return string.Empty;
            }
            string desired = FormatTokenLabel(DefaultContextTokens);
            if (maxTokens >= DefaultContextTokens && Array.IndexOf(contexts, desired) >= 0)
            {
                return desired;
            }
            return contexts[contexts.Length - 1];
        }

        /// <summary>
        /// Binary multiples are tried first: 131072 gives "128K", 1048576 gives "1M", and 1572864
        /// gives "1536K" because 1536 is not a whole multiple of 1024. Decimal forms follow:
        /// 1000000 gives "1M" and 200000 gives "200K". Any other count prints as digits, and values
        /// ≤ 0 give empty.
        /// </summary>
        private static string FormatTokenLabel(long tokens)
        {
            if (tokens <= 0)
            {
                return string.Empty;
            }
            if (tokens % 1024 == 0)
            {
                long value = tokens / 1024;
                if (value % 1024 != 0)
                {
                    return value + "K";
                }
                return (value / 1024) + "M";
            }
            if (tokens % 1000000 == 0)
            {
                return (tokens / 1000000) + "M";
            }
            if (tokens % 1000 == 0)
            {
                return (tokens / 1000) + "K";
            }
            return tokens.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Empty ids have no stored preference. The saved map is cleaned the same way as the draft,
        /// so draft-versus-baseline comparisons are not thrown off by entries cleaned on one side
        /// only. Only the draft entry is returned.
        /// </summary>
        private ModelPreference GetValidPreference(
            string presetId,
            string[] contexts,
            string[] thinking,
            string[] reasoning,
            bool supportsReasoning)
        {
            if (string.IsNullOrEmpty(presetId))
            {
                return null;
            }
            NormalizeStoredPreference(SavedModelPreferences, presetId, contexts, thinking, reasoning, supportsReasoning);
            return NormalizeStoredPreference(ModelPreferences, presetId, contexts, thinking, reasoning, supportsReasoning);
        }

        /// <summary>
        /// Edits the stored entry in place. A context not in the list is cleared. A reasoning value
        /// other than "off" is cleared when the model lacks reasoning or the value is not among its
        /// raw options. "off" is cleared when "关" is not a thinking choice. For example, {Context
        /// "1M", Reasoning "off"} on a model offering only "128K" with off disallowed loses both
        /// fields, is removed and gives null.
        /// </summary>
        private static ModelPreference NormalizeStoredPreference(
            Dictionary<string, ModelPreference> source,
            string presetId,
            string[] contexts,
            string[] thinking,
            string[] reasoning,
            bool supportsReasoning)
        {
            ModelPreference pref;
            if (source == null || !source.TryGetValue(presetId, out pref) || pref == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(pref.Context) && Array.IndexOf(contexts, pref.Context) < 0)
            {
                pref.Context = null;
            }
            if (!string.IsNullOrEmpty(pref.Reasoning) && pref.Reasoning != "off"
                && (!supportsReasoning || Array.IndexOf(reasoning, pref.Reasoning) < 0))
            {
                pref.Reasoning = null;
            }
            if (pref.Reasoning == "off" && Array.IndexOf(thinking, "关") < 0)
            {
                pref.Reasoning = null;
            }
            if (string.IsNullOrEmpty(pref.Context) && string.IsNullOrEmpty(pref.Reasoning))
            {
                source.Remove(presetId);
                return null;
            }
            return pref;
        }

        /// <summary>
        /// Unmapped values are shown as they are, and null shows as an empty string.
        /// </summary>
        private static string ReasoningLabel(string value)
        {
            string label;
            return value != null && ReasoningLabels.TryGetValue(value, out label) ? label : value ?? string.Empty;
        }

        /// <summary>
        /// A missing array gives an empty array. Null items are skipped, and the rest are converted
        /// with ToString.
        /// </summary>
        private static string[] ReadStrings(object value)
        {
            object[] items = ApiResponse.Array(value);
            if (items == null)
            {
                return new string[0];
            }
            List<string> values = new List<string>(items.Length);
            foreach (object entry in items)
            {
                if (entry != null)
                {
                    values.Add(entry.ToString());
                }
            }
            return values.ToArray();
        }

        /// <summary>
        /// A missing key or text that does not parse as a boolean counts as false.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> source, string key)
        {
            object value = ApiResponse.Value(source, key);
            if (value == null)
            {
                return false;
            }
            bool result;
            return bool.TryParse(value.ToString(), out result) && result;
        }

        /// <summary>
        /// Parses with invariant culture as an integer. A missing value, fractional text such as
        /// "128000.5", or text out of range gives 0.
        /// </summary>
        private static long ReadLong(object value)
        {
            if (value == null)
            {
                return 0;
            }
            long result;
            return long.TryParse(value.ToString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Remembers whether the panel was collapsed, and so auto-expanded here, then resets state,
        /// opens the modal, clears the loaded flag so plans are fetched again on each open, and
        /// starts the load without awaiting it.
        /// </summary>
        private void RechargeOpen_Click(object sender, RoutedEventArgs e)
        {
            _rechargeAutoExpanded = !PanelToggle.IsChecked.GetValueOrDefault();
            if (_rechargeAutoExpanded)
            {
                SetPanelExpanded(true);
            }
            ResetRecharge();
            OpenModal(RechargeModal, BtnRechargeOpen);
            _plansLoaded = false;
            LoadRechargePlansAsync();
        }

        /// <summary>
        /// Stops the poll timer and reports a pending order as cancelled before clearing it. All
        /// order counters and flags are then zeroed, the attempt counter is increased, and a fresh
        /// idempotency key is made: 32 hex digits without dashes in the "N" format.
        /// </summary>
        private void ResetRecharge()
        {
            StopRechargeTimer();
            ReportOrderCancel(_currentOrder);
            _currentOrder = null;
            _orderTicks = 0;
            _orderChecks = 0;
            _orderPolling = false;
            _orderChecking = false;
            _orderBusy = false;
            _payAttempt++;
            _orderIdempotencyKey = Guid.NewGuid().ToString("N");
            SelectDefaultPlan();
            ShowRechargeStep("select");
        }

        /// <summary>
        /// Only a pending order with an id is reported. The post runs on a background task that is
        /// not awaited, so closing proceeds at once, and any exception is swallowed as the inner
        /// comment notes.
        /// </summary>
        private void ReportOrderCancel(RechargeOrder order)
        {
            if (order == null || order.Status != OrderPending || string.IsNullOrEmpty(order.Id))
            {
                return;
            }
            string path = "/api/v1/recharges/" + order.Id + "/cancel";
            Task.Run(async () =>
            {
                try
                {
                    await ApiClient.PostAsync(path, new Dictionary<string, object>(), null, AccountSession.AccessToken);
                }
                catch (Exception)
                {
                    // 取消上报失败不影响本地关闭
                }
            });
        }

        /// <summary>
        /// For the names "select", "qr", "ok" and "fail" exactly one panel is shown; any other name
        /// hides all four. The card is wider only for the QR step. Any step other than "qr" stops
        /// the poll timer and re-enables the cancel button.
        /// </summary>
        private void ShowRechargeStep(string step)
        {
            StepSelect.Visibility = step == "select" ? Visibility.Visible : Visibility.Collapsed;
            StepQr.Visibility = step == "qr" ? Visibility.Visible : Visibility.Collapsed;
            StepOk.Visibility = step == "ok" ? Visibility.Visible : Visibility.Collapsed;
            StepFail.Visibility = step == "fail" ? Visibility.Visible : Visibility.Collapsed;
            RcModalCard.Width = step == "qr" ? QrCardWidth : RechargeCardWidth;
            if (step != "qr")
            {
                StopRechargeTimer();
                BtnCancelOrder.IsEnabled = true;
            }
        }

        /// <summary>
        /// The field is nulled after stopping, so repeated calls do nothing.
        /// </summary>
        private void StopRechargeTimer()
        {
            if (_rechargeTimer != null)
            {
                _rechargeTimer.Stop();
                _rechargeTimer = null;
            }
        }

        /// <summary>
        /// Returns at once while plans are loaded or a load is running. The finally block clears
        /// the loading flag on every path, including failures and exceptions.
        /// </summary>
        private async Task LoadRechargePlansAsync()
        {
            if (_plansLoaded || _plansLoading)
            {
                return;
            }
            _plansLoading = true;
            try
            {
                ApiResponse response = await ApiClient.GetAsync("/api/v1/recharge-plans", AccountSession.AccessToken);
                // A null or non-OK response shows the error before the cached plans are touched.
                if (response == null || !response.Ok)
                {
                    ShowPlanLoadFailure(response);
                    return;
                }
                // Invalid plans are dropped by ParsePlan. The payment flag is read even when no
                // plan survives, and an empty result is treated as a failure with the generic
                // message.
                _plans.Clear();
                object[] items = ApiResponse.Array(ApiResponse.Value(response.Data, "plans")) ?? new object[0];
                foreach (object entry in items)
                {
                    RechargePlan plan = ParsePlan(ApiResponse.Object(entry));
                    if (plan != null)
                    {
                        _plans.Add(plan);
                    }
                }
                _paymentReady = ApiBool(response.Data, "payment_ready");
                if (_plans.Count == 0)
                {
                    ShowPlanLoadFailure(null);
                    return;
                }
                _plansLoaded = true;
                BuildPlanCards();
                // Plans are still shown when payment is not ready; only a warning toast is added.
                if (!_paymentReady)
                {
                    Notify(ToastKind.Warning, "支付通道尚未配置，暂时无法充值");
                }
            }
            finally
            {
                _plansLoading = false;
            }
        }

        /// <summary>
        /// Calls made off the UI thread are re-run on it through a blocking Dispatcher.Invoke. The
        /// failure path clears the cards and the selection and resets the loaded flag, so the next
        /// open retries.
        /// </summary>
        private void ShowPlanLoadFailure(ApiResponse response)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ShowPlanLoadFailure(response)));
                return;
            }
            _plansLoaded = false;
            PlanList.Children.Clear();
            _planCards.Clear();
            _selectedPlan = null;
            PaintPlanCards();
            // The generic message is used both when there is no response and when the response has
            // an empty error message.
            string message = response == null ? "暂时无法获取充值套餐，请稍后重试。"
                : (string.IsNullOrEmpty(response.ErrorMessage) ? "暂时无法获取充值套餐，请稍后重试。" : response.ErrorMessage);
            Notify(ToastKind.Error, message);
        }

        /// <summary>
        /// Plans with a non-positive price in fen or non-positive total points are rejected. A
        /// missing display price is built from fen with invariant formatting, e.g. 990 fen gives
        /// "9.90".
        /// </summary>
        private static RechargePlan ParsePlan(Dictionary<string, object> source)
        {
            if (source == null)
            {
                return null;
            }
            var plan = new RechargePlan
            {
                AmountCNYFen = ApiResponse.Int(source, "amount_cny_fen", 0),
                AmountCNY = ApiResponse.Text(source, "amount_cny"),
                BasePoints = ApiResponse.Int(source, "base_points", 0),
                BonusPoints = ApiResponse.Int(source, "bonus_points", 0),
                TotalPoints = ApiResponse.Int(source, "total_points", 0),
            };
            if (plan.AmountCNYFen <= 0 || plan.TotalPoints <= 0)
            {
                return null;
            }
            if (string.IsNullOrEmpty(plan.AmountCNY))
            {
                plan.AmountCNY = ((decimal)plan.AmountCNYFen / 100).ToString("0.00", CultureInfo.InvariantCulture);
            }
            return plan;
        }

        /// <summary>
        /// Needs a non-empty plan list, because the first plan and card are indexed directly;
        /// LoadRechargePlansAsync checks the count before calling. BuildPlanCard adds exactly one
        /// entry to _planCards per plan, so card and plan indexes match.
        /// </summary>
        private void BuildPlanCards()
        {
            PlanList.Children.Clear();
            _planCards.Clear();
            for (int index = 0; index < _plans.Count; index++)
            {
                RadioButton card = BuildPlanCard(_plans[index], index > 0);
                PlanList.Children.Add(card);
            }
            _selectedPlan = _plans[0];
            _planCards[0].Card.IsChecked = true;
            PaintPlanCards();
        }

        /// <summary>
        /// The card has three columns: the total, an optional breakdown, and the price. The
        /// breakdown is created only when there are bonus points, so refs.Breakdown stays null
        /// otherwise. Every card but the first gets a 6-unit top margin, and Tag carries the plan
        /// object.
        /// </summary>
        private RadioButton BuildPlanCard(RechargePlan plan, bool spaced)
        {
            var card = new RadioButton
            {
                Style = (Style)FindResource("PlanOptionButton"),
                GroupName = "PlanGroup",
                Margin = spaced ? new Thickness(0, 6, 0, 0) : new Thickness(0),
                Tag = plan,
            };
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var totalNumber = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Top,
                LineHeight = 27,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            PlanCardRefs refs = new PlanCardRefs { Card = card, Total = totalNumber };
            Grid.SetColumn(totalNumber, 0);
            content.Children.Add(totalNumber);
            if (plan.BonusPoints > 0)
            {
                refs.Breakdown = new TextBlock
                {
                    FontSize = 13,
                    Margin = new Thickness(10, 9.06, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = _mutedBrush,
                    LineHeight = 18,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                Grid.SetColumn(refs.Breakdown, 1);
                content.Children.Add(refs.Breakdown);
            }
            var amount = new TextBlock
            {
                Text = "¥" + plan.AmountCNY,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5.9, 0, 0),
                LineHeight = 21,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            Grid.SetColumn(amount, 2);
            content.Children.Add(amount);
            refs.Amount = amount;
            // The Checked handler is attached after the content is built, and the text is filled
            // in before the refs are added to _planCards.
            card.Content = content;
            card.Checked += Plan_Checked;
            ApplyPlanCardText(refs, plan);
            _planCards.Add(refs);
            return card;
        }
    }
}
