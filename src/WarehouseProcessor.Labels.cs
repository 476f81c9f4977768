/*
 * Finds which chests belong to a warehouse node and manages the signs that label those chests.
 * StoresForNode gathers the node's endpoint chests from IN/OUT markers, finds ignored chests and
 * chests opted in by a text or blank sign, then keeps those inside the node radius that the
 * container policy accepts and that hold only warehouse items. For automatic labels,
 * LabelHomogeneousStores picks chests holding a single item type. CreateAutomaticLabel then either
 * writes into a blank sign at that chest or, once the type has stayed unchanged long enough,
 * places a new sign and stores the chest position and item token in its ZDO.
 * RefreshAutomaticLabels and RepairGeneratedLabelPlacement later read those stored values to
 * rewrite the text in the current language and to move signs to the expected spot, keeping _signs
 * and _storageSigns in step.
 */
using ServersideQoL;
using ServersideQoL.Processors;
using ServersideQoL.Processors.ContainerState;
using ServersideQoL.Utilities;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using UnityEngine;

namespace BririVel
{
    public sealed partial class WarehouseProcessor : Processor<ProcessorPrefabInfo<Sign>>
    {
        /// <summary>
        /// The endpoint set starts with node.Input and gains the chest nearest to each IN or OUT
        /// marker whose id matches the node id, ignoring case. Membership in this set is passed to
        /// the container policy through CanManageContainer.
        /// </summary>
        private List<ServersideQoLZDO> StoresForNode(WarehouseNode node, List<ServersideQoLZDO> containers, float markerRange2, ContainerRegistryProcessor registry)
        {
            var endpoints = new HashSet<ServersideQoLZDO> { node.Input };
            foreach (var sign in _signs)
            {
                // Only the "id" and "role" groups of the marker match are read, and they are taken
                // from the sign text after PlainText has processed it.
                var marker = Marker.Match(PlainText(sign.Vars.GetText("")));
                if (!marker.Success || !marker.Groups["id"].Value.Equals(node.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var role = marker.Groups["role"].Value.ToUpperInvariant();
                if (role != "IN" && role != "OUT")
                {
                    continue;
                }
                var chest = NearestContainer(sign, containers, markerRange2);
                if (chest != null)
                {
                    endpoints.Add(chest);
                }
            }
            // Ignore markers use the marker range, while labels and blank signs use LabelDistance
            // squared. The helpers compare squared distances, so a LabelDistance of 2 gives a
            // range2 of 4.
            var ignored = DiscoverIgnored(containers, markerRange2);
            var storageSigns = StorageSignsForNode(node);
            // Passing false keeps per-node discovery from clearing or refilling the shared
            // _labelItemTokens map.
            var labels = DiscoverLabels(containers, WarehouseConfig.Instance.LabelDistance.Value * WarehouseConfig.Instance.LabelDistance.Value, storageSigns, false);
            var blankSigns = DiscoverBlankSigns(containers, WarehouseConfig.Instance.LabelDistance.Value * WarehouseConfig.Instance.LabelDistance.Value, storageSigns);
            // A chest is opted in if it has either a text label or a blank sign near it.
            var optedIn = new HashSet<ServersideQoLZDO>(labels.Keys);
            optedIn.UnionWith(blankSigns.Keys);

            // The radius is squared once so it can be compared with Distance2 for every container.
            // A radius of 8 gives 64.
            var radius2 = node.Radius * node.Radius;
            // The set lookup is checked first and the inventory scan last, so the costlier checks
            // run only for chests that already passed the cheap ones.
            return containers.Where(x =>
                optedIn.Contains(x) &&
                CanManageContainer(x, endpoints, ignored, true) &&
                Distance2(x, node.Input) <= radius2 &&
                ContainsOnlyWarehouseItems(InventoryFor(registry, x))).ToList();
        }

        /// <summary>
        /// The search radius is widened by the larger of the label and marker distances plus 2, so
        /// signs just outside the node that sit next to a chest inside it still count. With a
        /// radius of 10, a label distance of 1.5 and a marker distance of 3, signs within 15 are
        /// kept (compared as 225). Signs further out are also kept when their stored chest
        /// coordinates lie inside the node.
        /// </summary>
        private List<ServersideQoLZDO> StorageSignsForNode(WarehouseNode node)
        {
            var signRadius = node.Radius + Math.Max(WarehouseConfig.Instance.LabelDistance.Value, WarehouseConfig.Instance.MarkerDistance.Value) + 2;
            return _signs.Where(sign => Distance2(sign, node.Input) <= signRadius * signRadius || LinkedInside(sign, node)).ToList();
        }

        /// <summary>
        /// Maps each chest to the raw text of its label signs, colour tags included. Signs that are
        /// remembered request, info, board or stats signs, help children, blank, or any kind of
        /// marker are skipped. When rememberItemTokens is true, _labelItemTokens is rebuilt from
        /// each sign's AutoLabelItemKey, and the last sign with a token wins for a chest.
        /// </summary>
        private Dictionary<ServersideQoLZDO, string> DiscoverLabels(List<ServersideQoLZDO> containers, float range2, IEnumerable<ServersideQoLZDO> signs = null, bool rememberItemTokens = true)
        {
            var labels = new Dictionary<ServersideQoLZDO, string>();
            if (rememberItemTokens)
            {
                _labelItemTokens.Clear();
            }
            // When no sign list is given, all StorageSigns are scanned.
            foreach (var sign in signs ?? StorageSigns)
            {
                if (IsRememberedRequest(sign) || IsRememberedInfo(sign) || IsRememberedBoard(sign) || IsRememberedStats(sign) ||
                    sign.ZDO.GetBool(HelpChildKey))
                    continue;
                var text = sign.Vars.GetText("") ?? string.Empty;
                var plain = PlainText(text);
                if (IsBlankLabel(plain) || Marker.IsMatch(plain) || IgnoreMarker.IsMatch(plain) || DeleteMarker.IsMatch(plain) ||
                    CleanMarker.IsMatch(plain))
                    continue;
                // A stored chest link is preferred over proximity, so a generated label still maps
                // to its own chest when another container is closer.
                var chest = LinkedOrNearestContainer(sign, containers, range2);
                if (chest == null)
                {
                    continue;
                }
                // Several signs on one chest are joined with a space in enumeration order. For
                // example, "Wood" followed by "Logs" gives "Wood Logs".
                labels[chest] = labels.TryGetValue(chest, out var old) ? old + " " + text : text;
                var itemToken = sign.ZDO.GetString(AutoLabelItemKey, string.Empty);
                if (rememberItemTokens && !string.IsNullOrWhiteSpace(itemToken))
                {
                    _labelItemTokens[chest] = itemToken;
                }
            }
            return labels;
        }

        /// <summary>
        /// Only the first blank sign found per chest is kept; later blank signs for that chest are
        /// ignored. The chest is chosen by proximity alone, not by a stored link.
        /// </summary>
        private Dictionary<ServersideQoLZDO, ServersideQoLZDO> DiscoverBlankSigns(List<ServersideQoLZDO> containers, float range2, IEnumerable<ServersideQoLZDO> signs = null)
        {
            var result = new Dictionary<ServersideQoLZDO, ServersideQoLZDO>();
            foreach (var sign in signs ?? StorageSigns)
            {
                if (IsRememberedRequest(sign) || IsRememberedInfo(sign) || IsRememberedBoard(sign) || IsRememberedStats(sign) ||
                    sign.ZDO.GetBool(HelpChildKey))
                    continue;
                if (!IsBlankLabel(PlainText(sign.Vars.GetText(""))))
                    continue;
                var chest = NearestContainer(sign, containers, range2);
                if (chest != null && !result.ContainsKey(chest))
                {
                    result.Add(chest, sign);
                }
            }
            return result;
        }

        /// <summary>
        /// For each chest that has a blank sign, any other mod-created managed sign that resolves
        /// to the same chest is removed from both sign sets and destroyed. Returns true if at least
        /// one sign was destroyed.
        /// </summary>
        private bool RemoveSupersededGeneratedLabels(Dictionary<ServersideQoLZDO, ServersideQoLZDO> blankSigns, List<ServersideQoLZDO> containers, float range2)
        {
            var changed = false;
            foreach (var pair in blankSigns)
            {
                // ToList materialises the matches before the loop removes entries from
                // _storageSigns, so the query is not enumerating a collection that is being
                // changed.
                var generated = StorageSigns
                    .Where(sign =>
                        !ReferenceEquals(sign, pair.Value) &&
                        sign.IsModCreator() &&
                        sign.ZDO.GetBool(AutoLabelManagedKey) &&
                        ReferenceEquals(LinkedOrNearestContainer(sign, containers, range2), pair.Key))
                    .ToList();
                foreach (var sign in generated)
                {
                    _signs.Remove(sign);
                    _storageSigns?.Remove(sign);
                    sign.Destroy();
                    changed = true;
                }
                if (generated.Count > 0)
                {
                    Logger.LogInfo($"Removed {generated.Count} generated label(s) superseded by a blank sign at the same chest.");
                }
            }
            return changed;
        }

        /// <summary>
        /// Scans every known sign, not only storage signs, and collects the chest nearest to each
        /// ignore marker within range2.
        /// </summary>
        private HashSet<ServersideQoLZDO> DiscoverIgnored(List<ServersideQoLZDO> containers, float range2)
        {
            var result = new HashSet<ServersideQoLZDO>();
            foreach (var sign in _signs)
            {
                if (!IgnoreMarker.IsMatch(PlainText(sign.Vars.GetText(""))))
                    continue;
                var chest = NearestContainer(sign, containers, range2);
                if (chest != null)
                {
                    result.Add(chest);
                }
            }
            return result;
        }

        /// <summary>
        /// The cache is keyed by the list instance, so callers must pass the same list object to
        /// reuse an already built lookup.
        /// </summary>
        private SpatialLookup<ServersideQoLZDO> Lookup(List<ServersideQoLZDO> containers)
        {
            if (!_spatialLookups.TryGetValue(containers, out var lookup))
            {
                _spatialLookups[containers] = lookup = new SpatialLookup<ServersideQoLZDO>(
                    containers,
                    c => c.ZDO.GetPosition().x,
                    c => c.ZDO.GetPosition().y,
                    c => c.ZDO.GetPosition().z);
            }
            return lookup;
        }

        /// <summary>
        /// Callers treat a null result as "no container within range2".
        /// </summary>
        private ServersideQoLZDO NearestContainer(ServersideQoLZDO sign, List<ServersideQoLZDO> containers, float range2)
        {
            var p = sign.ZDO.GetPosition();
            return Lookup(containers).Nearest(p.x, p.y, p.z, range2);
        }

        /// <summary>
        /// Unset coordinates default to NaN, which makes the squared magnitude NaN. Any comparison
        /// with NaN is false, so signs without a stored chest position never count as inside the
        /// node.
        /// </summary>
        private static bool LinkedInside(ServersideQoLZDO sign, WarehouseNode node)
        {
            var x = sign.ZDO.GetFloat(AutoChestXKey, float.NaN);
            var y = sign.ZDO.GetFloat(AutoChestYKey, float.NaN);
            var z = sign.ZDO.GetFloat(AutoChestZKey, float.NaN);
            var offset = new Vector3(x, y, z) - node.Input.ZDO.GetPosition();
            return offset.sqrMagnitude <= node.Radius * node.Radius;
        }

        /// <summary>
        /// A blank sign at the chest is claimed, written and marked immediately. Otherwise the
        /// first sighting of an item type, or a change to a different type, only records a pending
        /// entry and returns null. Later calls also return null until the delay has passed, and the
        /// delay is never shorter than 5 seconds: an AutoLabelDelay of 2 waits 5 seconds, while 30
        /// waits 30.
        /// </summary>
        private string CreateAutomaticLabel(ServersideQoLZDO chest, ItemDrop.ItemData item, Dictionary<ServersideQoLZDO, ServersideQoLZDO> blankSigns, string language)
        {
            var label = LocalizedItemName(item, language);
            if (blankSigns.TryGetValue(chest, out var blankSign))
            {
                if (!blankSign.IsOwnerOrUnassigned())
                {
                    blankSign.ClaimOwnership();
                }
                blankSign.Vars.SetText($"<color=white>{label}");
                MarkAutomaticLabel(blankSign, chest, item?.m_shared?.m_name);
                Logger.LogInfo($"Reused blank sign and labeled chest '{label}'.");
                _pendingLabels.Remove(chest);
                return label;
            }
            var now = DateTime.UtcNow;
            var itemType = item?.m_shared?.m_name ?? string.Empty;
            // Comparing ItemType restarts the timer whenever the chest's single item type changes
            // between calls.
            if (!_pendingLabels.TryGetValue(chest, out var pending) || pending.ItemType != itemType)
            {
                _pendingLabels[chest] = new PendingLabel(itemType, now);
                return null;
            }
            if ((now - pending.Since).TotalSeconds < Math.Max(5f, WarehouseConfig.Instance.AutoLabelDelay.Value))
                return null;

            // If placement fails the pending entry is kept, so the next call tries again straight
            // away without waiting through the delay again.
            var position = AutomaticLabelPosition(chest);
            var created = PlacePiece(position, Prefabs.Sign, chest.ZDO.GetRotation(), CreatorMarkers.PlayerIdAndMod);
            if (created == null)
            {
                return null;
            }
            created.Fields<Piece>().Set(x => x.m_canBeRemoved, true);
            created.Vars.SetText($"<color=white>{label}");
            var chestPosition = chest.ZDO.GetPosition();
            // The stored chest coordinates are what LinkedInside and the other label passes later
            // read to link this sign back to its chest.
            created.ZDO.Set(AutoChestXKey, chestPosition.x);
            created.ZDO.Set(AutoChestYKey, chestPosition.y);
            created.ZDO.Set(AutoChestZKey, chestPosition.z);
            created.ZDO.Set(AutoLabelManagedKey, true);
            created.ZDO.Set(AutoLabelItemKey, item?.m_shared?.m_name ?? string.Empty);
            // The Destroyed handler is attached only when the sign is newly added, so repeated
            // calls do not stack duplicate handlers.
            if (_signs.Add(created))
            {
                created.Destroyed += destroyed =>
                {
                    _signs.Remove(destroyed);
                };
            }
            _pendingLabels.Remove(chest);
            Logger.LogInfo($"Created persistent automatic label '{label}'.");
            return label;
        }

        /// <summary>
        /// Generated signs are only moved for chests in _localStorage when that set exists. A sign
        /// within 0.15 of the expected spot (compared as 0.0225) is left where it is.
        /// </summary>
        private void RepairGeneratedLabelPlacement(List<ServersideQoLZDO> containers, float range2)
        {
            // ToList is needed because the loop removes and adds entries in the sign sets while it
            // runs.
            foreach (var sign in StorageSigns.Where(x => x.IsModCreator() && x.ZDO.GetBool(AutoLabelManagedKey)).ToList())
            {
                var chest = LinkedOrNearestContainer(sign, containers, range2);
                if (chest == null || (_localStorage != null && !_localStorage.Contains(chest)))
                {
                    continue;
                }
                var expected = AutomaticLabelPosition(chest);
                if ((sign.ZDO.GetPosition() - expected).sqrMagnitude <= 0.15f * 0.15f)
                {
                    continue;
                }

                // Move generated labels to decorated chest fronts by replacement.
                var replacement = PlacePiece(expected, Prefabs.Sign, chest.ZDO.GetRotation(), CreatorMarkers.PlayerIdAndMod);
                if (replacement == null)
                {
                    continue;
                }
                replacement.Fields<Piece>().Set(x => x.m_canBeRemoved, true);
                // The replacement takes over the old sign's text and item token, so the label's
                // content survives the move.
                replacement.Vars.SetText(sign.Vars.GetText("") ?? string.Empty);
                MarkAutomaticLabel(replacement, chest, sign.ZDO.GetString(AutoLabelItemKey, string.Empty));
                if (_signs.Add(replacement))
                {
                    replacement.Destroyed += destroyed =>
                    {
                        _signs.Remove(destroyed);
                    };
                }
                _signs.Remove(sign);
                _storageSigns?.Remove(sign);
                _storageSigns?.Add(replacement);
                sign.Destroy();
                Logger.LogInfo("Moved a generated storage label from the back to the decorated front of its chest.");
            }
        }

        /// <summary>
        /// Offsets the sign by 0.35 up and 0.65 along the chest's local forward axis, turned by the
        /// chest rotation. An unrotated chest at the origin gives (0, 0.35, 0.65).
        /// </summary>
        private static Vector3 AutomaticLabelPosition(ServersideQoLZDO chest)
        {
            return chest.ZDO.GetPosition() + (chest.ZDO.GetRotation() * new Vector3(0, 0.35f, 0.65f));
        }

        /// <summary>
        /// A null item token is stored as an empty string. Setting AutoLabelManagedKey also makes
        /// any sign passed here count as generated in later passes.
        /// </summary>
        private static void MarkAutomaticLabel(ServersideQoLZDO sign, ServersideQoLZDO chest, string itemToken)
        {
            var position = chest.ZDO.GetPosition();
            sign.ZDO.Set(AutoChestXKey, position.x);
            sign.ZDO.Set(AutoChestYKey, position.y);
            sign.ZDO.Set(AutoChestZKey, position.z);
            sign.ZDO.Set(AutoLabelManagedKey, true);
            sign.ZDO.Set(AutoLabelItemKey, itemToken ?? string.Empty);
        }

        /// <summary>
        /// A sign is processed if it is flagged as managed or has a stored chest X coordinate. When
        /// the sign has no item token, one is inferred from the first non-empty stack in the chest,
        /// or failing that from the sign's display text. Signs for which no token can be found are
        /// left unchanged.
        /// </summary>
        private void RefreshAutomaticLabels(List<ServersideQoLZDO> containers, float range2, ContainerRegistryProcessor registry, string language)
        {
            foreach (var sign in StorageSigns)
            {
                var itemToken = sign.ZDO.GetString(AutoLabelItemKey, string.Empty);
                var generated = sign.ZDO.GetBool(AutoLabelManagedKey);
                var linked = !float.IsNaN(sign.ZDO.GetFloat(AutoChestXKey, float.NaN));
                if (!generated && !linked)
                {
                    continue;
                }
                var chest = LinkedOrNearestContainer(sign, containers, range2);
                if (chest == null || (_localStorage != null && !_localStorage.Contains(chest)))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(itemToken))
                {
                    var first = InventoryFor(registry, chest)?.Items.FirstOrDefault(x => x != null && x.m_stack > 0 && x.m_shared != null);
                    itemToken = first?.m_shared?.m_name;
                    if (string.IsNullOrWhiteSpace(itemToken))
                    {
                        itemToken = FindTokenByDisplayName(PlainText(sign.Vars.GetText("")));
                    }
                    if (string.IsNullOrWhiteSpace(itemToken))
                    {
                        continue;
                    }
                    MarkAutomaticLabel(sign, chest, itemToken);
                }
                var localized = LocalizedTokenName(itemToken, language);
                var text = $"<color=white>{localized}";
                // Text is written only when it differs, which avoids claiming ownership and
                // rewriting signs that are already up to date.
                if (!string.Equals(sign.Vars.GetText(""), text, StringComparison.Ordinal))
                {
                    if (!sign.IsOwnerOrUnassigned())
                    {
                        sign.ClaimOwnership();
                    }
                    sign.Vars.SetText(text);
                }
            }
        }

        /// <summary>
        /// German names are checked before English ones, and the first key whose normalised name
        /// matches is returned. Returns null when nothing matches.
        /// </summary>
        private static string FindTokenByDisplayName(string displayName)
        {
            var normalized = Normalize(displayName);
            return GermanDisplayNames.Concat(EnglishDisplayNames)
                .Where(x => Normalize(x.Value) == normalized)
                .Select(x => x.Key)
                .FirstOrDefault();
        }

        /// <summary>
        /// Looks the name up in the language catalogue first, then in PrefabNames, then falls back
        /// to the raw token. A null token yields an empty string.
        /// </summary>
        private static string LocalizedTokenName(string token, string language)
        {
            // Only a resolved "de" selects the German catalogue; every other language uses the
            // English one.
            var catalog = WarehouseLocalization.Resolve(language) == "de" ? GermanDisplayNames : EnglishDisplayNames;
            if (!string.IsNullOrWhiteSpace(token) && catalog.TryGetValue(token, out var name) && !string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            if (!string.IsNullOrWhiteSpace(token) && PrefabNames.TryGetValue(token, out var prefabName) && !string.IsNullOrWhiteSpace(prefabName))
            {
                return prefabName;
            }
            return token ?? string.Empty;
        }

        /// <summary>
        /// Chests that already have a label or are in use clear their pending entry. Empty or mixed
        /// chests also clear it, so the delay starts over later.
        /// </summary>
        private void LabelHomogeneousStores(List<ServersideQoLZDO> stores, Dictionary<ServersideQoLZDO, string> labels, Dictionary<ServersideQoLZDO, ServersideQoLZDO> blankSigns, ContainerRegistryProcessor registry, string language)
        {
            if (!WarehouseConfig.Instance.AutoCreateLabels.Value)
            {
                return;
            }
            foreach (var chest in stores)
            {
                if (labels.ContainsKey(chest) || chest.Vars.GetInUse(false))
                {
                    _pendingLabels.Remove(chest);
                    continue;
                }
                // A present-but-closed chest has no items in the container registry.
                // Its persistent sign keeps the last known item until the chest opens later.
                if (registry.GetState(chest) == null)
                {
                    continue;
                }
                var stacks = InventoryFor(registry, chest).Items
                    .Where(x => x != null && x.m_stack > 0 && x.m_shared != null)
                    .ToList();
                if (stacks.Count == 0)
                {
                    _pendingLabels.Remove(chest);
                    continue;
                }
                var itemType = stacks[0].m_shared.m_name;
                if (stacks.Any(x => x.m_shared.m_name != itemType))
                {
                    _pendingLabels.Remove(chest);
                    continue;
                }
                var label = CreateAutomaticLabel(chest, stacks[0], blankSigns, language);
                if (!string.IsNullOrEmpty(label))
                {
                    // Adding the new label here lets the caller's map include it within the same
                    // pass.
                    labels[chest] = label;
                }
            }
        }

        private bool IsPrivateContainer(ServersideQoLZDO chest)
        {
            return WarehouseContainerPolicy.IsPrivatePrefab(Processor.GetPrefabInfo(chest).PrefabName);
        }

        /// <summary>
        /// Passes five facts about the chest to the shared policy. hasStorageSign comes from the
        /// caller, and StoresForNode always passes true.
        /// </summary>
        private bool CanManageContainer(ServersideQoLZDO chest, HashSet<ServersideQoLZDO> endpoints, HashSet<ServersideQoLZDO> ignored, bool hasStorageSign)
        {
            return WarehouseContainerPolicy.CanManage(
                endpoints.Contains(chest),
                ignored.Contains(chest),
                IsPrivateContainer(chest),
                chest.Vars.GetInUse(),
                hasStorageSign);
        }

        /// <summary>
        /// Rewrites in white every non-blank, non-delete, non-clean sign whose nearest container is
        /// one of the managed chests.
        /// </summary>
        private void WhitenWarehouseLabels(List<ServersideQoLZDO> managed, List<ServersideQoLZDO> containers, float range2)
        {
            var managedSet = new HashSet<ServersideQoLZDO>(managed);
            foreach (var sign in StorageSigns)
            {
                if (IsRememberedInfo(sign) || IsRememberedBoard(sign) || IsRememberedStats(sign))
                    continue;
                var plain = PlainText(sign.Vars.GetText(""));
                if (IsBlankLabel(plain) || DeleteMarker.IsMatch(plain) || CleanMarker.IsMatch(plain))
                    continue;
                var chest = NearestContainer(sign, containers, range2);
                if (chest != null && managedSet.Contains(chest))
                {
                    WriteWhite(sign, plain);
                }
            }
        }

        /// <summary>
        /// Text that already starts with the white colour tag, ignoring case, is left alone.
        /// Otherwise the text is replaced by the white tag followed by the plain text.
        /// </summary>
        private static void WriteWhite(ServersideQoLZDO sign, string plain)
        {
            if ((sign.Vars.GetText("") ?? string.Empty).StartsWith("<color=white>", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!sign.IsOwnerOrUnassigned())
                sign.ClaimOwnership();
            sign.Vars.SetText($"<color=white>{plain}");
        }

        /// <summary>
        /// An empty inventory counts as single-type. Otherwise every slot's item name must equal
        /// the incoming item's name, and a null inventory gives false.
        /// </summary>
        private static bool IsSingleItemType(IInventory inventory, ItemDrop.ItemData incoming)
        {
            return inventory != null && (inventory.Items.Count == 0 || inventory.Items.All(x => x?.m_shared?.m_name == incoming?.m_shared?.m_name));
        }

        /// <summary>
        /// Null slots and stacks of zero or less are ignored, so an empty inventory passes, while a
        /// null inventory gives false.
        /// </summary>
        private static bool ContainsOnlyWarehouseItems(IInventory inventory)
        {
            return inventory != null && inventory.Items.All(item => item == null || item.m_stack <= 0 || IsWarehouseItem(item));
        }

    }
}
