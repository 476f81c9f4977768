// Stand-in for Valheim's own global-namespace types (the game server's world, items and pieces).
// Only the members that BririVel, the ServersideQoL stand-in and the start call; written from those calls, not Valheim's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // A hash that stays the same between runs (FNV-1a), for ZDO keys and prefab names.
    public static int GetStableHashCode(this string value)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var character in value ?? string.Empty) hash = (hash ^ character) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userId, uint id)
    {
        UserID = userId;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() * 31 + ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

// One networked object of the world: its identity, prefab, place, owner and typed values.
public sealed class ZDO
{
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    Vector3 _position;
    Quaternion _rotation = Quaternion.identity;
    int _prefab;
    long _owner;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        _position = position;
    }

    public ZDOID m_uid;

    // Grows by one whenever a value, the place or the owner changes.
    public uint DataRevision { get; private set; }

    public Vector3 GetPosition() => _position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) { _rotation = rotation; DataRevision++; }
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) { _prefab = prefab; DataRevision++; }
    public long GetOwner() => _owner;
    public void SetOwner(long owner) { if (_owner != owner) { _owner = owner; DataRevision++; } }

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => _values.TryGetValue(hash, out var value) && value is string text ? text : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out var value) && value is int number ? number : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public float GetFloat(string name, float defaultValue = 0f) => _values.TryGetValue(name.GetStableHashCode(), out var value) && value is float number ? number : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => _values.TryGetValue(hash, out var value) && value is byte[] data ? data : defaultValue;

    public void Set(string name, string value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, int value) => SetValue(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, float value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);

    internal void SetValue(int hash, object value)
    {
        if (value is bool flag) value = flag ? 1 : 0;
        if (_values.TryGetValue(hash, out var old) && (Equals(old, value) || (old is byte[] a && value is byte[] b && a.SequenceEqual(b)))) return;
        _values[hash] = value;
        DataRevision++;
    }
}

// Holds every ZDO of the world.
public sealed class ZDOMan
{
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly long _sessionId;
    uint _nextId;

    public ZDOMan(long sessionId)
    {
        _sessionId = sessionId;
        instance = this;
    }

    public static ZDOMan instance { get; private set; }

    public event Action<ZDO> Destroyed;

    public long GetSessionID() => _sessionId;
    public List<ZDO> GetObjects() => m_objectsByID.Values.ToList();
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(_sessionId, ++_nextId), position);
        zdo.SetPrefab(prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        // Any ZDO held is removed here; Valheim's destroys only a ZDO this peer owns and sends the
        // removal on to other peers.
        if (zdo != null && m_objectsByID.Remove(zdo.m_uid)) Destroyed?.Invoke(zdo);
    }
}

public sealed class ZNetScene
{
    public ZNetScene()
    {
        instance = this;
    }

    public static ZNetScene instance { get; private set; }
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(prefab => prefab.name.GetStableHashCode() == hash);
}

public sealed class ZNetPeer
{
    public ZNetPeer(long uid, Vector3 refPos)
    {
        m_uid = uid;
        m_refPos = refPos;
    }

    public long m_uid;
    public Vector3 m_refPos;
}

// The server's network: the players connected and its traffic figures (a plain stand-in: no network here).
public sealed class ZNet
{
    public ZNet()
    {
        instance = this;
    }

    public static ZNet instance { get; private set; }
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public int GetNrOfPlayers() => m_peers.Count;

    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        // Fixed figures here (full quality, no ping and no traffic); the game measures them from
        // its connections.
        localQuality = remoteQuality = 1f;
        ping = 0;
        outByteSec = inByteSec = 0f;
    }
}

public sealed class ZPackage
{
    readonly MemoryStream _stream;
    readonly BinaryWriter _writer;
    readonly BinaryReader _reader;

    /// <summary>
    /// A package made empty here can only be written, and one made from bytes can only be read;
    /// Valheim's ZPackage does both.
    /// </summary>
    public ZPackage()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream);
    }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream(data ?? Array.Empty<byte>());
        _reader = new BinaryReader(_stream);
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? string.Empty);
    public void Write(bool value) => _writer.Write(value);
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public bool ReadBool() => _reader.ReadBoolean();

    public byte[] GetArray()
    {
        _writer?.Flush();
        return _stream.ToArray();
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Trophy,
            Misc
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
        }
    }
}

