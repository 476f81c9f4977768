/*
 * Defines the warehouse's user-tunable settings, each bound to a BepInEx config file entry under
 * one of the sections Warehouse, Localization, Safety, Labels, Requests or Display. The
 * constructor binds every entry once through the base class's BindEx, passing the section, default
 * value, description and an explicit key. The properties expose the ConfigEntry objects
 * themselves, so callers read current values through their Value rather than through copies taken
 * at startup.
 */
using BepInEx.Configuration;
using ServersideQoL;

namespace BririVel {
    public sealed class WarehouseConfig : ConfigBase<WarehouseConfig> {
        /// <summary>
        /// All bindings happen here, so each property is set exactly once and stays fixed for this
        /// instance's lifetime; the last BindEx argument is the key stored in the file.
        /// </summary>
        public WarehouseConfig(ConfigFile file, Logger logger) : base(file, logger) {
            // Enabled is the member the base class declares, overridden here and bound like the
            // others under the Warehouse section.
            Enabled = BindEx(file, "Warehouse", true, "Enable the warehouse.", null, null, "Enabled");
            // Only English and German are built in; other language names depend on external JSON
            // translations being present.
            Language = BindEx(file, "Localization", "English",
                "Default display language. Built in: English, German. External JSON translations may add more.", null, null, "Language");
            Radius = BindEx(file, "Warehouse", 100.0f, "Storage radius around the input chest.", null, null, "Radius");
            MinimumRadius = BindEx(file, "Warehouse", 10.0f, "Smallest radius selectable on an IN sign.", null, null, "MinimumRadius");
            MinimumWarehouseDistance = BindEx(file, "Warehouse", 210.0f, "Minimum distance between warehouse IN chests.", null, null, "MinimumWarehouseDistance");
            MarkerDistance = BindEx(file, "Warehouse", 3.0f, "Maximum sign-to-chest distance.", null, null, "MarkerDistance");
            ScanInterval = BindEx(file, "Warehouse", 3.0f, "Seconds between scans.", null, null, "ScanInterval");
            // The stored key is MaxMovesPerCycle, not the property name, so renaming the property
            // keeps existing files valid, while changing the key string would make BepInEx treat
            // it as a new setting with its default.
            MaxMoves = BindEx(file, "Safety", 250, "Maximum stack moves per scan.", null, null, "MaxMovesPerCycle");
            AutoCreateLabels = BindEx(file, "Labels", true, "Create persistent localized white labels for homogeneous storage chests.", null, null, "AutoCreateLabels");
            LabelDistance = BindEx(file, "Labels", 1.0f, "Maximum distance for ordinary storage labels and blank adoption signs.", null, null, "LabelDistance");
            AutoLabelDelay = BindEx(file, "Labels", 90.0f,
                "Seconds an unlabeled homogeneous chest must remain unchanged before a sign is created.", null, null, "AutoLabelDelay");
            // Bound under the key ResultDisplaySeconds, which differs from the property name, so
            // the same renaming rule applies.
            RequestResultSeconds = BindEx(file, "Requests", 8.0f,
                "Seconds withdrawal results remain visible before the REQ sign returns to its target-stock view (maximum 8 seconds).",
                null, null, "ResultDisplaySeconds");
            BoardPageSeconds = BindEx(file, "Display", 3.0f, "Seconds each warehouse board page remains visible.", null, null, "BoardPageSeconds");
            BoardWakeDistance = BindEx(file, "Display", 5.0f, "Player distance in metres at which the stock board wakes up.", null, null, "BoardWakeDistance");
            DeliveryNoticeSeconds = BindEx(file, "Display", 6.0f, "Seconds a completed delivery remains visible on the stock board.", null, null, "DeliveryNoticeSeconds");
            VisitSummarySeconds = BindEx(file, "Display", 12.0f,
                "Seconds stock changes since the last visit remain visible after waking the board.", null, null, "VisitSummarySeconds");
            // Both capacity thresholds are whole percentages held as int, unlike the float
            // distances and durations above.
            CapacityWarningPercent = BindEx(file, "Display", 80, "Occupied chest percentage at which the capacity display becomes orange.", null, null, "CapacityWarningPercent");
            CapacityCriticalPercent = BindEx(file, "Display", 95, "Occupied chest percentage at which the capacity display becomes red and requests expansion.", null, null, "CapacityCriticalPercent");
        }

        /// <summary>
        /// Getter-only properties, assigned only in the constructor.
        /// </summary>
        public override ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<string> Language { get; }
        public ConfigEntry<float> Radius { get; }
        public ConfigEntry<float> MinimumRadius { get; }
        public ConfigEntry<float> MinimumWarehouseDistance { get; }
        public ConfigEntry<float> MarkerDistance { get; }
        public ConfigEntry<float> ScanInterval { get; }
        public ConfigEntry<int> MaxMoves { get; }
        public ConfigEntry<bool> AutoCreateLabels { get; }
        public ConfigEntry<float> LabelDistance { get; }
        public ConfigEntry<float> AutoLabelDelay { get; }
        public ConfigEntry<float> RequestResultSeconds { get; }
        public ConfigEntry<float> BoardPageSeconds { get; }
        public ConfigEntry<float> BoardWakeDistance { get; }
        public ConfigEntry<float> DeliveryNoticeSeconds { get; }
        public ConfigEntry<float> VisitSummarySeconds { get; }
        public ConfigEntry<int> CapacityWarningPercent { get; }
        public ConfigEntry<int> CapacityCriticalPercent { get; }
    }
}
