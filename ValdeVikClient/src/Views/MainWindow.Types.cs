/*
 * Holds the main window's fixed lookup tables (context-size presets, reasoning levels, model
 * colours, ad timing windows) and the nested data types it works with. These types cover agent
 * switches, recharge plans and orders, the model catalog, daily usage and chart series, and model
 * selection. They are plain holders with public fields; only RechargeOrder adds logic, two status
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ValdeVik.Client.Services.AgentIntegration;

namespace ValdeVik.Client.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parallel arrays matched by index: 128000 pairs with "128K" and 1000000 with "1M", so
        /// both must keep the same length and order.
        /// </summary>
        private static readonly long[] ContextPresetTokens = { 128000, 256000, 300000, 600000, 1000000 };
        private static readonly string[] ContextPresetLabels = { "128K", "256K", "300K", "600K", "1M" };
        /// <summary>
        /// Maps each reasoning-level key to its display label; the same five keys appear in
        /// ReasoningOrder.
        /// </summary>
        private static readonly Dictionary<string, string> ReasoningLabels = new Dictionary<string, string>
        {
            { "low", "低" },
            { "medium", "中" },
            { "high", "高" },
            { "xhigh", "超高" },
            { "max", "极致" },
        };
        /// <summary>
        /// Ranks the reasoning keys from lowest to highest, which a dictionary cannot do because it
        /// has no ordering of its own.
        /// </summary>
        private static readonly string[] ReasoningOrder = { "low", "medium", "high", "xhigh", "max" };
        private static readonly TimeSpan AdConfigReuseWindow = TimeSpan.FromSeconds(180);
        private static readonly TimeSpan AdRetryWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Links an agent card's position to its ring border.
        /// </summary>
        private sealed class AgentCardUi
        {
            public int Index;
            public Border Ring;
        }

        /// <summary>
        /// Ties one agent switch's label and selection key to its toggle, hint, dot and mark
        /// controls. HintText and HintTextOn are separate fields, so the hint can show different
        /// text when the switch is on.
        /// </summary>
        private sealed class AgentSwitchUi
        {
            public string Label;
            public string SelectionKey;
            public int PageIndex;
            public bool SingleSelect;
            public ToggleButton Toggle;
            public bool LaunchOnly;
            public TextBlock Hint;
            public string HintText;
            public string HintTextOn;
            public Ellipse Dot;
            public TextBlock Mark;
            /// <summary>
            /// Starts as an empty list, so targets can be added without first checking for null.
            /// </summary>
            public List<AgentTarget> Targets = new List<AgentTarget>();
        }

        private sealed class AgentTarget
        {
            public IAgentTool Tool;
            public AgentInstallInfo Install;
        }

        /// <summary>
        /// Its flags are independent booleans, and nothing here stops Handled, Enabled and Failed
        /// from being set in any combination.
        /// </summary>
        private sealed class StartupSyncOutcome
        {
            public AgentSwitchUi Ui;
            public bool Handled;
            public bool Enabled;
            public bool Failed;
            public string Message;
        }

        /// <summary>
        /// Two separate counters, so a refresh can report how many switches it affected and how
        /// many failed.
        /// </summary>
        private sealed class RefreshSyncOutcome
        {
            public int Affected;
            public int Failures;
        }
        /// <summary>
        /// Twelve hex colour strings.
        /// </summary>
        private static readonly string[] ModelPalette =
        {
            "#3977F6", "#FF9F1C", "#2CB67D", "#A855F7", "#F05275", "#06B6D4",
            "#B77945", "#8A9A2B", "#94A3B8", "#FACC15", "#FF7A59", "#0D9488",
        };

        private sealed class RechargePlan
        {
            /// <summary>
            /// The price is kept twice: as an integer count of fen, where 100 fen make one yuan,
            /// and as a display string. No code here derives TotalPoints from BasePoints and
            /// BonusPoints.
            /// </summary>
            public int AmountCNYFen;
            public string AmountCNY;
            public int BasePoints;
            public int BonusPoints;
            public int TotalPoints;
        }

        private sealed class PlanCardRefs
        {
            public RadioButton Card;
            public TextBlock Total;
            public TextBlock Breakdown;
            public TextBlock Amount;
        }

        private sealed class RechargeOrder
        {
            public string Id;
            public string Status;
            public string Channel;
            public int AmountCNYFen;
            public string AmountCNY;
            public int TotalPoints;
            public string QrContent;
            public DateTime ExpiresAtUtc;
            public DateTime CreatedAtUtc;

            /// <summary>
            /// A status that matches none of these five constants leaves both Paid and Closed
            /// false, so an order can be neither paid nor closed.
            /// </summary>
            public bool Paid => Status == OrderPaidPendingCredit || Status == OrderCredited;
            public bool Closed => Status == OrderCanceled || Status == OrderExpired || Status == OrderFailed;
        }

        private sealed class ModelInfo
        {
            public string Id;
            public string Name;
            public string PresetId;
            public string RouteName;
            public string Vendor;
            public string Price;
            public string Description;
            public string Intro;
            public string[] Contexts;
            public string[] Thinking;
            public string Context;
            public string Level;
            public List<ModelTag> Tags = new List<ModelTag>();
            public bool Multimodal;
            public bool On;
            public long MaxContextTokens;
            public long MaxOutputTokens;
            public bool SupportsToolCall;
            public bool SupportsImages;
            public bool SupportsReasoning;
            public string[] ReasoningOptions;
            public string DefaultReasoningOption;
            public bool AllowReasoningOff;
            public string[] WireProtocols;
            public string DefaultReasoning;
        }

        private sealed class ModelTag
        {
            public string Name;
            public string Color;
        }
        private sealed class UsageRecord
        {
            public string DateLabel;
            public string FullDate;
            public bool HasData;
            public int Requests;
            public long InputTokens;
            public long CacheHits;
            public long OutputTokens;
            /// <summary>
            /// Uses ordinal comparison, so model keys that differ only in case count as separate
            /// entries.
            /// </summary>
            public Dictionary<string, long> ModelQuota = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        private sealed class ChartSeries
        {
            public string Key;
            public string Name;
            public Brush Brush;
            public string Axis;
            public string Dash;
            /// <summary>
            /// Pulls the plotted number out of one day's record; for example, a requests series
            /// could return the record's Requests value.
            /// </summary>
            public Func<UsageRecord, double> Value;
        }

        private sealed partial class ModelSelectionSlot
        {
            /// <summary>
            /// Keeps the draft choice apart from the saved one. Dirty is a stored flag, not a
            /// comparison of the two fields, so it must be kept in step with them.
            /// </summary>
            public string Key;
            public bool SingleSelect;
            public string DraftSelected;
            public string SavedSelected;
            public bool Dirty;
        }
    }
}
