// Stand-in for the ServersideQoL framework: the plug-in base, settings base, logger, processors, the ZDO wrapper
// and the engine loop that hands ZDOs to processors. Only the members that BririVel and the start call; written from those calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ServersideQoL.Processors;
using UnityEngine;

namespace ServersideQoL
{
    /// <summary>
    /// Imitates the plug-in framework in small form, from the plug-in base down to the ZDO wrapper.
    /// On Awake the plug-in base builds the config singleton and a ProcessorEngine, and adds
    /// ContainerRegistryProcessor ahead of the plug-in's own processors. Each Update does nothing
    /// until ZNet, ZDOMan and ZNetScene exist and the Enabled setting is true. On the first such
    /// frame the engine puts each processor after those named by its RunAfter attributes and
    /// initializes them once. On every such frame it ticks them in that order with the peers'
    /// positions. A processor hands a ZDO to Process when that ZDO is new to it, its DataRevision
    /// has changed since it was processed, or a ScheduleReprocessing time has passed.
    /// ServersideQoLZDO keeps one wrapper per ZDO and marks it destroyed when ZDOMan's Destroyed
    /// event reports the ZDO.
    /// </summary>
    public sealed class Logger
    {
        readonly string _source;

        public Logger(string source)
        {
            _source = source;
        }

        public void LogInfo(object message) => Write("Info   ", message);
        public void LogWarning(object message) => Write("Warning", message);

        void Write(string level, object message)
        {
            Console.WriteLine("[" + level + ":" + _source + "] " + message);
        }
    }

    public abstract class ConfigBase<T> where T : ConfigBase<T>
    {
        protected ConfigBase(ConfigFile file, Logger logger)
        {
        }

        public static T Instance { get; internal set; }
        public abstract ConfigEntry<bool> Enabled { get; }

        protected ConfigEntry<TValue> BindEx<TValue>(ConfigFile file, string section, TValue defaultValue, string description,
            object acceptableValues, object tags, string key)
        {
            return file.Bind(section, key, defaultValue, description);
        }
    }

    public interface IProcessorCollection
    {
        void Add<T>() where T : Processor, new();
    }

