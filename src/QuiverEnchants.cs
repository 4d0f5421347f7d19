/*
 * Lets EpicLoot enchants on a BetterArchery quiver count toward the player's stats, roll effects
 * meant for Utility or Shoulder items, and survive a logout. ApplyIfReady waits until
 * BetterArchery's types exist, caches the reflection handles, and patches EpicLoot's item-type and
 * item-info checks. It then hooks the quiver into EpicLoot's equipment and inventory providers and
 * its change listener, and puts postfixes and prefixes on BetterArchery's equip methods and on the
 * game's save methods. On equip or load the quiver's enchant JSON is restored from the player's
 * ZDO, and on any change or save it is copied back. All of this runs through static handles shared
 * by every method, and the _applied flag makes setup happen once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Count EpicLoot enchant effects on an equipped BetterArchery quiver, and
    /// make those enchants round-trip a logout. No hard reference to
    /// BetterArchery or EpicLoot is taken at load: the quiver is mapped in
    /// through EpicLoot's own equipment-provider hook, every BetterArchery and
    /// EpicLoot call is reflection-based, so without either mod installed this
    /// is a no-op.
    /// </summary>
    public static class QuiverEnchants
    {
        /// <summary>
        /// Identifies this code to EpicLoot; the same id registers both the equipment provider and
        /// the inventory provider with its save handler.
        /// </summary>
        private const string ProviderId = "pelsavex.betterarchery.quiver";
        /// <summary>
        /// ZDO string key on the player's network object that holds the quiver's last persisted
        /// EpicLoot JSON between sessions.
        /// </summary>
        private const string MagicZdoKey = "pelsavex.QuiverEpicLoot";
        /// <summary>
        /// Key in the quiver's m_customData from which ReadMagicJson takes EpicLoot's magic-item
        /// JSON.
        /// </summary>
        private const string EpicLootMagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        /// <summary>
        /// Read through Enabled(), which treats a null entry as off, so every hook does nothing
        /// until Bind has run.
        /// </summary>
        public static ConfigEntry<bool> EnableQuiverEnchants;
        /// <summary>
        /// Reflection handles filled by ResolveLookups; any of them may stay null when its type or
        /// member is absent, and every user checks for null before invoking.
        /// </summary>
        private static MethodInfo _getSlotItem;
        private static MethodInfo _isMagic;
        private static MethodInfo _invalidateCache;
        private static MethodInfo _applyMagicJson;
        private static MethodInfo _initCustomData;
        private static FieldInfo _slotNameField;
        private static FieldInfo _slotDataField;
        private static FieldInfo _allowedItemTypes;
        private static Harmony _harmony;
        /// <summary>
        /// Becomes true only after the whole setup finishes; if neither equipment hook can be made
        /// it stays false, so a later retry runs the setup again.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Keeps the "not loaded yet" message to one log line however many times the retry path
        /// runs.
        /// </summary>
        private static bool _loggedMissing;
        /// <summary>
        /// Logs the restore message for the first successful restore only; later restores are
        /// silent.
        /// </summary>
        private static bool _loggedRestore;

        /// <summary>
        /// Must run before setup completes, because the final log message in ApplyIfReady reads
        /// EnableQuiverEnchants.Value directly without a null check.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            EnableQuiverEnchants = config.Bind(
                "Compatibility",
                "EnableQuiverEnchants",
                true,
                "Count EpicLoot enchant effects on an equipped BetterArchery quiver "
                + "toward character stats, and keep those enchants when you log out. "
                + "Treats the quiver as Utility for EpicLoot enchant rolls and "
                + "color-shard slot lookup. Unique shards such as Firewalker already work "
                + "because they are not slot-typed; color shards need this mapping.");
        }

        public static void TryPatch(Harmony harmony)
        {
            // Stored so that later RetryIfNeeded calls can patch with the same instance; until
            // this runs, ApplyIfReady returns early without marking itself applied.
            _harmony = harmony;
            ApplyIfReady();
        }

        /// <summary>
        /// BetterArchery may not be loaded yet when this first runs, so patchers
        /// re-run this from their ObjectDB hooks until everything is in place.
        /// </summary>
        public static void RetryIfNeeded()
        {
            ApplyIfReady();
        }

        /// <summary>
        /// Idempotent setup: returns at once after one success, and returns without side effects
        /// while BetterArchery or the Harmony instance is missing, so callers may invoke it
        /// repeatedly.
        /// </summary>
        private static void ApplyIfReady()
        {
            if (_applied)
            {
                return;
            }

            // Reflection only: nothing from BetterArchery is referenced at
            // compile time, so this DLL loads without the mod.
            if (AccessTools.TypeByName("BetterArchery.Patches") == null
                && AccessTools.TypeByName("Common.CustomSlotCreator") == null)
            {
                if (!_loggedMissing)
                {
                    _loggedMissing = true;
                    Plugin.Log.LogInfo(
                        "BetterArchery is not loaded yet. Quiver enchant compatibility will retry when ObjectDB loads.");
                }
                return;
            }

            if (_harmony == null)
            {
                return;
            }

            // Lookups come first because the postfixes and provider callbacks installed next all
            // rely on the cached handles.
            ResolveLookups();
            // These two patches are attempted even when the equipment hook below fails, and their
            // failures are logged but do not stop setup.
            PatchEffectItemTypes(_harmony);
            PatchShardCategory(_harmony);

            // EpicLoot's provider API is tried first; the GetMagicEquipment postfix is installed
            // only when registration returns false, so the quiver is supplied through one route,
            // not both.
            if (!RegisterProvider() && !PatchGetMagicEquipment(_harmony))
            {
                Plugin.Log.LogWarning("Could not hook EpicLoot equipment for BetterArchery quivers.");
                return;
            }

            // Inventory provider and change listener are optional: each returns quietly when its
            // EpicLoot method is missing and logs a warning only on an exception.
            RegisterInventorySave();
            ListenForMagicChanges();

            // Every BetterArchery method that equips, unequips or reloads the quiver gets the same
            // postfix; a method missing by name is skipped without a log.
            PatchBetterArcheryEquip(_harmony, "EquipItemPostfix");
            PatchBetterArcheryEquip(_harmony, "UnequipItemPostfix");
            PatchBetterArcheryEquip(_harmony, "SyncQuiverFromZdo");
            PatchBetterArcheryEquip(_harmony, "InventoryLoadPostfix");
            PatchInventorySave(_harmony);
            PatchPlayerSave(_harmony);

            _applied = true;
            Plugin.Log.LogInfo(
                EnableQuiverEnchants.Value
                    ? "BetterArchery quiver enchants count toward character stats, roll Utility/Shoulder effects, accept Utility-slot shards, and are saved with the character."
                    : "BetterArchery quiver enchants are left as EpicLoot ships them (not applied)."
            );
        }

        /// <summary>
        /// Callback handed to EpicLoot as the equipment provider; it always returns a new list,
        /// empty when disabled, without a player, or when the quiver isn't magic, and otherwise
        /// holding just the quiver.
        /// </summary>
        public static List<ItemDrop.ItemData> GetExtraEquipped(Player player)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            if (!Enabled() || player == null)
            {
                return result;
            }

            ItemDrop.ItemData quiver = ReadQuiver(player);
            if (quiver != null && IsMagicItem(quiver))
            {
                result.Add(quiver);
            }
            return result;
        }

        public static void AfterGetMagicEquipment(Player player, List<ItemDrop.ItemData> __result)
        {
            if (!Enabled() || player == null || __result == null)
            {
                return;
            }

            ItemDrop.ItemData quiver = ReadQuiver(player);
            if (quiver == null || !IsMagicItem(quiver) || __result.Contains(quiver))
            {
                return;
            }
            __result.Add(quiver);
        }

        /// <summary>Restores and saves the quiver's magic data, then clears EpicLoot's effect cache.</summary>
        public static void AfterQuiverEquipChanged()
        {
            // Restore runs before persist so a quiver that comes back without enchant data first
            // gets the saved JSON; persist then writes the current data, and the cache is cleared
            // last so EpicLoot recomputes effects with the new quiver state.
            RestoreQuiverMagic(Player.m_localPlayer);
            PersistQuiverMagic(Player.m_localPlayer);
            InvalidateCache();
        }

        /// <summary>
        /// Prefix on Inventory.Save; only the local player's own inventory triggers a write, and
        /// any other Inventory instance passes through untouched.
        /// </summary>
        public static void BeforeInventorySave(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null || player.GetInventory() != __instance)
            {
                return;
            }
            PersistQuiverMagic(player);
        }

        public static void BeforePlayerSave(Player __instance)
        {
            // Prefix on Player.Save; PersistQuiverMagic itself handles a null player, a disabled
            // setting and a non-owned ZDO.
            PersistQuiverMagic(__instance);
        }

        /// <summary>
        /// Registered as EpicLoot's magic-item change listener; the reason string is ignored and
        /// only items recognised as quivers cause a persist.
        /// </summary>
        public static void OnMagicItemChanged(ItemDrop.ItemData item, string reason)
        {
            if (!Enabled() || item == null || !IsQuiverItem(item))
            {
                return;
            }
            PersistQuiverMagic(Player.m_localPlayer);
        }

        private static bool Enabled()
        {
            // Null-safe so patched hooks can fire before Bind without throwing.
            return EnableQuiverEnchants != null && EnableQuiverEnchants.Value;
        }

        /// <summary>
        /// Each type is looked up on its own, so a missing type leaves only its handles null and
        /// the rest still resolve.
        /// </summary>
        private static void ResolveLookups()
        {
            System.Type slotCreator = AccessTools.TypeByName("Common.CustomSlotCreator");
            if (slotCreator != null)
            {
                // Tries the Humanoid overload first and falls back to a Player overload;
                // ReadQuiver passes a Player, which fits either signature.
                _getSlotItem = AccessTools.Method(slotCreator, "GetSlotItem", new[] { typeof(Humanoid), typeof(string) })
                    ?? AccessTools.Method(slotCreator, "GetSlotItem", new[] { typeof(Player), typeof(string) });
                _slotDataField = AccessTools.Field(slotCreator, "customSlotItemData");
            }

            System.Type betterArchery = AccessTools.TypeByName("BetterArchery.Patches");
            if (betterArchery != null)
            {
                _slotNameField = AccessTools.Field(betterArchery, "QuiverSlotName");
            }

            System.Type itemData = AccessTools.TypeByName("EpicLoot.ItemDataExtensions");
            if (itemData != null)
            {
                _isMagic = AccessTools.Method(itemData, "IsMagic", new[] { typeof(ItemDrop.ItemData) });
                _initCustomData = AccessTools.Method(itemData, "InitializeCustomData", new[] { typeof(ItemDrop.ItemData) });
            }

            System.Type api = AccessTools.TypeByName("EpicLoot.API");
            if (api != null)
            {
                _invalidateCache = AccessTools.Method(api, "InvalidatePlayerEffectCache", new[] { typeof(Player) });
                _applyMagicJson = AccessTools.Method(api, "ApplyMagicItemJson", new[] { typeof(ItemDrop.ItemData), typeof(string) });
            }

            System.Type requirements = AccessTools.TypeByName("EpicLoot.MagicItemEffectRequirements");
            if (requirements != null)
            {
                _allowedItemTypes = AccessTools.Field(requirements, "AllowedItemTypes");
            }
        }

        /// <summary>
        /// Counts as success only when the invoked method returns a boolean true; a missing method,
        /// a non-boolean result or a thrown exception all return false, which triggers the
        /// GetMagicEquipment fallback.
        /// </summary>
        private static bool RegisterProvider()
        {
            System.Type api = AccessTools.TypeByName("EpicLoot.API");
            MethodInfo register = api == null ? null
                : AccessTools.Method(api, "RegisterEquipmentProvider");
            if (register == null)
            {
                return false;
            }

            // The method group is bound to a typed Func; if EpicLoot's parameter type differs,
            // Invoke throws and the catch below reports failure.
            Func<Player, List<ItemDrop.ItemData>> provider = GetExtraEquipped;
            try
            {
                object result = register.Invoke(null, new object[] { ProviderId, provider });
                return result is bool ok && ok;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "EpicLoot RegisterEquipmentProvider failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Both API methods must exist before anything is registered; the provider is registered
        /// before its save handler, and an exception from either is logged without stopping setup.
        /// </summary>
        private static void RegisterInventorySave()
        {
            System.Type api = AccessTools.TypeByName("EpicLoot.API");
            if (api == null)
            {
                return;
            }

            MethodInfo register = AccessTools.Method(
                api,
                "RegisterInventoryProvider");
            MethodInfo saveHandler = AccessTools.Method(
                api,
                "RegisterInventoryProviderSaveHandler");
            if (register == null || saveHandler == null)
            {
                return;
            }

            try
            {
                // Registers item listing and counting by name; the last two callbacks ignore their
                // arguments and always return 0.
                register.Invoke(null, new object[]
                {
                    ProviderId,
                    new Func<List<ItemDrop.ItemData>>(GetProviderItems),
                    new Func<string, int>(CountProviderItem),
                    new Func<string, int, int>((name, amount) => 0),
                    new Func<ItemDrop.ItemData, int, int>((item, amount) => 0)
                });
                saveHandler.Invoke(null, new object[]
                {
                    ProviderId,
                    new Func<ItemDrop.ItemData, bool>(SaveProviderItem)
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("EpicLoot quiver inventory provider failed: " + e.Message);
            }
        }

        /// <summary>
        /// Lists the quiver only when it is not already in the player's inventory grid, so an item
        /// reachable both ways is not counted twice.
        /// </summary>
        private static List<ItemDrop.ItemData> GetProviderItems()
        {
            var result = new List<ItemDrop.ItemData>();
            Player player = Player.m_localPlayer;
            if (!Enabled() || player == null)
            {
                return result;
            }

            ItemDrop.ItemData quiver = ReadQuiver(player);
            Inventory inventory = player.GetInventory();
            if (quiver != null && (inventory == null || !inventory.ContainsItem(quiver)))
            {
                result.Add(quiver);
            }
            return result;
        }

        /// <summary>
        /// Example: with a quiver whose m_name equals sharedName, a stack of 1, and no copy in the
        /// inventory, this returns 1; a disabled setting, a name mismatch, no quiver, or a quiver
        /// already in the inventory returns 0.
        /// </summary>
        private static int CountProviderItem(string sharedName)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData quiver = ReadQuiver(player);
            if (!Enabled() || quiver?.m_shared == null || quiver.m_shared.m_name != sharedName)
            {
                return 0;
            }

            // A null player only reaches here if ReadQuiver still found a quiver; the null check
            // keeps GetInventory from being called on it.
            Inventory inventory = player == null ? null : player.GetInventory();
            return inventory != null && inventory.ContainsItem(quiver) ? 0 : quiver.m_stack;
        }

        /// <summary>
        /// Claims the item by returning true after persisting when it looks like a quiver; any
        /// other item returns false and is left to other handlers.
        /// </summary>
        private static bool SaveProviderItem(ItemDrop.ItemData item)
        {
            if (item == null || !IsQuiverItem(item))
            {
                return false;
            }
            PersistQuiverMagic(Player.m_localPlayer);
            return true;
        }

        /// <summary>
        /// EpicLoot's own change hook, so a quiver enchant that lands AFTER the
        /// equip event (a re-roll at the enchanting table, for one) is still
        /// saved.
        /// </summary>
        private static void ListenForMagicChanges()
        {
            // Registration failure only loses saving for enchants applied after equip; equip and
            // save hooks still persist.
            System.Type api = AccessTools.TypeByName("EpicLoot.API");
            MethodInfo register = api == null ? null
                : AccessTools.Method(api, "AddMagicItemChangedListener");
            if (register == null)
            {
                return;
            }

            try
            {
                register.Invoke(null, new object[] { (Action<ItemDrop.ItemData, string>)OnMagicItemChanged });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not listen for EpicLoot magic-item changes: " + e.Message);
            }
        }

        /// <summary>
        /// Lets quivers take effects whose item-type requirements list Utility
        /// or Shoulder items.
        /// </summary>
        private static void PatchEffectItemTypes(Harmony harmony)
        {
            // The item-type check is patched with a postfix that can only widen EpicLoot's answer
            // for quivers, never narrow it.
            System.Type requirements = AccessTools.TypeByName("EpicLoot.MagicItemEffectRequirements");
            MethodInfo method = requirements == null ? null
                : AccessTools.Method(requirements, "AllowByItemType", new[] { typeof(ItemDrop.ItemData) });
            if (method == null)
            {
                Plugin.Log.LogWarning("Could not hook EpicLoot effect item types for quivers.");
                return;
            }

            try
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(QuiverEnchants), nameof(QuiverEnchants.AfterAllowByItemType)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch EpicLoot AllowByItemType for quivers: " + e.Message);
            }
        }

        /// <summary>
        /// Report Utility as the item-info type of quivers so color shards that
        /// target the Utility slot apply.
        /// </summary>
        private static void PatchShardCategory(Harmony harmony)
        {
            // The return type must be string because the postfix assigns a string to __result; any
            // other signature is skipped with a warning.
            System.Type classifier = AccessTools.TypeByName("EpicLoot.GatedItemType.ItemTypeClassifier");
            MethodInfo method = classifier == null ? null
                : AccessTools.Method(classifier, "GetItemInfoType");
            if (method == null || method.ReturnType != typeof(string))
            {
                Plugin.Log.LogWarning("Could not hook EpicLoot item-info type for quiver shard sockets.");
                return;
            }

            try
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(QuiverEnchants), nameof(QuiverEnchants.AfterGetItemInfoType)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch EpicLoot GetItemInfoType for quivers: " + e.Message);
            }
        }

        /// <summary>
        /// Overrides EpicLoot's computed type only for quiver items while enabled, so shard lookups
        /// treat the quiver as Utility.
        /// </summary>
        public static void AfterGetItemInfoType(ItemDrop.ItemData item, ref string __result)
        {
            if (!Enabled() || !IsQuiverItem(item))
            {
                return;
            }
            __result = "Utility";
        }

        /// <summary>
        /// Leaves a true result untouched and turns false into true only for a quiver whose effect
        /// lists "Utility" or "Shoulder". Example: AllowedItemTypes ["Shoulder", "Legs"] gives
        /// true; ["Bow"] stays false; a null or empty list stays false.
        /// </summary>
        public static void AfterAllowByItemType(object __instance, ItemDrop.ItemData itemData, ref bool __result)
        {
            if (__result || !Enabled() || !IsQuiverItem(itemData) || _allowedItemTypes == null)
            {
                return;
            }

            try
            {
                // Any failure reading the field, or a value that is not an IList, leaves
                // EpicLoot's original false in place.
                IList allowed = _allowedItemTypes.GetValue(__instance) as IList;
                if (allowed == null || allowed.Count == 0)
                {
                    return;
                }
                for (int i = 0; i < allowed.Count; i++)
                {
                    // Non-string entries become null and simply fail the comparison, which is
                    // case-sensitive.
                    string type = allowed[i] as string;
                    if (type == "Utility" || type == "Shoulder")
                    {
                        __result = true;
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fallback route: returns true only when the postfix was actually applied, which
        /// ApplyIfReady needs to decide whether setup may continue.
        /// </summary>
        private static bool PatchGetMagicEquipment(Harmony harmony)
        {
            System.Type playerExtensions = AccessTools.TypeByName("EpicLoot.PlayerExtensions");
            MethodInfo method = playerExtensions == null ? null
                : AccessTools.Method(playerExtensions, "GetMagicEquipment");
            if (method == null)
            {
                return false;
            }

            try
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(QuiverEnchants), nameof(QuiverEnchants.AfterGetMagicEquipment)));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch EpicLoot GetMagicEquipment: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks the method up by name only, so any overload AccessTools resolves is patched; the
        /// shared postfix takes no parameters and fits any signature.
        /// </summary>
        private static void PatchBetterArcheryEquip(Harmony harmony, string methodName)
        {
            System.Type patches = AccessTools.TypeByName("BetterArchery.Patches");
            MethodInfo method = patches == null ? null : AccessTools.Method(patches, methodName);
            if (method == null)
            {
                return;
            }

            try
            {
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(QuiverEnchants), nameof(QuiverEnchants.AfterQuiverEquipChanged)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not patch BetterArchery " + methodName + ": " + e.Message);
            }
        }

        private static void PatchInventorySave(Harmony harmony)
        {
            // Prefix rather than postfix, so the quiver JSON is stored on the ZDO before the
            // game's own save code runs.
            MethodInfo method = AccessTools.Method(typeof(Inventory), nameof(Inventory.Save));
            if (method == null)
            {
                return;
            }

            try
            {
                harmony.Patch(
                    method,
                    prefix: new HarmonyMethod(
                        typeof(QuiverEnchants),
                        nameof(QuiverEnchants.BeforeInventorySave)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Could not patch Inventory.Save for quiver enchants: " + e.Message);
            }
        }

        /// <summary>
        /// Same prefix approach as the inventory save, covering saves that go through Player.Save.
        /// </summary>
        private static void PatchPlayerSave(Harmony harmony)
        {
            MethodInfo method = AccessTools.Method(typeof(Player), nameof(Player.Save));
            if (method == null)
            {
                return;
            }

            try
            {
                harmony.Patch(
                    method,
                    prefix: new HarmonyMethod(
                        typeof(QuiverEnchants),
                        nameof(QuiverEnchants.BeforePlayerSave)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Could not patch Player.Save for quiver enchants: " + e.Message);
            }
        }

        /// <summary>
        /// Copies the quiver's EpicLoot data onto the player's ZDO so it
        /// survives a logout.
        /// </summary>
        private static void PersistQuiverMagic(Player player)
        {
            // A quiver without EpicLoot data, such as one just reloaded, never overwrites the saved
            // entry; no quiver, or one whose enchants were removed, replaces it, so neither another
            // quiver nor the disenchanted one gets the old enchants back.
            if (!Enabled() || player == null)
            {
                return;
            }

            // Slot lookup first; the equipped-items scan covers a quiver the slot lookups could
            // not find.
            ItemDrop.ItemData quiver = ReadQuiver(player) ?? FindEquippedQuiver(player);
            string json = ReadMagicJson(quiver) ?? "";
            if (quiver != null && json.Length == 0)
            {
                return;
            }

            ZDO zdo = GetZdo(player);
            // Only the owner writes, so a ZDO held by another peer is never changed from here.
            if (zdo == null || !zdo.IsOwner())
            {
                return;
            }

            // Skips Set when the stored string already matches; absent keys read as an empty
            // string, which is what no quiver writes.
            string previous = zdo.GetString(MagicZdoKey, "");
            if (previous == json)
            {
                return;
            }
            zdo.Set(MagicZdoKey, json);
        }

        /// <summary>
        /// If the quiver already carries effects, its data wins and is saved; only a quiver without
        /// effects gets the ZDO copy applied. Example: after load the custom data lacks
        /// "EffectType" while the ZDO holds JSON with it, so that JSON is applied.
        /// </summary>
        private static void RestoreQuiverMagic(Player player)
        {
            if (!Enabled() || player == null)
            {
                return;
            }

            ItemDrop.ItemData quiver = ReadQuiver(player) ?? FindEquippedQuiver(player);
            if (quiver == null)
            {
                return;
            }

            if (_initCustomData != null)
            {
                try
                {
                    // Gives EpicLoot a chance to set up the item's custom data before it is read;
                    // a throw here is swallowed and the restore continues.
                    _initCustomData.Invoke(null, new object[] { quiver });
                }
                catch
                {
                }
            }

            if (HasEffectList(ReadMagicJson(quiver)))
            {
                PersistQuiverMagic(player);
                return;
            }

            ZDO zdo = GetZdo(player);
            // A missing ZDO yields null and an absent key yields an empty string; HasEffectList
            // rejects both, so nothing is applied.
            string saved = zdo == null ? null : zdo.GetString(MagicZdoKey, "");
            if (!HasEffectList(saved) || _applyMagicJson == null)
            {
                return;
            }

            try
            {
                _applyMagicJson.Invoke(null, new object[] { quiver, saved });
                if (!_loggedRestore)
                {
                    _loggedRestore = true;
                    Plugin.Log.LogInfo("Restored EpicLoot quiver enchant data after load.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not restore quiver enchant data: " + e.Message);
            }
        }

        /// <summary>
        /// Asks BetterArchery's GetSlotItem first; a null result or a throw falls through to
        /// reading its static slot dictionary directly.
        /// </summary>
        private static ItemDrop.ItemData ReadQuiver(Player player)
        {
            string slot = SlotName();
            if (_getSlotItem != null)
            {
                try
                {
                    ItemDrop.ItemData item = _getSlotItem.Invoke(null, new object[] { player, slot }) as ItemDrop.ItemData;
                    if (item != null)
                    {
                        return item;
                    }
                }
                catch
                {
                }
            }
            return ReadQuiverFromSlotMap(player, slot);
        }

        /// <summary>Fallback when the equip-slot map is stale or BetterArchery changes its slot key.</summary>
        private static ItemDrop.ItemData FindEquippedQuiver(Player player)
        {
            // Scans the inventory's equipped items and returns the first whose name marks it as a
            // quiver, or null when none does.
            Inventory inventory = player == null ? null : player.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            List<ItemDrop.ItemData> equipped = inventory.GetEquippedItems();
            if (equipped == null)
            {
                return null;
            }

            for (int i = 0; i < equipped.Count; i++)
            {
                if (IsQuiverItem(equipped[i]))
                {
                    return equipped[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Expects a static dictionary keyed by player whose values are dictionaries keyed by slot
        /// name; any other shape, or no entry for this player, yields null.
        /// </summary>
        private static ItemDrop.ItemData ReadQuiverFromSlotMap(Player player, string slot)
        {
            if (_slotDataField == null)
            {
                return null;
            }

            object value;
            try
            {
                value = _slotDataField.GetValue(null);
            }
            catch
            {
                return null;
            }

            IDictionary outer = value as IDictionary;
            if (outer == null)
            {
                return null;
            }

            object inner = null;
            if (outer.Contains(player))
            {
                inner = outer[player];
            }

            IDictionary map = inner as IDictionary;
            if (map != null)
            {
                // The exact slot key is tried first; if it is absent or holds no item, the first
                // quiver-looking item in any of the player's slots is used instead.
                if (map.Contains(slot))
                {
                    ItemDrop.ItemData item = map[slot] as ItemDrop.ItemData;
                    if (item != null)
                    {
                        return item;
                    }
                }

                foreach (System.Collections.DictionaryEntry entry in map)
                {
                    ItemDrop.ItemData item = entry.Value as ItemDrop.ItemData;
                    if (item != null && IsQuiverItem(item))
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Name-based test: true when the drop prefab's name or the shared m_name contains "quiver"
        /// in any letter case, so a prefab named with "Quiver" anywhere in it matches.
        /// </summary>
        private static bool IsQuiverItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            string prefabName = item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
            if (!string.IsNullOrEmpty(prefabName)
                && prefabName.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            string shared = item.m_shared == null ? null : item.m_shared.m_name;
            return !string.IsNullOrEmpty(shared)
                && shared.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses BetterArchery's own slot-name field when it yields a non-empty string; a missing
        /// field, a null or empty value, or a throw falls back to "quiver".
        /// </summary>
        private static string SlotName()
        {
            if (_slotNameField != null)
            {
                try
                {
                    string value = _slotNameField.GetValue(null) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                catch
                {
                }
            }
            return "quiver";
        }

        /// <summary>
        /// Returns false whenever EpicLoot's check is missing, throws, or returns a non-boolean, so
        /// an unverified quiver is never reported as equipped magic.
        /// </summary>
        private static bool IsMagicItem(ItemDrop.ItemData item)
        {
            if (item == null || _isMagic == null)
            {
                return false;
            }
            try
            {
                object result = _isMagic.Invoke(null, new object[] { item });
                return result is bool ok && ok;
            }
            catch
            {
                return false;
            }
        }

        private static string ReadMagicJson(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return null;
            }

            string json;
            // Null when the item has no custom data or no EpicLoot entry, which callers treat the
            // same as having no effects.
            return item.m_customData.TryGetValue(EpicLootMagicKey, out json) ? json : null;
        }

        /// <summary>
        /// Plain substring test rather than a JSON parse: any non-empty string containing
        /// "EffectType" with that exact case passes.
        /// </summary>
        private static bool HasEffectList(string json)
        {
            return !string.IsNullOrEmpty(json)
                   && json.IndexOf("EffectType", StringComparison.Ordinal) >= 0;
        }

        private static ZDO GetZdo(Player player)
        {
            // Without a network view there is no ZDO, and callers then skip both saving and
            // restoring.
            if (player == null || player.m_nview == null)
            {
                return null;
            }
            return player.m_nview.GetZDO();
        }

        /// <summary>
        /// Only the local player's cache is cleared; a missing EpicLoot method or a thrown
        /// exception leaves the cache as it was.
        /// </summary>
        private static void InvalidateCache()
        {
            if (_invalidateCache == null || Player.m_localPlayer == null)
            {
                return;
            }
            try
            {
                _invalidateCache.Invoke(null, new object[] { Player.m_localPlayer });
            }
            catch
            {
            }
        }
    }
}
