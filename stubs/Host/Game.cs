// Stand-in for the game's own classes: only the members the plug-in calls, with small real
// bodies so a run can call them and see a patch act. Methods that the plug-in patches are kept
// out of inlining so Harmony can patch them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    /// <summary>
    /// Searches the list by object name each time, so an item added after Awake is found; the game
    /// looks names up in a table built earlier.
    /// </summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (var item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir,
            Fish, TwoHandedWeaponLeft, AmmoNonEquipable
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class HitData
{
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public HitData m_lastHit;
    public bool m_boss;
    public int m_level = 1;

    public bool IsBoss() => m_boss;
    public int GetLevel() => m_level;
    /// <summary>Stars are the levels above the first.</summary>
    public int GetStarLevel() => m_level - 1;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public HashSet<string> m_uniqueKeys = new HashSet<string>();
    public int m_saveCount;

    public bool HaveUniqueKey(string name) => m_uniqueKeys.Contains(name);
    public void AddUniqueKey(string name) => m_uniqueKeys.Add(name);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        m_inventory.Save();
        m_saveCount++;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_saveCount;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save() => m_saveCount++;
}

public class CharacterDrop : MonoBehaviour
{
    public Character m_character;
    public List<KeyValuePair<GameObject, int>> m_drops = new List<KeyValuePair<GameObject, int>>();

    /// <summary>The game's roll is replaced by a copy of the fixed drop table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => new List<KeyValuePair<GameObject, int>>(m_drops);
}

public class Heightmap
{
    /// <summary>
    /// In the game, Biome is a bit-flag enum (Meadows 1, Swamp 2, Mountain 4 and so on), so biomes
    /// can be combined with |; here the values run from 0 to 9, and combining or masking them gives
    /// other biomes.
    /// </summary>
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
    public enum BiomeArea { Edge, Median }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>The biome answered for a position: an exact entry, else m_defaultBiome.</summary>
    public Dictionary<Vector3, Heightmap.Biome> m_biomes = new Dictionary<Vector3, Heightmap.Biome>();
    public Heightmap.Biome m_defaultBiome = Heightmap.Biome.Meadows;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public List<string> m_locations = new List<string>();

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        // The normal always points straight up, the area is always Median and no heightmap is
        // returned; the game samples the terrain under the point.
        normal = new Vector3(0f, 1f, 0f);
        biome = m_biomes.TryGetValue(p, out var b) ? b : m_defaultBiome;
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    /// <summary>Places the vanilla locations, the far-north boss room among them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        m_locations.Clear();
        m_locations.Add("DN_Bossroom:FrozenKing");
    }
}

public class ZDO
{
    public bool m_owner = true;
    public Dictionary<string, string> m_strings = new Dictionary<string, string>();
    public bool IsOwner() => m_owner;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
}

public class ZSFX : MonoBehaviour
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public int m_playCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play() => m_playCount++;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>Instantiates every effect prefab at the position, under the parent if one is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Transform baseParent = null)
    {
        var result = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = Object.Instantiate(m_effectPrefabs[i]);
            result[i].transform.position = basePos;
            result[i].transform.SetParent(baseParent);
        }
        return result;
    }
}

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
}

public class SE_Stats : StatusEffect { }

public class Menu : MonoBehaviour
{
    public bool m_shown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_shown = true;
}

public class LevelEffects : MonoBehaviour
{
    public class LevelSetup
    {
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    /// <summary>Turns on the setup object for the creature's star level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        for (int i = 0; i < m_levelSetups.Count; i++)
            m_levelSetups[i].m_enableObject?.SetActive(i == level - 2);
    }
}