    public abstract class ServersideQoLPluginBase<TPlugin, TConfig> : BaseUnityPlugin
        where TPlugin : ServersideQoLPluginBase<TPlugin, TConfig>
        where TConfig : ConfigBase<TConfig>
    {
        ProcessorEngine _engine;

        protected abstract TConfig CreateConfigSingleton(ConfigFile file, Logger logger);
        protected abstract void RegisterProcessors(IProcessorCollection processors);

        void Awake()
        {
            var logger = new Logger(Info.Name);
            ConfigBase<TConfig>.Instance = CreateConfigSingleton(Config, logger);
            _engine = new ProcessorEngine(logger, () => ConfigBase<TConfig>.Instance.Enabled.Value);
            _engine.Add<ContainerRegistryProcessor>();
            RegisterProcessors(_engine);
        }

        void Update() => _engine.Tick();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProcessorAttribute : Attribute
    {
        public ProcessorAttribute(string id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RunAfterAttribute<T> : Attribute, IRunAfter where T : Processor
    {
        public Type Other => typeof(T);
    }

    interface IRunAfter
    {
        Type Other { get; }
    }

    public enum ProcessResult
    {
        Default,
        Destroyed
    }

    [Flags]
    public enum CreatorMarkers
    {
        Processor = 1,
        PlayerIdAndMod = 2
    }

    public static class Prefabs
    {
        public static int Sign { get; } = "sign".GetStableHashCode();
    }

    public sealed class Peer
    {
        internal Peer(Vector3 refPos)
        {
            RefPos = refPos;
        }

        public Vector3 RefPos { get; }
    }

    public class ProcessorPrefabInfo
    {
        internal ProcessorPrefabInfo(GameObject prefab)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
        public string PrefabName => Prefab.name;
    }

    public sealed class ProcessorPrefabInfo<T> : ProcessorPrefabInfo where T : Component
    {
        ProcessorPrefabInfo(GameObject prefab) : base(prefab)
        {
        }

        // Info for a prefab that carries the component T, else null.
        internal static ProcessorPrefabInfo<T> TryCreate(GameObject prefab)
        {
            return prefab?.GetComponent<T>() == null ? null : new ProcessorPrefabInfo<T>(prefab);
        }
    }

    public abstract class Processor
    {
        static readonly Dictionary<Type, Processor> s_instances = new Dictionary<Type, Processor>();
        readonly Dictionary<ServersideQoLZDO, DateTime> _dueAt = new Dictionary<ServersideQoLZDO, DateTime>();
        readonly Dictionary<ServersideQoLZDO, uint> _seenRevision = new Dictionary<ServersideQoLZDO, uint>();
        ServersideQoLZDO _current;

        protected Logger Logger { get; private set; }

        public static T Instance<T>() where T : Processor => s_instances.TryGetValue(typeof(T), out var processor) ? (T)processor : null;

        public static ProcessorPrefabInfo GetPrefabInfo(ServersideQoLZDO zdo)
        {
            var prefab = ZNetScene.instance?.GetPrefab(zdo.ZDO.GetPrefab());
            return prefab == null ? null : new ProcessorPrefabInfo(prefab);
        }

        protected virtual void Initialize()
        {
        }

        protected virtual bool ClaimExclusive(ServersideQoLZDO zdo) => false;

        // The ZDO being processed comes again after that many seconds.
        protected ProcessResult ScheduleReprocessing(float seconds)
        {
            if (_current != null) ScheduleReprocessing(_current, seconds);
            return ProcessResult.Default;
        }

        protected void ScheduleReprocessing(ServersideQoLZDO zdo, float seconds)
        {
            var due = DateTime.UtcNow.AddSeconds(Math.Max(0f, seconds));
            if (!_dueAt.TryGetValue(zdo, out var current) || due < current || zdo == _current) _dueAt[zdo] = due;
        }

        protected ServersideQoLZDO PlacePiece(Vector3 position, int prefab, Quaternion rotation, CreatorMarkers markers)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefab);
            zdo.SetRotation(rotation);
            zdo.SetOwner(ZDOMan.instance.GetSessionID());
            zdo.Set(ServersideQoLZDO.CreatorKey, (int)markers);
            return ServersideQoLZDO.For(zdo);
        }

        internal void Start(Logger logger)
        {
            Logger = logger;
            s_instances[GetType()] = this;
        }

        internal void RunInitialize() => Initialize();

        // Hands every ZDO that is new, changed since it was processed, or due again to Process.
        internal void Tick(IReadOnlyList<Peer> peers)
        {
            var now = DateTime.UtcNow;
            foreach (var zdo in ZDOMan.instance.GetObjects())
            {
                if (ZDOMan.instance.GetZDO(zdo.m_uid) != zdo || !Accepts(zdo)) continue;
                var wrapper = ServersideQoLZDO.For(zdo);
                var seen = _seenRevision.TryGetValue(wrapper, out var revision);
                var due = _dueAt.TryGetValue(wrapper, out var dueAt) && now >= dueAt;
                if (seen && revision == zdo.DataRevision && !due) continue;
                if (due) _dueAt.Remove(wrapper);
                _current = wrapper;
                ProcessResult result;
                try
                {
                    result = Process(wrapper, peers);
                }
                finally
                {
                    _current = null;
                }
                if (result == ProcessResult.Destroyed)
                {
                    Forget(wrapper);
                    wrapper.Destroy();
                }
                else if (!wrapper.IsDestroyed) _seenRevision[wrapper] = zdo.DataRevision;
            }
        }

        internal void Forget(ServersideQoLZDO zdo)
        {
            _dueAt.Remove(zdo);
            _seenRevision.Remove(zdo);
        }

        internal abstract bool Accepts(ZDO zdo);
        internal abstract ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers);
    }

    public abstract class Processor<TPrefabInfo> : Processor where TPrefabInfo : ProcessorPrefabInfo
    {
        static readonly Func<GameObject, TPrefabInfo> s_create = (Func<GameObject, TPrefabInfo>)Delegate.CreateDelegate(
            typeof(Func<GameObject, TPrefabInfo>), typeof(TPrefabInfo).GetMethod("TryCreate", BindingFlags.Static | BindingFlags.NonPublic));
        readonly Dictionary<int, TPrefabInfo> _prefabInfos = new Dictionary<int, TPrefabInfo>();

        protected abstract ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers, TPrefabInfo prefabInfo);

        internal override bool Accepts(ZDO zdo) => PrefabInfoFor(zdo) != null;
        internal override ProcessResult Process(ServersideQoLZDO zdo, IReadOnlyList<Peer> peers) => Process(zdo, peers, PrefabInfoFor(zdo.ZDO));

        TPrefabInfo PrefabInfoFor(ZDO zdo)
        {
            if (!_prefabInfos.TryGetValue(zdo.GetPrefab(), out var info))
                _prefabInfos[zdo.GetPrefab()] = info = s_create(ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
            return info;
        }
    }

    // The engine loop: once the world is loaded it initializes the processors (each after those it runs after),
    // then on every frame hands them the ZDOs, unless the plug-in is disabled.
    sealed class ProcessorEngine : IProcessorCollection
    {
        readonly Logger _logger;
        readonly Func<bool> _enabled;
        readonly List<Processor> _processors = new List<Processor>();
        bool _initialized;

        internal ProcessorEngine(Logger logger, Func<bool> enabled)
        {
            _logger = logger;
            _enabled = enabled;
        }

