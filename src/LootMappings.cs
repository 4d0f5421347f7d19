/*
 * Builds static lookup tables that turn prefab names into progression tiers 1 to 8. The static
 * constructor fills Materials and CreatureZones and adds substring tokens. It then copies each
 * creature's zone tier into Materials under both the creature name and its Trophy name.
 * TryGetCreature cleans a name and resolves its creature, zone and tier, falling back to the base
 * name once a spawn suffix is removed. MaterialTier takes the best of the shard-stone rarity,
 * exact, segment and token scores, but a mapped creature or trophy keeps its zone tier. Clean
 * and MaterialTier share size-capped caches, and the
 * Fallback methods return fixed name lists per tier.
 */
using System.Collections.Generic;

namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Valheim loot tier maps for zones, creatures and materials.
    /// </summary>
    public static class LootMappings
    {
        /// <summary>
        /// Tiers run from 1 to 8 in progression order. MaterialTier and the segment and token
        /// checks keep the highest match, so a larger number always wins.
        /// </summary>
        public const int MeadowsTier = 1;
        public const int BlackForestTier = 2;
        public const int SwampTier = 3;
        public const int MountainTier = 4;
        public const int PlainsTier = 5;
        public const int MistlandsTier = 6;
        public const int AshlandsTier = 7;
        public const int DeepNorthTier = 8;

        /// <summary>
        /// Zone names here must match the zone strings passed to AddCreatures exactly, because
        /// lookups are case-sensitive. Ocean shares tier 4 with Mountain, so Ocean creatures are
        /// tiered like Mountain ones.
        /// </summary>
        public static readonly Dictionary<string, int> ZoneTiers = new Dictionary<string, int>
        {
            { "Meadows", MeadowsTier },
            { "Black Forest", BlackForestTier },
            { "Swamp", SwampTier },
            { "Mountain", MountainTier },
            { "Ocean", MountainTier },
            { "Plains", PlainsTier },
            { "Mistlands", MistlandsTier },
            { "Ashlands", AshlandsTier },
            { "Deep North", DeepNorthTier }
        };

        /// <summary>
        /// Maps a creature prefab name to a zone name and is filled only by AddCreatures, which
        /// rejects repeats. The reference is readonly, but the contents are not.
        /// </summary>
        public static readonly Dictionary<string, string> CreatureZones = new Dictionary<string, string>();

        /// <summary>
        /// Maps an exact prefab name to a tier. AddMaterials fills it first, then
        /// RegisterImplicitTiers, whose creature and trophy entries replace any material entry with
        /// the same key.
        /// </summary>
        public static readonly Dictionary<string, int> Materials = new Dictionary<string, int>();

        /// <summary>
        /// Holds name fragments with their tiers, which TokenTier searches for as substrings. The
        /// same fragment may appear more than once, and only its highest tier matters.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Tokens =
            new List<KeyValuePair<string, int>>();

        static LootMappings()
        {
            // All static field initializers, including the caches and SpawnSuffixes declared
            // further down, run before this body, so every helper it calls has its collections
            // ready. If one name were listed under two tiers, the later AddMaterials call would
            // win.
            AddMaterials(MeadowsTier,
                "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "HardAntler", "Coal", "Feathers");

            AddMaterials(BlackForestTier,
                "Copper", "CopperOre", "Tin", "TinOre", "Bronze", "BronzeNails", "RoundLog",
                "FineWood", "CoreWood", "TrollHide", "BjornHide", "BjornPaw", "GreydwarfEye",
                "BoneFragments", "SurtlingCore");

            AddMaterials(SwampTier,
                "Iron", "IronScrap", "IronOre", "IronNails", "Chain", "ElderBark", "Guck", "Ooze",
                "Root", "Bloodbag", "Entrails", "WitheredBone", "Turnip", "WrithanRoots", "Sausages",
                "Sausage", "TurnipStew", "BlackSoup");

            AddMaterials(MountainTier,
                "Silver", "SilverOre", "Obsidian", "WolfHairBundle", "WolfPelt", "WolfClaw",
                "WolfFang", "FreezeGland", "Chitin", "SerpentScale", "SerpentMeat");

            AddMaterials(PlainsTier,
                "Needle", "BlackMetal", "BlackMetalScrap", "LinenThread", "Linen", "LoxPelt", "Barley",
                "BarleyFlour", "Flax", "Tar", "Cloudberry", "UndeadBjornRibcage");

            AddMaterials(MistlandsTier,
                "YggdrasilWood", "BlackMarble", "Eitr", "RefinedEitr", "BlackCore", "Mandible",
                "Carapace", "ScaleHide", "Sap", "Softtissue", "Magecap", "RoyalJelly", "Bilebag",
                "JuteRed", "Wisp", "YagluthDrop");

            AddMaterials(AshlandsTier,
                "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew", "Blackwood", "CharredBone",
                "MoltenCore", "GemstoneBlue", "GemstoneGreen", "GemstoneRed", "CelestialFeather",
                "AskHide", "AsksvinHide", "AsksvinBladder", "Grausten", "CeramicPlate",
                "ProustitePowder", "MorgenHeart", "MorgenSinew", "Fiddlehead", "VoltureEgg", "Sulfur");

            AddMaterials(DeepNorthTier,
                "Gold", "GoldOre", "Frostwood", "FrostCore", "Ice", "FrozenFuel",
                "MooseHide", "MooseSinew", "MooseMeat", "SealHide", "SealBlubber",
                "ElakingHairBundle", "NornThread", "Leatherstraps", "MoleClaws", "BarkaBranch",
                "OozeMork", "OrbFrostFire", "OrbThunderBlood", "AncientCoin", "AncientGemstoneBlack",
                "AncientGemstoneGreen", "AncientGemstoneOrange", "AncientGemstonePurple",
                "MemorialCoal", "HatefulBlood", "CrownJewel", "FrozenKingDrop", "Lingonberry",
                "GlowWorm", "Kale", "KaleSeeds", "Oat", "OatSeeds", "Poteitr", "PoteitrSeeds",
                "FirConeFrost");

            // A creature listed twice, in this zone or another, makes AddCreatures throw here.
            // That fails the type initializer, so every later use of LootMappings throws a
            // TypeInitializationException.
            AddCreatures("Meadows",
                "Boar", "Boar_piggy", "Chicken", "Deer", "Greyling", "Hen", "MeadowsSpider", "Neck",
                "Rainbow_Butterfly",
                "Eikthyr", "Golden_Greydwarf_Miniboss", "GoldenEikthyr");

            AddCreatures("Black Forest",
                "Bjorn", "BlackForestSpider", "ForestSpider", "Green_Butterfly", "Greydwarf",
                "Greydwarf_Elite", "Greydwarf_Purple", "Greydwarf_Purple_Shroom", "Greydwarf_Shaman",
                "JumpingSpider", "LandMolluscan", "Molluscan", "NormalSkeletonWarrior", "Skeleton",
                "SkeletonWarrior", "Skeleton_NoArcher", "TreeSpider", "Troll", "gd_king",
                "Skeleton_Hildir", "Golden_Troll_Miniboss",
                "GoldenTheElder");

            AddCreatures("Swamp",
                "Abomination", "Blob", "BlobElite", "BogWitchKvastur", "Draugr", "DraugrShip", "Draugr_Elite",
                "Draugr_Ranged", "Ghost", "GreenSpider", "Leech", "Leech_Calf", "Leech_cave",
                "LurkingSpiderSwamp", "ML_DraugrShip", "RancidRemains", "Skeleton_Poison", "Surtling",
                "Wraith", "Writhan", "Bonemass", "Golden_Wraith_Miniboss",
                "DraugrMariner", "GoldenBonemass");

            AddCreatures("Mountain",
                "Bat", "Drake", "Fenring", "Fenring_Cultist", "GhostWarrior", "Hatchling", "SnowSpider",
                "StoneGolem", "Ulv", "Wolf", "Wolf_cub", "Dragon", "Ulv_Hildir", "FrostwingFae",
                "GoldenModer");

            AddCreatures("Plains",
                "BlobTar", "BrownSpider", "Deathsquito", "DwarfGoblin", "DwarfGoblinLoot", "DwarfGoblinShaman",
                "FulingShip", "Goblin", "GoblinArcher", "GoblinBase", "GoblinBrute", "GoblinBruteBros",
                "GoblinBruteBros_nochest", "GoblinLoot", "GoblinLox", "GoblinShaman", "GoblinShamanNew",
                "Goblin_Gem", "Lox", "LoxCalf", "Unbjorn", "GoblinKing", "GoblinBrute_Hildir",
                "GoldenYagluth");

            AddCreatures("Mistlands",
                "Dverger", "DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "Hare",
                "PulpHexahedric", "PulpShapeless", "PulpTiny", "Seeker", "SeekerBrood", "SeekerBrute",
                "Silkworm_Butterfly", "Spiderling", "Tick", "SeekerQueen", "SvartalfarQueen");

            AddCreatures("Ashlands",
                "AshHatchling", "AshHuldra", "AshHuldraQueen", "Asksvin", "Asksvin_hatchling", "BlobLava",
                "Bonemaw", "BonemawSerpent", "ChaosSkeletonWarrior", "CharredMelee_Reto", "Charred_Archer",
                "Charred_Archer_Fader", "Charred_Mage", "Charred_Melee", "Charred_Melee_Dyrnwyn",
                "Charred_Melee_Fader", "Charred_Twitcher", "Charred_Twitcher_Summoned", "DamnedOne_TW",
                "DvergerAshlands", "FallenValkyrie", "FireGolem", "FireSkeletonWarrior",
                "InfernalMinotaur", "ML_AshHatchling", "ML_AshHuldra", "MagmaSkarab", "Morgen", "Morgen_NonSleeping",
                "ObsidianGolem", "SkeletonWarriorFire", "Volture", "Fader", "HelDemon");

            AddCreatures("Deep North",
                "Barka", "BlobFrost", "CrystalhideUrsar", "CrystalhideUrsar_Cub", "Elaking",
                "EyelessOne",
                "FallenWarrior", "FrigidSpider", "FrostSpider", "Frostling", "Gammeltroll", "Hexen", "IceGolem",
                "IceSkeletonWarrior", "IceSkeletonWarriorT6", "Krigen", "Moose", "SkeletonWarriorIce",
                "KallFimbulbringer", "Jotunn");

            AddCreatures("Ocean",
                "CommonJellyfish", "DeepSeaMolluscan", "DeepSeaSerpent", "DeepSea_Serpent", "Kraken",
                "KrakenLD", "ML_DeepSeaMolluscan", "ML_JellyFish0", "Seal", "Serpent");

            // Name fragments matched inside longer prefab names.
            AddTokens(DeepNorthTier, "DeepNorth", "Frostwood", "FrostCore", "NornThread");
            // The order of the AddTokens calls does not change any result, because TokenTier keeps
            // the highest tier among all matching fragments.
            AddTokens(AshlandsTier, "Flametal", "Blackwood", "CharredBone", "MoltenCore", "Asksvin", "Grausten", "Dyrnwyn", "Niedhogg", "Berzerkr");
            AddTokens(MistlandsTier, "Yggdrasil", "BlackMarble", "Carapace", "ScaleHide", "Mistwalker", "JotunBane", "Himminafl", "HimminAfl");
            // Tokens catch names that the segment split misses. For example, HelmetBlackMetal
            // splits into Helmet, Black and Metal, none of which is a material, but the BlackMetal
            // token gives it tier 5. Blackmetal is listed as well because the search is
            // case-sensitive.
            AddTokens(PlainsTier, "BlackMetal", "Blackmetal", "LinenThread");
            AddTokens(MountainTier, "SerpentScale", "FreezeGland", "WolfPelt", "Obsidian");
            AddTokens(SwampTier, "ElderBark", "WitheredBone", "IronScrap", "Sausage");
            AddTokens(BlackForestTier, "FineWood", "CoreWood", "TrollHide", "Bronze");
            // Any name that contains Silver anywhere scores at least 4 from this token.
            AddTokens(MountainTier, "Silver");
            AddTokens(PlainsTier, "BlackMetal", "Blackmetal");

            AddTokens(AshlandsTier, "Flametal");
            // Gold as a fragment gives tier 8 to every name that contains it anywhere, whatever
            // its other segments score, except a mapped creature or its trophy.
            AddTokens(DeepNorthTier, "Gold");

            // This runs last because it reads the CreatureZones map built above, so its creature
            // and trophy entries overwrite any same-named material set earlier.
            RegisterImplicitTiers();
        }

        // Each mapped creature and its trophy take the tier of the creature's zone.
        private static void RegisterImplicitTiers()
        {
            foreach (KeyValuePair<string, string> entry in CreatureZones)
            {
                int tier;
                // A zone missing from ZoneTiers is skipped, and that creature then gets no
                // implicit tier. For example, Troll maps to Black Forest, so Troll and TrophyTroll
                // both get tier 2.
                if (!ZoneTiers.TryGetValue(entry.Value, out tier))
                {
                    continue;
                }
                Materials[entry.Key] = tier;
                Materials["Trophy" + entry.Key] = tier;
            }
        }

        /// <summary>
        /// Returns true with the creature, its zone and that zone's tier. For example,
        /// Greydwarf_sleeping(Clone) cleans to Greydwarf_sleeping, which is not mapped, so it is
        /// stripped to Greydwarf and resolves to Black Forest, tier 2. On false, creature still
        /// holds the cleaned name and tier is 0.
        /// </summary>
        public static bool TryGetCreature(string prefabName, out string creature, out string zone, out int tier)
        {
            creature = Clean(prefabName);
            zone = null;
            tier = 0;

            if (string.IsNullOrEmpty(creature))
            {
                return false;
            }

            if (!CreatureZones.TryGetValue(creature, out zone))
            {
                // Spawn variants map back to the base creature's zone, and the
                // base name is reported as the creature.
                string inner = StripSpawnSuffix(creature);
                // Only one suffix is removed. A name with two overlays, such as
                // Troll_nochest_sleeping, becomes Troll_nochest, which is not mapped, so the
                // lookup fails.
                if (inner != null && CreatureZones.TryGetValue(inner, out zone))
                {
                    creature = inner;
                }
                else
                {
                    return false;
                }
            }

            // Every zone the constructor passes to AddCreatures is in ZoneTiers, so for those
            // mappings this returns true.
            return ZoneTiers.TryGetValue(zone, out tier);
        }

        /// <summary>
        /// True when an Epic Loot loot table's name holds a zone name from ZoneTiers, compared
        /// ignoring case, spaces, '_' and '-'; biome is the zone as ZoneTiers writes it. For
        /// example, "swamp_chest" gives Swamp and tier 3.
        /// </summary>
        public static bool TryGetEpicLootTableZone(string tableName, out string biome, out int tier)
        {
            biome = null;
            tier = 0;
            string name = Squash(tableName);
            if (name.Length == 0)
            {
                return false;
            }
            foreach (KeyValuePair<string, int> entry in ZoneTiers)
            {
                // The longest match wins, so a name holding "blackforest" is not read as a shorter zone.
                if (name.Contains(Squash(entry.Key)) && (biome == null || entry.Key.Length > biome.Length))
                {
                    biome = entry.Key;
                    tier = entry.Value;
                }
            }
            return biome != null;
        }

        private static string Squash(string name)
        {
            return string.IsNullOrEmpty(name) ? "" : name.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Matching is ordinal, which is why both _calf and _Calf are listed. The first suffix in
        /// array order that ends the name is the one removed.
        /// </summary>
        private static readonly string[] SpawnSuffixes =
        {
            "_sleeping", "_NonSleeping", "_nochest", "_hatchling", "_calf", "_Calf",
            "_cave", "_loose_stone", "_p3", "_Fader", "_Reto", "_Altar_New", "_Altar"
        };
        // "_Altar_New" comes before "_Altar" so it is stripped whole.

        // "Greydwarf_sleeping" -> "Greydwarf"; null when no known overlay applies.
        public static string StripSpawnSuffix(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            for (int i = 0; i < SpawnSuffixes.Length; i++)
            {
                string suffix = SpawnSuffixes[i];
                // The length test keeps at least one character, so a name that is only a suffix,
                // such as _Altar, returns null rather than an empty string.
                if (name.Length > suffix.Length && name.EndsWith(suffix, System.StringComparison.Ordinal))
                {
                    return name.Substring(0, name.Length - suffix.Length);
                }
            }
            return null;
        }

        // True for names containing "ShardStone".
        public static bool IsShardStone(string prefabName)
        {
            // The match is case-insensitive, so shardstone and SHARDSTONE match as well. Null or
            // empty input gives false.
            return !string.IsNullOrEmpty(prefabName)
                   && prefabName.IndexOf("ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns 0 for null or empty input without caching it. Other results are cached per exact
        /// name, so a repeated lookup of the same prefab skips the shard, segment and token scans.
        /// </summary>
        public static int MaterialTier(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return 0;
            }

            int cached;
            if (MaterialTierCache.TryGetValue(prefabName, out cached))
            {
                return cached;
            }
            int tier = ComputeMaterialTier(prefabName);
            // Once the cache holds CacheCap names it stops growing and is never cleared. After
            // that, new names are computed on every call and still return correct tiers.
            if (MaterialTierCache.Count < CacheCap)
            {
                MaterialTierCache[prefabName] = tier;
            }
            return tier;
        }

        // Highest tier among the name's segments (split at camel-case humps and
        // non-letters), 0 when no segment is a known material.
        private static int SegmentTier(string name)
        {
            int best = 0;
            int runStart = 0;
            for (int i = 0; i <= name.Length; i++)
            {
                // The loop runs one past the end so the last run is checked. atEnd is tested
                // first, so name[i] is never read out of range.
                bool atEnd = i == name.Length;
                bool camel = !atEnd && i > runStart && char.IsUpper(name[i]) && char.IsLower(name[i - 1]);
                bool breaks = atEnd || !char.IsLetter(name[i]);
                if (!camel && !breaks)
                {
                    continue;
                }
                if (i > runStart)
                {
                    int t;
                    if (Materials.TryGetValue(name.Substring(runStart, i - runStart), out t) && t > best)
                    {
                        best = t;
                    }
                }
                // At a hump, the capital stays as the first letter of the next run, while a
                // separator such as an underscore or a digit is skipped. For example, Iron_2Nails
                // gives the runs Iron and Nails, so the result is 3.
                runStart = camel ? i : i + 1;
            }
            return best;
        }

        private static void AddTokens(int tier, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Tokens.Add(new KeyValuePair<string, int>(names[i], tier));
            }
        }

        private static int TokenTier(string name)
        {
            int best = 0;
            for (int i = 0; i < Tokens.Count; i++)
            {
                // A token whose tier cannot beat the current best is skipped before its substring
                // search, so only a strictly higher tier changes the result. The search is ordinal
                // and case-sensitive.
                if (Tokens[i].Value <= best)
                {
                    continue;
                }
                if (name.IndexOf(Tokens[i].Key, System.StringComparison.Ordinal) >= 0)
                {
                    best = Tokens[i].Value;
                }
            }
            return best;
        }

        /// <summary>
        /// One cap is shared by CleanCache and MaterialTierCache.
        /// </summary>
        private const int CacheCap = 4096;

        // Cleaned names and material tiers are cached, up to CacheCap entries each.
        private static readonly System.Collections.Generic.Dictionary<string, string> CleanCache
            = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        private static readonly System.Collections.Generic.Dictionary<string, int> MaterialTierCache
            = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        private static int ComputeMaterialTier(string prefabName)
        {
            // Shard prefabs embed other material names, so they are tiered first
            // by their rarity word instead of by substring search.
            int shardTier = ShardStoneTier(prefabName);
            // ShardStoneTier gives every shard stone at least 1, so shard stones always return
            // here. For example, Iron_Legendary_ShardStone gets 4 from its rarity word, and its
            // Iron segment is never checked.
            if (shardTier > 0)
            {
                return shardTier;
            }
            // Otherwise the highest of the exact, segment and token scores wins, and 0 means no
            // source knew the name. For example, MaceSilver scores 4 from both its Silver segment
            // and the Silver token.
            int best = 0;
            int exact;
            // A mapped creature or its trophy keeps its zone's tier, so the Gold token does not
            // raise TrophyGoldenEikthyr above Meadows.
            string creature = prefabName.StartsWith("Trophy", System.StringComparison.Ordinal) ? prefabName.Substring(6) : prefabName;
            if (CreatureZones.ContainsKey(creature) && Materials.TryGetValue(prefabName, out exact))
            {
                return exact;
            }
            if (Materials.TryGetValue(prefabName, out exact) && exact > best)
            {
                best = exact;
            }
            int segmentHit = SegmentTier(prefabName);
            if (segmentHit > best)
            {
                best = segmentHit;
            }
            int hit = TokenTier(prefabName);
            if (hit > best)
            {
                best = hit;
            }
            return best;
        }

        /// <summary>
        /// Tiers outside 1 to 8, including the 0 that MaterialTier gives an unknown name, fall to
        /// the default list. Each call builds a new array, so a caller can change it without
        /// affecting later calls.
        /// </summary>
        public static string[] FallbackMaterials(int tier)
        {
            switch (tier)
            {
                case MeadowsTier:
                    return new[] { "Wood", "Flint" };
                case BlackForestTier:
                    return new[] { "Bronze", "FineWood" };
                case SwampTier:
                    return new[] { "Iron", "ElderBark" };
                case MountainTier:
                    return new[] { "Silver", "Obsidian" };
                case PlainsTier:
                    return new[] { "BlackMetal", "Needle" };
                case MistlandsTier:
                    return new[] { "Eitr", "Carapace", "YggdrasilWood" };
                case AshlandsTier:
                    return new[] { "FlametalNew", "Flametal", "Blackwood" };
                case DeepNorthTier:
                    return new[] { "Gold", "GoldOre", "Frostwood" };
                default:
                    return new[] { "Wood" };
            }
        }

        /// <summary>
        /// Uses the same tier switch as FallbackMaterials, with a fresh array on every call and
        /// CookedMeat for any other tier.
        /// </summary>
        public static string[] FallbackFood(int tier)
        {
            switch (tier)
            {
                case MeadowsTier:
                    return new[] { "CookedMeat", "GrilledNeckTail", "Honey", "Raspberry" };
                case BlackForestTier:
                    return new[] { "CarrotSoup", "MincedMeatSauce", "CookedDeerMeat" };
                case SwampTier:
                    return new[] { "Sausages", "TurnipStew", "BlackSoup" };
                case MountainTier:
                    return new[] { "WolfMeat", "OnionSoup", "CookedWolfMeat" };
                case PlainsTier:
                    return new[] { "LoxPie", "BloodPudding", "Bread" };
                case MistlandsTier:
                    return new[] { "MisthareSupreme", "MushroomOmelette", "Salad" };
                case AshlandsTier:
                    return new[] { "CookedAsksvinMeat", "FiddleheadFern", "PiquantPie" };
                case DeepNorthTier:
                    return new[] { "CookedMooseMeat", "Lingonberry" };
                default:
                    return new[] { "CookedMeat" };
            }
        }

        /// <summary>
        /// Uses the same tier switch again, with TrophyBoar as the default for tiers outside 1 to
        /// 8.
        /// </summary>
        public static string[] FallbackTrophies(int tier)
        {
            switch (tier)
            {
                case MeadowsTier:
                    return new[] { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyEikthyr" };
                case BlackForestTier:
                    return new[] { "TrophyGreydwarf", "TrophySkeleton", "TrophyTroll", "TrophyTheElder", "Trophygd_king" };
                case SwampTier:
                    return new[] { "TrophyDraugr", "TrophyLeech", "TrophyBlob", "TrophyBonemass" };
                case MountainTier:
                    return new[] { "TrophyWolf", "TrophyHatchling", "TrophySGolem", "TrophyDragonQueen" };
                case PlainsTier:
                    return new[] { "TrophyGoblin", "TrophyLox", "TrophyGrowth", "TrophyGoblinKing" };
                case MistlandsTier:
                    return new[] { "TrophySeeker", "TrophySeekerBrute", "TrophyDvergr", "TrophySeekerQueen" };
                case AshlandsTier:
                    return new[] { "TrophyCharredMelee", "TrophyAsksvin", "TrophyFader" };
                case DeepNorthTier:
                    return new[] { "TrophyMoose", "TrophySeal", "TrophyElaking" };
                default:
                    return new[] { "TrophyBoar" };
            }
        }

        /// <summary>
        /// Null or empty input is returned as given and is not cached. Other results are cached per
        /// exact input, up to CacheCap entries.
        /// </summary>
        public static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            string cached;
            if (CleanCache.TryGetValue(name, out cached))
            {
                return cached;
            }
            string cleaned = ComputeClean(name);
            if (CleanCache.Count < CacheCap)
            {
                CleanCache[name] = cleaned;
            }
            return cleaned;
        }

        private static string ComputeClean(string name)
        {
            // Remove cuts from (Clone) to the end of the string, so Boar(Clone) 1 becomes Boar.
            int cloneIndex = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (cloneIndex >= 0)
            {
                name = name.Remove(cloneIndex);
            }
            // Trim runs only when the first or last character is a space, which avoids an
            // allocation for most names. For example, Boar (Clone) becomes Boar, which Trim turns
            // into Boar.
            if (name.Length == 0 || (name[0] != ' ' && name[name.Length - 1] != ' '))
            {
                return name;
            }
            return name.Trim();
        }

        private static void AddMaterials(int tier, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Assigning rather than adding means a repeated name takes its tier from the later
                // call instead of throwing.
                Materials[names[i]] = tier;
            }
        }

        private static void AddCreatures(string zone, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Unlike AddMaterials, a repeated creature throws here, so each creature keeps
                // exactly one zone.
                if (CreatureZones.ContainsKey(names[i]))
                {
                    throw new System.InvalidOperationException(
                        "Duplicate creature mapping: " + names[i]);
                }
                CreatureZones.Add(names[i], zone);
            }
        }

        // ShardStone prefabs take their tier from the rarity word in the name.
        private static int ShardStoneTier(string name)
        {
            if (!IsShardStone(name))
            {
                return 0;
            }
            // Rarity words are checked from the highest tier down, and the first match returns.
            // For example, a name holding both _Epic_ and _Rare_ gets 3.
            if (name.IndexOf("_Ancient_", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.EndsWith("_Ancient_ShardStone", System.StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("Ancient_ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return DeepNorthTier;
            }
            if (name.IndexOf("_Mythic_", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Mythic_ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MistlandsTier;
            }
            if (name.IndexOf("_Legendary_", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Legendary_ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MountainTier;
            }
            if (name.IndexOf("_Epic_", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Epic_ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return SwampTier;
            }
            if (name.IndexOf("_Rare_", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Rare_ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return BlackForestTier;
            }
            if (name.IndexOf("_Magic_", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Magic_ShardStone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MeadowsTier;
            }
            // Other shard stones get the top tier.
            return DeepNorthTier;
        }
    }
}
