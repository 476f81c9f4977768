// Stand-in for ServersideQoL's container registry: it keeps every chest of the world, its state and its items,
// and tells when a chest's items change. Only the members that BririVel calls; written from those calls.
using System;
using System.Collections.Generic;
using System.Linq;
using ServersideQoL.Processors.ContainerState;
using ServersideQoL.Utilities;
using UnityEngine;

namespace ServersideQoL
{
    public sealed class ContainerState
    {
        ZdoInventory _inventory;

        internal ContainerState(ServersideQoLZDO zdo)
        {
            ZDO = zdo;
        }

        public ServersideQoLZDO ZDO { get; }

        // The chest's items; read again from the ZDO when something else changed them there.
        public IInventory GetInventory()
        {
            var data = ZDO.ZDO.GetByteArray(ZDOVars.s_items);
            if (_inventory == null || !ReferenceEquals(_inventory.Data, data)) _inventory = new ZdoInventory(ZDO.ZDO, LoadInventory(ZDO.ZDO));
            return _inventory;
        }

        internal static Inventory LoadInventory(ZDO zdo)
        {
            var container = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.GetComponent<Container>();
            if (container == null) return null;
            var inventory = new Inventory(container.m_name, container.m_bkg, container.m_width, container.m_height);
            var data = zdo.GetByteArray(ZDOVars.s_items);
            if (data != null && data.Length > 0) inventory.Load(new ZPackage(data));
            return inventory;
        }

        sealed class ZdoInventory : IInventory
        {
            readonly ZDO _zdo;

            internal ZdoInventory(ZDO zdo, Inventory inventory)
            {
                _zdo = zdo;
                Inventory = inventory;
                Data = zdo.GetByteArray(ZDOVars.s_items);
            }

            internal byte[] Data { get; private set; }
            public Inventory Inventory { get; }
            public List<ItemDrop.ItemData> Items => Inventory.GetAllItems();

            public void Save()
            {
                var package = new ZPackage();
                Inventory.Save(package);
                _zdo.Set(ZDOVars.s_items, package.GetArray());
                Data = _zdo.GetByteArray(ZDOVars.s_items);
            }
        }
    }
}

namespace ServersideQoL.Processors.ContainerState
{
    public interface IInventory
    {
        Inventory Inventory { get; }
        List<ItemDrop.ItemData> Items { get; }
        void Save();
    }
}

namespace ServersideQoL.Utilities
{
    // Values grouped by the square sector of the world they stand in.
    public sealed class SectorDictionary<T> where T : new()
    {
        readonly Dictionary<(int, int), T> _sectors = new Dictionary<(int, int), T>();
        readonly float _size;

        internal SectorDictionary(float size)
        {
            _size = Math.Max(1f, size);
        }

        public IEnumerable<T> Values => _sectors.Values;

        internal T this[Vector3 position]
        {
            get
            {
                var key = ((int)Math.Floor(position.x / _size), (int)Math.Floor(position.z / _size));
                if (!_sectors.TryGetValue(key, out var value)) _sectors[key] = value = new T();
                return value;
            }
        }
    }
}

namespace ServersideQoL.Processors
{
    using State = global::ServersideQoL.ContainerState;

    public sealed class ContainerRegistryProcessor : Processor<ProcessorPrefabInfo<Container>>
    {
        readonly Dictionary<ServersideQoLZDO, State> _states = new Dictionary<ServersideQoLZDO, State>();
        readonly Dictionary<ServersideQoLZDO, byte[]> _items = new Dictionary<ServersideQoLZDO, byte[]>();
        readonly List<SectorDictionary<HashSet<ServersideQoLZDO>>> _handedOut = new List<SectorDictionary<HashSet<ServersideQoLZDO>>>();

        public event Action<ServersideQoLZDO, State> ContainerChanged;

        // Every chest the registry knows, by sector, kept up to date as chests come and go.
        public SectorDictionary<HashSet<ServersideQoLZDO>> GetContainers(float sectorSize)
        {
            var containers = new SectorDictionary<HashSet<ServersideQoLZDO>>(sectorSize);
            foreach (var zdo in _states.Keys) containers[zdo.Position].Add(zdo);
            _handedOut.Add(containers);
            return containers;
        }

        public State GetState(ServersideQoLZDO zdo) => zdo != null && _states.TryGetValue(zdo, out var state) ? state : null;

        protected override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, ProcessorPrefabInfo<Container> prefabInfo)
        {
            if (!_states.TryGetValue(zdo, out var state))
            {
                _states[zdo] = state = new State(zdo);
                foreach (var containers in _handedOut) containers[zdo.Position].Add(zdo);
                zdo.Destroyed += OnDestroyed;
            }
            var data = zdo.ZDO.GetByteArray(ZDOVars.s_items);
            if (_items.TryGetValue(zdo, out var known) && (known ?? Array.Empty<byte>()).SequenceEqual(data ?? Array.Empty<byte>())) return ProcessResult.Default;
            _items[zdo] = data;
            ContainerChanged?.Invoke(zdo, state);
            return ProcessResult.Default;
        }

        void OnDestroyed(ServersideQoLZDO zdo)
        {
            _states.Remove(zdo);
            _items.Remove(zdo);
            Forget(zdo);
            foreach (var containers in _handedOut) containers[zdo.Position].Remove(zdo);
        }
    }
}
