// Does the host's part for the plug-in: the loader creates each plug-in with its config under a
// config folder and calls Awake, then Start; the game then loads its item database and a creature
// dies. Pass --no-mods to run without the other mods' stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Pelsavex.EpicLootAdjustments;
using UnityEngine;

// Set before any plug-in is created, because BaseUnityPlugin's constructor builds each plug-in's
// config file path from Paths.ConfigPath.
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
Directory.CreateDirectory(Paths.ConfigPath);

var plugins = new List<BaseUnityPlugin>();
if (!args.Contains("--no-mods"))
{
    // Each type in the Mods assembly that derives from BaseUnityPlugin is created through its
    // parameterless constructor; IsSubclassOf leaves out BaseUnityPlugin itself.
    foreach (var type in Assembly.Load("Mods").GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
        plugins.Add((BaseUnityPlugin)Activator.CreateInstance(type));
}
// Added last, so in both passes below the other mods' Awake and Start run before this plug-in's.
plugins.Add(new GameObject("EpicLootAdjustments").AddComponent<Plugin>());
// Awake is looked up among public methods only, while Start is also looked up among non-public
// ones; a plug-in without the method is skipped by the null-conditional call.
foreach (var plugin in plugins)
    plugin.GetType().GetMethod("Awake")?.Invoke(plugin, null);
foreach (var plugin in plugins)
    plugin.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);

// Created after the plug-ins' Awake, so Harmony patches applied there already act on
// SetupLocations.
ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
ZoneSystem.instance.SetupLocations();
var db = new GameObject("_GameMain").AddComponent<ObjectDB>();
// Builds the shared name from "$item_" plus the lowercased name, so MaceIron gets $item_maceiron;
// when materials are given, it adds a recipe needing one of each.
GameObject Item(string name, ItemDrop.ItemData.ItemType type, params GameObject[] materials)
{
    var prefab = new GameObject(name);
    var drop = prefab.AddComponent<ItemDrop>();
    drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
    drop.m_itemData.m_shared.m_itemType = type;
    db.m_items.Add(prefab);
    if (materials.Length > 0)
        db.m_recipes.Add(new Recipe { m_item = drop, m_resources = materials.Select(m => new Piece.Requirement { m_resItem = m.GetComponent<ItemDrop>() }).ToArray() });
    return prefab;
}
var wood = Item("Wood", ItemDrop.ItemData.ItemType.Material);
var iron = Item("Iron", ItemDrop.ItemData.ItemType.Material);
var club = Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, wood);
var mace = Item("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, wood, iron);
db.Awake();

var greyling = new GameObject("Greyling(Clone)");
var drops = greyling.AddComponent<CharacterDrop>();
drops.m_character = greyling.AddComponent<Character>();
drops.m_drops.AddRange(new[] { new KeyValuePair<GameObject, int>(wood, 1), new(club, 1), new(mace, 1) });
foreach (var drop in drops.GenerateDropList())
    Console.WriteLine($"Greyling drops {drop.Key.name} x{drop.Value}");
