/*
 * Registers the mod with BepInEx under the declared GUID, name and version, hands the base class a
 * WarehouseConfig as its config singleton, and adds WarehouseProcessor as its one processor.
 */
using BepInEx;
using ServersideQoL;

namespace BririVel {
    [BepInPlugin(Guid, Name, Version)]
    public sealed class WarehousePlugin : ServersideQoLPluginBase<WarehousePlugin, WarehouseConfig> {
        public const string Guid = "ch.bratevia.valheim.bririvel";
        public const string Name = "BririVel";
        public const string Version = "2.0.0";

        protected override WarehouseConfig CreateConfigSingleton(BepInEx.Configuration.ConfigFile file, Logger logger) {
            return new WarehouseConfig(file, logger);
        }

        protected override void RegisterProcessors(IProcessorCollection processors) {
            processors.Add<WarehouseProcessor>();
        }
    }
}
