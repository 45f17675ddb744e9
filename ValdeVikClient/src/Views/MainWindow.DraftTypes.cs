/*
 * Declares private helper types nested in the main window: a toast style enum, the per-slot model
 * selection state and a usage summary row.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ValdeVik.Client.Services.AgentIntegration;

namespace ValdeVik.Client.Views
{
    /// <summary>
    /// 客户端主窗体
    /// </summary>
    public partial class MainWindow : Window
    {
        private enum ToastKind
        {
            Neutral,
            Success,
            Error,
            Warning,
        }

        /// <summary>模型勾选状态：草稿（未保存）与已保存两份</summary>
        private sealed partial class ModelSelectionSlot
        {
            /// <summary>
            /// All four collections compare model names ordinally, so keys are case-sensitive; the
            /// Draft pair holds unsaved edits and the Saved pair holds the last saved state.
            /// </summary>
            public HashSet<string> DraftUnchecked = new HashSet<string>(StringComparer.Ordinal);
            public Dictionary<string, ModelPreference> DraftPreferences = new Dictionary<string, ModelPreference>(StringComparer.Ordinal);
            public HashSet<string> SavedUnchecked = new HashSet<string>(StringComparer.Ordinal);
            public Dictionary<string, ModelPreference> SavedPreferences = new Dictionary<string, ModelPreference>(StringComparer.Ordinal);
        }

        /// <summary>使用记录中按模型汇总的一行</summary>
        private sealed class TopModelRow
        {
            public string ModelName;
            public long Quota;
            public double Points;
        }
    }
}
