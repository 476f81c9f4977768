/*
 * Nested data types for WarehouseProcessor: a partial perf telemetry window of counters, timings,
 * ping and byte rates, and small state records for pending labels, stock, board and stats
 * controls, target progress, delivery notices and board visits. Most records with constructors are
 * immutable, while the control, visit and telemetry types expose setters for in-place updates.
 */
using System;
using System.Collections.Generic;
using ServersideQoL;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<global::Sign>>
    {
        #region Perf telemetry types

        private sealed partial class PerfWindow
        {
            public long TransferMs { get; set; }
            /// <summary>
            /// Both quality minimums start at 1 rather than zero, so a fresh window holds 1 here
            /// while every other numeric member holds zero.
            /// </summary>
            public float LocalQualityMinimum { get; set; } = 1f;
            public float RemoteQualityMinimum { get; set; } = 1f;
            public int Containers { get; set; }
            public int Signs { get; set; }
            public int Stores { get; set; }
            public int InventoryReads { get; set; }
            public int Peers { get; set; }
            public int PingAverage { get; set; }
            public int PingMaximum { get; set; }
            public float OutBytesPerSecond { get; set; }
            public float InBytesPerSecond { get; set; }
        }
        #endregion

        #region State types

        /// <summary>
        /// Pairs an item type with a timestamp; both are fixed at construction.
        /// </summary>
        private sealed class PendingLabel
        {
            public PendingLabel(string itemType, DateTime since) { ItemType = itemType; Since = since; }
            public string ItemType { get; }
            public DateTime Since { get; }
        }

        private sealed class StockEntry
        {
            public StockEntry(string token, string name, int amount) { Token = token; Name = name; Amount = amount; }
            public string Token { get; }
            public string Name { get; }
            public int Amount { get; }
        }

        private sealed class BoardControl
        {
            public string Prefix { get; set; }
            /// <summary>
            /// Nullable, so an unset page is distinct from page zero; ChangedAt below is a plain
            /// DateTime and defaults to DateTime.MinValue.
            /// </summary>
            public int? Page { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        private sealed class StatsControl
        {
            /// <summary>
            /// Days and Page are nullable for the same reason, letting an unset value be told apart
            /// from zero.
            /// </summary>
            public int? Days { get; set; }
            public int? Page { get; set; }
            public DateTime ChangedAt { get; set; }
        }

        private sealed class TargetStatus
        {
            public TargetStatus(string name, int current, int target) { Name = name; Current = current; Target = target; }
            public string Name { get; }
            public int Current { get; }
            public int Target { get; }
        }

        private sealed class DeliveryNotice
        {
            /// <summary>
            /// Keeps the passed dictionary reference itself, so later changes to that dictionary
            /// show through Items.
            /// </summary>
            public DeliveryNotice(Dictionary<string, int> items, DateTime until) { Items = items; Until = until; }
            public Dictionary<string, int> Items { get; }
            public DateTime Until { get; }
        }

        private sealed class BoardVisitState
        {
            public bool Awake { get; set; }
            /// <summary>
            /// Compares keys with OrdinalIgnoreCase, so names differing only in letter case share
            /// one baseline entry.
            /// </summary>
            public Dictionary<string, StockEntry> Baseline { get; set; } = new Dictionary<string, StockEntry>(StringComparer.OrdinalIgnoreCase);
            public DateTime SummaryUntil { get; set; }
            public List<StockChange> Changes { get; set; } = new List<StockChange>();
        }

        private sealed class StockChange
        {
            public StockChange(string name, int amount) { Name = name; Amount = amount; }
            public string Name { get; }
            public int Amount { get; }
        }

        private sealed class BoardMessage
        {
            public BoardMessage(string name, string value, string color) { Name = name; Value = value; Color = color; }
            public string Name { get; }
            public string Value { get; }
            public string Color { get; }
        }

        #endregion
    }
}