// A grid of slots, each holding one stack; its items are saved into and loaded from a ZPackage.
public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    readonly int _width;
    readonly int _height;

    public Inventory(string name, Sprite background, int width, int height)
    {
        // The name and background are dropped here, and items hold no grid slot, unlike Valheim's
        // Inventory.
        _width = width;
        _height = height;
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public List<ItemDrop.ItemData> GetAllItems() => _items;

    // How many of this item still fit: room on stacks of the same kind plus empty slots.
    public int GetRemainingSpace(ItemDrop.ItemData item)
    {
        var maximum = Math.Max(1, item.m_shared.m_maxStackSize);
        return _items.Where(other => SameKind(other, item)).Sum(other => Math.Max(0, maximum - other.m_stack))
            + (_width * _height - _items.Count) * maximum;
    }

    public int GetTotalItemCount(GameObject prefab) => _items.Where(item => item.m_dropPrefab != null && prefab != null && item.m_dropPrefab.name == prefab.name).Sum(item => item.m_stack);

    // Adds the whole stack, topping up stacks of the same kind first; adds nothing and answers false when it does not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0 || GetRemainingSpace(item) < item.m_stack) return false;
        var rest = item.m_stack;
        var maximum = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var stack in _items.Where(other => SameKind(other, item)))
        {
            var moved = Math.Min(rest, maximum - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            rest -= moved;
        }
        while (rest > 0)
        {
            var added = item.Clone();
            added.m_stack = Math.Min(rest, maximum);
            _items.Add(added);
            rest -= added.m_stack;
        }
        return true;
    }

    // Takes the amount from that stack, or, for an item not held here, from stacks of the same kind.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        var stacks = _items.Contains(item) ? new List<ItemDrop.ItemData> { item } : _items.Where(other => SameKind(other, item)).ToList();
        if (stacks.Sum(stack => stack.m_stack) < amount) return false;
        foreach (var stack in stacks)
        {
            var taken = Math.Min(amount, stack.m_stack);
            stack.m_stack -= taken;
            amount -= taken;
            if (stack.m_stack <= 0) _items.Remove(stack);
            if (amount <= 0) break;
        }
        return true;
    }

    /// <summary>
    /// Writes no version and no slot, durability or crafter, so these bytes are not the game's item
    /// format. Each item is its prefab name, stack, quality, variant, world level, cheated flag and
    /// custom data.
    /// </summary>
    public void Save(ZPackage package)
    {
        package.Write(_items.Count);
        foreach (var item in _items)
        {
            package.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty);
            package.Write(item.m_stack);
            package.Write(item.m_quality);
            package.Write(item.m_variant);
            package.Write(item.m_worldLevel);
            package.Write(item.m_cheated);
            package.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage package)
    {
        _items.Clear();
        var count = package.ReadInt();
        for (var index = 0; index < count; index++)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(package.ReadString());
            var item = prefab?.GetComponent<ItemDrop>()?.m_itemData.Clone() ?? new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = package.ReadInt();
            item.m_quality = package.ReadInt();
            item.m_variant = package.ReadInt();
            item.m_worldLevel = package.ReadInt();
            item.m_cheated = package.ReadBool();
            var custom = package.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (var entry = 0; entry < custom; entry++) item.m_customData[package.ReadString()] = package.ReadString();
            if (prefab != null) _items.Add(item);
        }
    }

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant && a.m_worldLevel == b.m_worldLevel;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 5;
    public int m_height = 2;
}

public class Sign : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public bool m_canBeRemoved = true;
}

public sealed class ObjectDB
{
    public ObjectDB()
    {
        instance = this;
    }

    public static ObjectDB instance { get; private set; }
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);
}

// Translates item tokens such as $item_wood into the selected language.
public sealed class Localization
{
    readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    string _language = "English";

    public Localization()
    {
        instance = this;
    }

    public static Localization instance { get; private set; }

    public string GetSelectedLanguage() => _language;
    public void SetLanguage(string language) => _language = language;

    // Adds a word to the selected language; the token is given without its leading '$'.
    public void AddWord(string key, string value)
    {
        if (!_words.TryGetValue(_language, out var words)) _words[_language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    public string Localize(string text)
    {
        // Only a whole token is translated here; Valheim's Localize also replaces tokens inside
        // longer text.
        var key = (text ?? string.Empty).TrimStart('$');
        if (_words.TryGetValue(_language, out var words) && words.TryGetValue(key, out var word)) return word;
        return _words.TryGetValue("English", out var english) && english.TryGetValue(key, out word) ? word : text;
    }
}

// The plug-in names this type in an alias; nothing of it is called.
public static class GuiUtils
{
}
