/*
 * Builds a small world for the plug-in and drives it from text commands. The constructor creates
 * the ZNet, ZDOMan, ZNetScene, ObjectDB and Localization singletons and registers the pieces and
 * items before adding WarehousePlugin, so any Awake it has can already reach them. Execute parses
 * one command and changes ZDOs directly, keeping built pieces by name in _named and writing chest
 * contents into the items byte array. Run then sends Update to the manager object, so the plug-in
 * gets frames between commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace BririVel.Example
{
    // Does the host's part: builds the stand-in world and item catalog, loads the plug-in as BepInEx does,
    // and carries out a player's or the server's commands.
    public sealed class Host
    {
        /// <summary>
        /// Session id for ZDOMan, so every ZDO built here has a ZDOID of the form 1:n, the first
        /// being 1:1. PlayerId is both the player peer's uid and the owner that open sets.
        /// </summary>
        const long ServerId = 1;
        const long PlayerId = 2;
        /// <summary>
        /// Each entry gives the prefab name used by put and show, the $ token stored as the item's
        /// shared name, the max stack, the type, and the English and German words.
        /// </summary>
        static readonly (string Prefab, string Token, int Stack, ItemDrop.ItemData.ItemType Type, string English, string German)[] Catalog =
        {
            ("Wood", "$item_wood", 50, ItemDrop.ItemData.ItemType.Material, "Wood", "Holz"),
            ("FineWood", "$item_finewood", 50, ItemDrop.ItemData.ItemType.Material, "Fine wood", "Feines Holz"),
            ("RoundLog", "$item_roundlog", 50, ItemDrop.ItemData.ItemType.Material, "Core wood", "Kernholz"),
            ("Stone", "$item_stone", 50, ItemDrop.ItemData.ItemType.Material, "Stone", "Stein"),
            ("CopperOre", "$item_copperore", 30, ItemDrop.ItemData.ItemType.Material, "Copper ore", "Kupfererz"),
            ("TinOre", "$item_tinore", 30, ItemDrop.ItemData.ItemType.Material, "Tin ore", "Zinnerz"),
            ("TrophyDeer", "$trophy_deer", 20, ItemDrop.ItemData.ItemType.Trophy, "Deer trophy", "Hirschtrophäe"),
            ("DebugToken", "$debug_token", 10, ItemDrop.ItemData.ItemType.Misc, "Debug token", "Debug-Marke"),
        };

        /// <summary>
        /// Holds names from chest and sign in any case. A reused name points at the newer ZDO, and
        /// entries outlive destroyed ZDOs, so each lookup checks that the ZDO is still registered.
        /// </summary>
        readonly Dictionary<string, ZDO> _named = new Dictionary<string, ZDO>(StringComparer.OrdinalIgnoreCase);
        readonly GameObject _manager;
        readonly TextWriter _output;

        public Host(TextWriter output)
        {
            _output = output;
            new ZNet();
            new ZDOMan(ServerId);
            var scene = new ZNetScene();
            scene.m_prefabs.Add(Piece("sign", sign => sign.AddComponent<Sign>()));
            scene.m_prefabs.Add(Piece("piece_chest_wood", chest => chest.AddComponent<Container>().m_name = "Chest"));
            scene.m_prefabs.Add(Piece("piece_chest_private", chest => chest.AddComponent<Container>().m_name = "Private chest"));
            var items = new ObjectDB();
            var localization = new Localization();
            foreach (var entry in Catalog)
            {
                var prefab = new GameObject(entry.Prefab);
                var drop = prefab.AddComponent<ItemDrop>();
                drop.m_itemData.m_dropPrefab = prefab;
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = entry.Token, m_maxStackSize = entry.Stack, m_itemType = entry.Type };
                items.m_items.Add(prefab);
                // AddWord files a word under the selected language, so each token goes in German,
                // then English, and English is left selected. The '$' is dropped because Localize
                // strips it as well.
                localization.SetLanguage("German");
                localization.AddWord(entry.Token.TrimStart('$'), entry.German);
                localization.SetLanguage("English");
                localization.AddWord(entry.Token.TrimStart('$'), entry.English);
            }
            _manager = new GameObject("BepInEx_Manager");
            // AddComponent runs Awake at once, so this must follow every singleton above.
            _manager.AddComponent<WarehousePlugin>();
        }

        static GameObject Piece(string name, Action<GameObject> components)
        {
            var prefab = new GameObject(name);
            components(prefab);
            prefab.AddComponent<Piece>();
            return prefab;
        }

        public void Execute(string line)
        {
            var words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "chest":
                        // A sixth word of exactly private picks the private chest; anything else
                        // picks the wooden one.
                        Build(words[1], words.Length > 5 && words[5] == "private" ? "piece_chest_private" : "piece_chest_wood", Position(words, 2));
                        break;
                    case "sign":
                        // Rest keeps the text's own spacing, and a typed \n becomes a line break:
                        // 'sign s 0 0 0 Hi  you\nBye' stores 'Hi  you', a newline, then 'Bye'.
                        Build(words[1], "sign", Position(words, 2)).Set(ZDOVars.s_text, Rest(line, 5).Replace("\\n", "\n"));
                        break;
                    case "text":
                        Find(words[1]).Set(ZDOVars.s_text, Rest(line, 2).Replace("\\n", "\n"));
                        break;
                    case "put":
                        Put(Find(words[1]), words[2], int.Parse(words[3], CultureInfo.InvariantCulture));
                        break;
                    case "open":
                        Find(words[1]).Set(ZDOVars.s_inUse, 1);
                        Find(words[1]).SetOwner(PlayerId);
                        break;
                    case "close":
                        Find(words[1]).Set(ZDOVars.s_inUse, 0);
                        Find(words[1]).SetOwner(0);
                        break;
                    case "player":
                        // At most one peer exists. The old one is always removed, and a new one is
                        // added at X Y Z unless the word is off; a bare player clears it, then
                        // fails with the usage message.
                        ZNet.instance.m_peers.Clear();
                        if (!words[1].Equals("off", StringComparison.OrdinalIgnoreCase)) ZNet.instance.m_peers.Add(new ZNetPeer(PlayerId, Position(words, 1)));
                        break;
                    case "destroy":
                        ZDOMan.instance.DestroyZDO(Find(words[1]));
                        break;
                    case "run":
                        Run(double.Parse(words[1], CultureInfo.InvariantCulture));
                        break;
                    case "show":
                        Show();
                        break;
                    default:
                        _output.WriteLine("error: unknown command '" + words[0] + "'");
                        break;
                }
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException || exception is FormatException || exception is KeyNotFoundException)
            {
                // Missing words and bad numbers print the usage with the line, while unknown
                // names, items and non-chests print their own message. Other exceptions, such as
                // an OverflowException, reach the caller.
                _output.WriteLine("error: " + (exception is KeyNotFoundException ? exception.Message : "usage: " + line.Trim()));
            }
        }

        // The server runs that long in real time, about ten frames a second.
        public void Run(double seconds)
        {
            // The time is checked only after each pass, so run 0 or a negative time still gives
            // one Update.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                _manager.SendMessage("Update");
                Thread.Sleep(100);
            }
            while (DateTime.UtcNow < until);
        }

        ZDO Build(string name, string prefab, Vector3 position)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            _named[name] = zdo;
            return zdo;
        }

        ZDO Find(string name)
        {
            // Compared by reference with what ZDOMan holds, so a destroyed piece is not found by
            // its old name.
            if (_named.TryGetValue(name, out var zdo) && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo) return zdo;
            // Otherwise the name may be a ZDOID such as 1:3, or a position x,y,z matched within
            // 0.01 units (squared distance under 0.0001). A three-part name with a non-number in
            // it can throw FormatException, which shows as usage.
            var position = name.Split(',');
            zdo = ZDOMan.instance.GetObjects().FirstOrDefault(candidate => candidate.m_uid.ToString() == name
                || (position.Length == 3 && (candidate.GetPosition() - Position(position, 0)).sqrMagnitude < 0.0001f));
            if (zdo != null) return zdo;
            throw new KeyNotFoundException("no piece named '" + name + "'");
        }

        void Put(ZDO chest, string itemName, int amount)
        {
            // The item is looked up by its exact prefab name, such as Wood, not by its token.
            var prefab = ObjectDB.instance.GetItemPrefab(itemName) ?? throw new KeyNotFoundException("no item named '" + itemName + "'");
            var inventory = Items(chest);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            // AddItem adds all or nothing, so a failed put leaves the ZDO as it was. An empty 5 by
            // 2 wooden chest takes 500 Wood, and 501 is refused.
            if (!inventory.AddItem(item))
            {
                _output.WriteLine("error: " + amount + " " + itemName + " do not fit");
                return;
            }
            var package = new ZPackage();
            inventory.Save(package);
            chest.Set(ZDOVars.s_items, package.GetArray());
        }

        void Show()
        {
            var names = _named.Where(pair => ZDOMan.instance.GetZDO(pair.Value.m_uid) == pair.Value).ToDictionary(pair => pair.Value, pair => pair.Key);
            foreach (var zdo in ZDOMan.instance.GetObjects().OrderBy(zdo => zdo.m_uid.ID))
            {
                var name = names.TryGetValue(zdo, out var known) ? known : zdo.m_uid.ToString();
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab.GetComponent<Sign>() != null)
                    _output.WriteLine("sign " + name + " " + zdo.GetPosition().ToString("0.##") + ": " + zdo.GetString(ZDOVars.s_text).Replace("\n", "\\n"));
                else
                {
                    // Stacks are summed by prefab name: 60 Wood held as 50 and 10 shows as Wood
                    // 60.
                    var items = Items(zdo).GetAllItems().GroupBy(item => item.m_dropPrefab.name).Select(group => group.Key + " " + group.Sum(item => item.m_stack));
                    _output.WriteLine("chest " + name + " " + zdo.GetPosition().ToString("0.##") + ": " + string.Join(", ", items));
                }
            }
        }

        // A chest's items as they stand in its ZDO.
        static Inventory Items(ZDO chest)
        {
            // A put on a sign ends here and prints 'error: not a chest'.
            var container = ZNetScene.instance.GetPrefab(chest.GetPrefab()).GetComponent<Container>() ?? throw new KeyNotFoundException("not a chest");
            var inventory = new Inventory(container.m_name, container.m_bkg, container.m_width, container.m_height);
            var data = chest.GetByteArray(ZDOVars.s_items);
            // A chest with no items value yet reads as empty. Each call builds a fresh Inventory,
            // which counts only once it is saved back.
            if (data != null) inventory.Load(new ZPackage(data));
            return inventory;
        }

        /// <summary>
        /// Reads three words from start on, with '.' as the decimal point in any culture. Too few
        /// words or non-numbers show as usage.
        /// </summary>
        static Vector3 Position(string[] words, int start)
        {
            return new Vector3(float.Parse(words[start], CultureInfo.InvariantCulture), float.Parse(words[start + 1], CultureInfo.InvariantCulture),
                float.Parse(words[start + 2], CultureInfo.InvariantCulture));
        }

        // The line's text after the first count words.
        static string Rest(string line, int count)
        {
            var rest = line.Trim();
            // Each pass cuts up to the next space and trims what follows, so Rest('text s1  hi
            // there', 2) is 'hi there'. Too few words throw.
            for (var index = 0; index < count; index++)
            {
                var space = rest.IndexOf(' ');
                if (space < 0) throw new IndexOutOfRangeException();
                rest = rest.Substring(space + 1).TrimStart();
            }
            return rest;
        }
    }
}