        public void Add<T>() where T : Processor, new()
        {
            var processor = new T();
            processor.Start(_logger);
            _processors.Add(processor);
        }

        internal void Tick()
        {
            if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null || !_enabled()) return;
            if (!_initialized)
            {
                _initialized = true;
                var ordered = new List<Processor>();
                foreach (var processor in _processors) Order(processor, ordered);
                _processors.Clear();
                _processors.AddRange(ordered);
                foreach (var processor in _processors) processor.RunInitialize();
            }
            var peers = ZNet.instance.m_peers.Select(peer => new Peer(peer.m_refPos)).ToList();
            foreach (var processor in _processors) processor.Tick(peers);
        }

        void Order(Processor processor, List<Processor> ordered)
        {
            if (ordered.Contains(processor)) return;
            foreach (var attribute in processor.GetType().GetCustomAttributes(true).OfType<IRunAfter>())
            {
                var other = _processors.FirstOrDefault(candidate => candidate.GetType() == attribute.Other);
                if (other != null) Order(other, ordered);
            }
            ordered.Add(processor);
        }
    }

    // One wrapper per ZDO, as processors see it.
    public sealed class ServersideQoLZDO
    {
        internal const string CreatorKey = "ServersideQoL.CreatorMarkers";
        static readonly Dictionary<ZDO, ServersideQoLZDO> s_wrappers = new Dictionary<ZDO, ServersideQoLZDO>();
        static ZDOMan s_watched;

        ServersideQoLZDO(ZDO zdo)
        {
            ZDO = zdo;
            Vars = new ZDOVarsAccessor(zdo);
        }

        public ZDO ZDO { get; }
        public Vector3 Position => ZDO.GetPosition();
        public ZDOVarsAccessor Vars { get; }
        internal bool IsDestroyed { get; private set; }

        public event Action<ServersideQoLZDO> Destroyed;

        public static ServersideQoLZDO For(ZDO zdo)
        {
            if (zdo == null) return null;
            if (s_watched != ZDOMan.instance)
            {
                s_wrappers.Clear();
                s_watched = ZDOMan.instance;
                s_watched.Destroyed += OnDestroyed;
            }
            if (!s_wrappers.TryGetValue(zdo, out var wrapper)) s_wrappers[zdo] = wrapper = new ServersideQoLZDO(zdo);
            return wrapper;
        }

        public FieldAccessor<T> Fields<T>() where T : Component => new FieldAccessor<T>(ZDO);

        public bool IsModCreator() => ZDO.GetInt(CreatorKey) != 0;

        public bool IsOwnerOrUnassigned() => ZDO.GetOwner() == 0 || ZDO.GetOwner() == ZDOMan.instance.GetSessionID();

        // Takes the ZDO for the server, unless a player holds it open.
        public void ClaimOwnership()
        {
            if (!IsOwnerOrUnassigned() && Vars.GetInUse()) return;
            ZDO.SetOwner(ZDOMan.instance.GetSessionID());
        }

        public void Destroy() => ZDOMan.instance.DestroyZDO(ZDO);

        static void OnDestroyed(ZDO zdo)
        {
            if (!s_wrappers.TryGetValue(zdo, out var wrapper)) return;
            s_wrappers.Remove(zdo);
            wrapper.IsDestroyed = true;
            wrapper.Destroyed?.Invoke(wrapper);
        }
    }

    public sealed class ZDOVarsAccessor
    {
        readonly ZDO _zdo;

        internal ZDOVarsAccessor(ZDO zdo)
        {
            _zdo = zdo;
        }

        public string GetText(string defaultValue = "") => _zdo.GetString(ZDOVars.s_text, defaultValue);

        public void SetText(string text) => _zdo.Set(ZDOVars.s_text, text);

        public bool GetInUse(bool defaultValue = false) => _zdo.GetInt(ZDOVars.s_inUse, defaultValue ? 1 : 0) != 0;

        // The container's items as they stand in the ZDO.
        public Inventory Inventory => ContainerState.LoadInventory(_zdo);
    }

    // Values of a prefab component's fields, kept in the ZDO for that one object.
    public sealed class FieldAccessor<T> where T : Component
    {
        readonly ZDO _zdo;

        internal FieldAccessor(ZDO zdo)
        {
            _zdo = zdo;
        }

        public void Set<TValue>(Expression<Func<T, TValue>> field, TValue value) => _zdo.SetValue(Key(field), value);

        public void Set<TValue>(Func<Expression<Func<T, TValue>>> field, TValue value) => Set(field(), value);

        static int Key<TValue>(Expression<Func<T, TValue>> field)
        {
            var body = field.Body is UnaryExpression unary ? unary.Operand : field.Body;
            return (typeof(T).Name + "." + ((MemberExpression)body).Member.Name).GetStableHashCode();
        }
    }
}
