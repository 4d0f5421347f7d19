// The host's part for the tests, done once per run: the loader starts the creature-level mod's
// stand-in and the plug-in (Awake, then Start) with a config folder holding a Drop That file, and
// the game loads a small item database. The log is captured so tests can read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Pelsavex.EpicLootAdjustments;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelsavex.EpicLootAdjustments.Tests;

public static class World
{
    private static readonly StringBuilder LogText = new StringBuilder();
    public static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
    public static ObjectDB Db;
    private static int _nextPosition = 1000;

    static World()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "epicloot-adjustments-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(Path.Combine(Paths.ConfigPath, "drop_that.character_drop.BossBonusTools.cfg"), new[]
        {
            "# Bonus tools", "[Troll.0]", "PrefabName = PickaxeIron", "EnableConfig = true",
            "[Troll.1]", "PrefabName = MaceIron", "[Troll.2]", "PrefabName = AxeSilver",
            "[Greyling.0]", "PrefabName = PickaxeIron", "EnableConfig = false"
        });
        Console.SetOut(new StringWriter(LogText));

        var cllc = (BaseUnityPlugin)Activator.CreateInstance(Assembly.Load("Mods").GetType("CreatureLevelControl.CreatureLevelControl"));
        cllc.GetType().GetMethod("Awake").Invoke(cllc, null);
        var plugin = new GameObject("EpicLootAdjustments").AddComponent<Plugin>();
        plugin.Awake();
        typeof(Plugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

        ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        Db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        foreach (var material in new[] { "Wood", "Iron", "Silver", "BlackMetal", "BlackMarble" })
            Item(material, ItemDrop.ItemData.ItemType.Material);
        Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Wood");
        Item("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Wood", "Iron");
        Item("PickaxeIron", ItemDrop.ItemData.ItemType.Tool, "Wood", "Iron");
        Item("AxeSilver", ItemDrop.ItemData.ItemType.Tool, "Wood", "Silver");
        Item("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Silver");
        Item("SwordBlackMetal", ItemDrop.ItemData.ItemType.OneHandedWeapon, "BlackMetal");
        Item("SwordMistwalker", ItemDrop.ItemData.ItemType.OneHandedWeapon, "BlackMarble");
        Db.Awake();
    }

    /// <summary>Touches the static constructor, so the host has started.</summary>
    public static void Start() { }

    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, params string[] materials)
    {
        var prefab = new GameObject(name);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = prefab;
        Db.m_items.Add(prefab);
        if (materials.Length > 0)
            Db.m_recipes.Add(new Recipe { m_item = drop, m_resources = materials.Select(m => new Piece.Requirement { m_resItem = Items[m].GetComponent<ItemDrop>() }).ToArray() });
        return Items[name] = prefab;
    }

    public static int LogMark => LogText.Length;

    public static string LogSince(int mark) => LogText.ToString(mark, LogText.Length - mark);

    /// <summary>A fresh spot with the given biome, so the plug-in's last-position cache never answers for it.</summary>
    public static Vector3 Spot(Heightmap.Biome biome)
    {
        var position = new Vector3(_nextPosition++, 0f, 0f);
        ZoneSystem.instance.m_biomes[position] = biome;
        return position;
    }

    /// <summary>The plug-in's bound setting held in a (private) static field of one of its classes.</summary>
    public static ConfigEntry<T> Setting<T>(Type owner, string field) => Traverse.Create(owner).Field(field).GetValue<ConfigEntry<T>>();

    /// <summary>Runs body with a setting changed, then puts the old value back.</summary>
    public static void With<T>(ConfigEntry<T> setting, T value, Action body)
    {
        T old = setting.Value;
        setting.Value = value;
        try { body(); }
        finally { setting.Value = old; }
    }

    /// <summary>A dying creature of the given prefab at a position; the game builds its drop list.</summary>
    public static List<KeyValuePair<GameObject, int>> Kill(string prefab, Vector3 position, Action<Character> setup, params string[] drops)
    {
        var body = new GameObject(prefab + "(Clone)");
        body.transform.position = position;
        var characterDrop = body.AddComponent<CharacterDrop>();
        characterDrop.m_character = body.AddComponent<Character>();
        setup?.Invoke(characterDrop.m_character);
        characterDrop.m_drops.AddRange(drops.Select(d => new KeyValuePair<GameObject, int>(Items[d], 1)));
        return characterDrop.GenerateDropList();
    }

    public static int Count(List<KeyValuePair<GameObject, int>> drops, string item) => drops.Single(d => d.Key.name == item).Value;
}
