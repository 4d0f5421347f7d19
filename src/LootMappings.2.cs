/*
 * Assigns Valheim prefab names a progression tier from 1 to 8, so drop filters can compare an
 * item's tier with the tier of the creature that drops it. The static constructor fills three
 * tables in a fixed order: exact material names with tiers, creature names with zones, and
 * substring tokens. It then copies each creature, and the same name prefixed with "Trophy", into
 * the material table at its zone's tier. TryGetCreature cleans a spawned object name and resolves
 * its zone and tier. MaterialTier tries shard-stone rules first, then an exact match, camel-case
 * segments and substring tokens, and keeps the highest tier found. Clean and MaterialTier both
 * store their results in caches that stop growing at 4096 entries.
 */
using System;
using System.Collections.Generic;

namespace Pelsavex.EpicLootAdjustments
{
    public static class LootMappings
    {
        /// <summary>
        /// Tiers rise with progression, and ComputeMaterialTier takes the numeric maximum, so the
        /// constants must stay in ascending order; 0 means no tier is known.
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
        /// Keys must match the zone strings passed to AddCreatures exactly, because lookups use the
        /// default case-sensitive comparer. Ocean shares the Mountain tier, so a Serpent resolves
        /// to 4.
        /// </summary>
        public static readonly Dictionary<string, int> ZoneTiers =
            new Dictionary<string, int>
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
        /// Holds a cleaned creature prefab name and its zone key in ZoneTiers. Only AddCreatures
        /// fills it, and it throws on a repeated name, so each creature has exactly one zone.
        /// </summary>
        public static readonly Dictionary<string, string> CreatureZones =
            new Dictionary<string, string>();

        /// <summary>
        /// Exact, case-sensitive name to tier. Later writes overwrite earlier ones, so the creature
        /// pass at the end of the constructor wins over any material listed under the same name.
        /// </summary>
        public static readonly Dictionary<string, int> Materials =
            new Dictionary<string, int>();

        /// <summary>
        /// Kept as a list rather than a dictionary, so the same token may appear more than once.
        /// TokenTier keeps the maximum, so repeats and list order do not change its result.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Tokens =
            new List<KeyValuePair<string, int>>();

        // Cache by raw probe string so repeated lookups cost one dictionary hit.
        private const int CacheCap = 4096;
        /// <summary>
        /// Keys are raw, uncleaned names compared ordinally. Once the cap is reached, new names are
        /// still computed but never stored, and nothing is evicted.
        /// </summary>
        private static readonly Dictionary<string, string> CleanCache =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Cached tiers depend on the public tables filled in the constructor. If code adds entries
        /// to Materials or CreatureZones after the first lookup, names looked up earlier keep their
        /// old tier.
        /// </summary>
        private static readonly Dictionary<string, int> MaterialTierCache =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Runs once, before any member is first used. The creature pass at the end must follow
        /// AddCreatures. A duplicate creature throws inside this constructor, which surfaces to
        /// callers as a TypeInitializationException and leaves the class unusable.
        /// </summary>
        static LootMappings()
        {
            // Base tools and intentional starter recipes.
            AddMaterials(1,
                "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide",
                "HardAntler", "Coal", "Feathers");

            // Forest materials.
            AddMaterials(2,
                "Copper", "CopperOre", "Tin", "TinOre", "Bronze", "BronzeNails",
                "RoundLog", "FineWood", "CoreWood", "TrollHide", "BjornHide", "BjornPaw",
                "GreydwarfEye", "BoneFragments", "SurtlingCore");

            // Both "Sausages" and "Sausage" are listed because an exact lookup only matches the
            // name as spelled.
            AddMaterials(3,
                "Iron", "IronScrap", "IronOre", "IronNails", "Chain", "ElderBark",
                "Guck", "Ooze", "Root", "Bloodbag", "Entrails", "WitheredBone",
                "Turnip", "WrithanRoots", "Sausages", "Sausage", "TurnipStew", "BlackSoup");

            AddMaterials(4,
                "Silver", "SilverOre", "Obsidian", "WolfHairBundle", "WolfPelt",
                "WolfClaw", "WolfFang", "FreezeGland", "Chitin", "SerpentScale",
                "SerpentMeat");

            AddMaterials(5,
                "Needle", "BlackMetal", "BlackMetalScrap", "LinenThread", "Linen",
                "LoxPelt", "Barley", "BarleyFlour", "Flax", "Tar", "Cloudberry",
                "UndeadBjornRibcage");

            AddMaterials(6,
                "YggdrasilWood", "BlackMarble", "Eitr", "RefinedEitr", "BlackCore",
                "Mandible", "Carapace", "ScaleHide", "Sap", "Softtissue", "Magecap",
                "RoyalJelly", "Bilebag", "JuteRed", "Wisp", "YagluthDrop");

            AddMaterials(7,
                "Flametal", "FlametalNew", "FlametalOre", "FlametalOreNew",
                "Blackwood", "CharredBone", "MoltenCore", "GemstoneBlue",
                "GemstoneGreen", "GemstoneRed", "CelestialFeather", "AskHide",
                "AsksvinHide", "AsksvinBladder", "Grausten", "CeramicPlate",
                "ProustitePowder", "MorgenHeart", "MorgenSinew", "Fiddlehead",
                "VoltureEgg", "Sulfur");

            AddMaterials(8,
                "Gold", "GoldOre", "Frostwood", "FrostCore", "Ice", "FrozenFuel",
                "MooseHide", "MooseSinew", "MooseMeat", "SealHide", "SealBlubber",
                "ElakingHairBundle", "NornThread", "Leatherstraps", "MoleClaws",
                "BarkaBranch", "OozeMork", "OrbFrostFire", "OrbThunderBlood",
                "AncientCoin", "AncientGemstoneBlack", "AncientGemstoneGreen",
                "AncientGemstoneOrange", "AncientGemstonePurple", "MemorialCoal",
                "HatefulBlood", "CrownJewel", "FrozenKingDrop", "Lingonberry",
                "GlowWorm", "Kale", "KaleSeeds", "Oat", "OatSeeds", "Poteitr",
                "PoteitrSeeds", "FirConeFrost");

            // Each creature name may appear in only one zone across all the AddCreatures calls, or
            // the constructor throws.
            AddCreatures("Meadows",
                "Boar", "Boar_piggy", "Chicken", "Deer", "Greyling", "Hen",
                "MeadowsSpider", "Neck", "Rainbow_Butterfly",
                "Eikthyr", "Golden_Greydwarf_Miniboss", "GoldenEikthyr");

            AddCreatures("Black Forest",
                "Bjorn", "BlackForestSpider", "ForestSpider", "Green_Butterfly",
                "Greydwarf", "Greydwarf_Elite", "Greydwarf_Purple",
                "Greydwarf_Purple_Shroom", "Greydwarf_Shaman", "JumpingSpider",
                "LandMolluscan", "Molluscan", "NormalSkeletonWarrior", "Skeleton",
                "SkeletonWarrior", "Skeleton_NoArcher", "TreeSpider", "Troll", "gd_king",
                "Skeleton_Hildir", "Golden_Troll_Miniboss", "GoldenTheElder");

            AddCreatures("Swamp",
                "Abomination", "Blob", "BlobElite", "BogWitchKvastur", "Draugr",
                "DraugrShip", "Draugr_Elite", "Draugr_Ranged", "Ghost",
                "GreenSpider", "Leech", "Leech_Calf", "Leech_cave",
                "LurkingSpiderSwamp", "ML_DraugrShip", "RancidRemains",
                "Skeleton_Poison", "Surtling", "Wraith", "Writhan", "Bonemass",
                "Golden_Wraith_Miniboss", "DraugrMariner", "GoldenBonemass");

            AddCreatures("Mountain",
                "Bat", "Drake", "Fenring", "Fenring_Cultist", "GhostWarrior",
                "Hatchling", "SnowSpider", "StoneGolem", "Ulv", "Wolf", "Wolf_cub",
                "Dragon", "Ulv_Hildir", "FrostwingFae", "GoldenModer");

            AddCreatures("Plains",
                "BlobTar", "BrownSpider", "Deathsquito", "DwarfGoblin",
                "DwarfGoblinLoot", "DwarfGoblinShaman", "FulingShip", "Goblin",
                "GoblinArcher", "GoblinBase", "GoblinBrute", "GoblinBruteBros",
                "GoblinBruteBros_nochest", "GoblinLoot", "GoblinLox", "GoblinShaman",
                "GoblinShamanNew", "Goblin_Gem", "Lox", "LoxCalf", "Unbjorn",
                "GoblinKing", "GoblinBrute_Hildir", "GoldenYagluth");

            AddCreatures("Mistlands",
                "Dverger", "DvergerMage", "DvergerMageFire", "DvergerMageIce",
                "DvergerMageSupport", "Hare", "PulpHexahedric", "PulpShapeless",
                "PulpTiny", "Seeker", "SeekerBrood", "SeekerBrute",
                "Silkworm_Butterfly", "Spiderling", "Tick", "SeekerQueen",
                "SvartalfarQueen");

            AddCreatures("Ashlands",
                "AshHatchling", "AshHuldra", "AshHuldraQueen", "Asksvin",
                "Asksvin_hatchling", "BlobLava", "Bonemaw", "BonemawSerpent",
                "ChaosSkeletonWarrior", "CharredMelee_Reto", "Charred_Archer",
                "Charred_Archer_Fader", "Charred_Mage", "Charred_Melee",
                "Charred_Melee_Dyrnwyn", "Charred_Melee_Fader", "Charred_Twitcher",
                "Charred_Twitcher_Summoned", "DamnedOne_TW", "DvergerAshlands",
                "FallenValkyrie", "FireGolem", "FireSkeletonWarrior", "InfernalMinotaur",
                "ML_AshHatchling", "ML_AshHuldra", "MagmaSkarab", "Morgen",
                "Morgen_NonSleeping", "ObsidianGolem", "SkeletonWarriorFire", "Volture",
                "Fader", "HelDemon");

            AddCreatures("Deep North",
                "Barka", "BlobFrost", "CrystalhideUrsar", "CrystalhideUrsar_Cub",
                "Elaking", "EyelessOne", "FallenWarrior", "FrigidSpider", "FrostSpider",
                "Frostling", "Gammeltroll", "Hexen", "IceGolem", "IceSkeletonWarrior",
                "IceSkeletonWarriorT6", "Krigen", "Moose", "SkeletonWarriorIce",
                "KallFimbulbringer", "Jotunn");

            // These names get the Mountain tier through the Ocean entry in ZoneTiers.
            AddCreatures("Ocean",
                "CommonJellyfish", "DeepSeaMolluscan", "DeepSeaSerpent",
                "DeepSea_Serpent", "Kraken", "KrakenLD", "ML_DeepSeaMolluscan",
                "ML_JellyFish0", "Seal", "Serpent");

            // A token matches as an ordinal, case-sensitive substring anywhere in a name. That is
            // why "Blackmetal" and "BlackMetal" are both listed below.
            AddTokens(DeepNorthTier,
                "DeepNorth", "Frostwood", "FrostCore", "NornThread");

            AddTokens(AshlandsTier,
                "Flametal", "Blackwood", "CharredBone", "MoltenCore", "Asksvin", "Grausten",
                "Dyrnwyn", "Niedhogg", "Berzerkr");

            AddTokens(MistlandsTier,
                "Yggdrasil", "BlackMarble", "Carapace", "ScaleHide", "Mistwalker",
                "JotunBane", "Himminafl", "HimminAfl");

            AddTokens(PlainsTier,
                "BlackMetal", "Blackmetal", "LinenThread");

            AddTokens(MountainTier,
                "SerpentScale", "FreezeGland", "WolfPelt", "Obsidian");

            AddTokens(SwampTier,
                "ElderBark", "WitheredBone", "IronScrap", "Sausage");

            AddTokens(BlackForestTier,
                "FineWood", "CoreWood", "TrollHide", "Bronze");

            // These repeat tiers already given to the same names, or add single tokens. Any name
            // containing "Silver", such as "KnifeSilver", reaches at least tier 4 through
            // TokenTier.
            AddTokens(MountainTier, "Silver");
            AddTokens(PlainsTier,   "BlackMetal", "Blackmetal");
            AddTokens(AshlandsTier, "Flametal");
            AddTokens(DeepNorthTier,"Gold");

            // Creature and trophy names take the tier of the creature's zone.
            foreach (KeyValuePair<string, string> creature in CreatureZones)
            {
                int tier;
                // A zone missing from ZoneTiers leaves its creatures out of Materials. Example:
                // "Troll" maps to Black Forest, so both "Troll" and "TrophyTroll" become tier 2.
                if (ZoneTiers.TryGetValue(creature.Value, out tier))
                {
                    Materials[creature.Key] = tier;
                    Materials["Trophy" + creature.Key] = tier;
                }
            }
        }

        /// <summary>
        /// Clean turns "Troll(Clone)" into "Troll", which resolves to Black Forest and tier 2. On
        /// failure the method returns false, but creature still holds the cleaned name, zone may be
        /// null and tier is 0, so callers must check the return value.
        /// </summary>
        public static bool TryGetCreature(string prefabName, out string creature, out string zone, out int tier)
        {
            creature = Clean(prefabName);
            zone = null;
            tier = 0;

            return !string.IsNullOrEmpty(creature) &&
                   CreatureZones.TryGetValue(creature, out zone) &&
                   ZoneTiers.TryGetValue(zone, out tier);
        }

        /// <summary>
        /// Matches "ShardStone" anywhere in the name, ignoring case. Null or empty names return
        /// false.
        /// </summary>
        public static bool IsShardStone(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) &&
                   prefabName.IndexOf("ShardStone", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The cache key is the raw name and Clean is not applied, so "X(Clone)" and "X" are
        /// computed and cached separately. An unknown name yields 0, which is cached like any other
        /// result.
        /// </summary>
        public static int MaterialTier(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return 0;

            int cached;
            if (MaterialTierCache.TryGetValue(prefabName, out cached))
                return cached;

            int computed = ComputeMaterialTier(prefabName);
            if (MaterialTierCache.Count < CacheCap)
                MaterialTierCache[prefabName] = computed;
            return computed;
        }

        private static int ComputeMaterialTier(string prefabName)
        {
            // A shard stone's tier comes only from its rarity words, and skips every other rule
            // below.
            int tier = ShardStoneTier(prefabName);
            if (tier > 0)
                return tier;

            int result = 0;

            int exactTier;
            // A mapped creature or its trophy keeps its zone's tier, whatever its name holds.
            string creature = prefabName.StartsWith("Trophy", StringComparison.Ordinal) ? prefabName.Substring(6) : prefabName;
            if (CreatureZones.ContainsKey(creature) && Materials.TryGetValue(prefabName, out exactTier))
                return exactTier;
            // An exact hit only seeds the result. The segment and token steps can still raise it
            // but never lower it.
            if (Materials.TryGetValue(prefabName, out exactTier) && exactTier > result)
                result = exactTier;

            // Example: "SwordBlackmetal" splits into "Sword" and "Blackmetal". Neither is an exact
            // key, because Materials holds "BlackMetal", so this step gives 0 and the "Blackmetal"
            // token then gives 5.
            int segmentTier = SegmentTier(prefabName);
            if (segmentTier > result)
                result = segmentTier;

            int tokenTier = TokenTier(prefabName);
            if (tokenTier > result)
                result = tokenTier;

            return result;
        }

        /// <summary>
        /// Returns a new array on each call. Any tier outside 1 to 8, including 0, gets the Wood
        /// default.
        /// </summary>
        public static string[] FallbackMaterials(int tier)
        {
            switch (tier)
            {
                case MeadowsTier:       return new string[] { "Wood", "Flint" };
                case BlackForestTier:   return new string[] { "Bronze", "FineWood" };
                case SwampTier:         return new string[] { "Iron", "ElderBark" };
                case MountainTier:      return new string[] { "Silver", "Obsidian" };
                case PlainsTier:        return new string[] { "BlackMetal", "Needle" };
                case MistlandsTier:     return new string[] { "Eitr", "Carapace", "YggdrasilWood" };
                case AshlandsTier:      return new string[] { "FlametalNew", "Flametal", "Blackwood" };
                case DeepNorthTier:     return new string[] { "Gold", "GoldOre", "Frostwood" };
                default:                return new string[] { "Wood" };
            }
        }

        /// <summary>
        /// Unknown tiers, including 0, fall back to CookedMeat, and each call allocates a new
        /// array.
        /// </summary>
        public static string[] FallbackFood(int tier)
        {
            switch (tier)
            {
                case MeadowsTier:       return new string[] { "CookedMeat", "GrilledNeckTail", "Honey", "Raspberry" };
                case BlackForestTier:   return new string[] { "CarrotSoup", "MincedMeatSauce", "CookedDeerMeat" };
                case SwampTier:         return new string[] { "Sausages", "TurnipStew", "BlackSoup" };
                case MountainTier:      return new string[] { "WolfMeat", "OnionSoup", "CookedWolfMeat" };
                case PlainsTier:        return new string[] { "LoxPie", "BloodPudding", "Bread" };
                case MistlandsTier:     return new string[] { "MisthareSupreme", "MushroomOmelette", "Salad" };
                case AshlandsTier:      return new string[] { "CookedAsksvinMeat", "FiddleheadFern", "PiquantPie" };
                case DeepNorthTier:     return new string[] { "CookedMooseMeat", "Lingonberry" };
                default:                return new string[] { "CookedMeat" };
            }
        }

        /// <summary>
        /// Unknown tiers, including 0, fall back to TrophyBoar, and each call allocates a new
        /// array.
        /// </summary>
        public static string[] FallbackTrophies(int tier)
        {
            switch (tier)
            {
                case MeadowsTier:       return new string[] { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyEikthyr" };
                case BlackForestTier:   return new string[] { "TrophyGreydwarf", "TrophySkeleton", "TrophyTroll", "TrophyTheElder", "Trophygd_king" };
                case SwampTier:         return new string[] { "TrophyDraugr", "TrophyLeech", "TrophyBlob", "TrophyBonemass" };
                case MountainTier:      return new string[] { "TrophyWolf", "TrophyHatchling", "TrophySGolem", "TrophyDragonQueen" };
                case PlainsTier:        return new string[] { "TrophyGoblin", "TrophyLox", "TrophyGrowth", "TrophyGoblinKing" };
                case MistlandsTier:     return new string[] { "TrophySeeker", "TrophySeekerBrute", "TrophyDvergr", "TrophySeekerQueen" };
                case AshlandsTier:      return new string[] { "TrophyCharredMelee", "TrophyAsksvin", "TrophyFader" };
                case DeepNorthTier:     return new string[] { "TrophyMoose", "TrophySeal", "TrophyElaking" };
                default:                return new string[] { "TrophyBoar" };
            }
        }

        /// <summary>
        /// Returns null or empty input unchanged, without touching the cache.
        /// </summary>
        public static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            string cached;
            if (CleanCache.TryGetValue(name, out cached))
                return cached;

            string computed = ComputeClean(name);
            if (CleanCache.Count < CacheCap)
                CleanCache[name] = computed;
            return computed;
        }

        private static string ComputeClean(string name)
        {
            // Remove drops the first "(Clone)" and everything after it. "Boar (Clone)" becomes
            // "Boar ", and the trim below then gives "Boar".
            int cloneSuffix = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cloneSuffix >= 0)
                name = name.Remove(cloneSuffix);

            // No leading or trailing space to strip: return as-is.
            return (name.Length == 0 || (name[0] != ' ' && name[name.Length - 1] != ' '))
                   ? name
                   : name.Trim();
        }

        /// <summary>
        /// A name listed again in a later call takes the later tier.
        /// </summary>
        private static void AddMaterials(int tier, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                Materials[names[i]] = tier;
        }

        private static void AddCreatures(string zone, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (CreatureZones.ContainsKey(names[i]))
                    throw new InvalidOperationException(
                        "Duplicate creature mapping: " + names[i]);

                CreatureZones.Add(names[i], zone);
            }
        }

        /// <summary>
        /// The checks run from the highest rarity down and ignore case, so the first rarity word
        /// found decides the tier: Ancient 8, Mythic 6, Legendary 4, Epic 3, Rare 2, Magic 1.
        /// </summary>
        private static int ShardStoneTier(string name)
        {
            if (!IsShardStone(name))
                return 0;

            if (name.IndexOf("_Ancient_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.EndsWith("_Ancient_ShardStone", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("Ancient_ShardStone", StringComparison.OrdinalIgnoreCase) >= 0)
                return DeepNorthTier;

            if (name.IndexOf("_Mythic_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Mythic_ShardStone", StringComparison.OrdinalIgnoreCase) >= 0)
                return MistlandsTier;

            if (name.IndexOf("_Legendary_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Legendary_ShardStone", StringComparison.OrdinalIgnoreCase) >= 0)
                return MountainTier;

            if (name.IndexOf("_Epic_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Epic_ShardStone", StringComparison.OrdinalIgnoreCase) >= 0)
                return SwampTier;

            if (name.IndexOf("_Rare_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Rare_ShardStone", StringComparison.OrdinalIgnoreCase) >= 0)
                return BlackForestTier;

            if (name.IndexOf("_Magic_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Magic_ShardStone", StringComparison.OrdinalIgnoreCase) >= 0)
                return MeadowsTier;

            // Unknown subtype: fail up, not down.
            return DeepNorthTier;
        }

        /// <summary>
        /// Splits a name where a lowercase letter is followed by an uppercase one, and at every
        /// non-letter character, then looks up each piece exactly in Materials and keeps the
        /// maximum. Runs of capitals stay together, so "ABCWood" stays one piece. Example:
        /// "SwordIron_T2" gives "Sword", "Iron" at 3, and "T", so the result is 3.
        /// </summary>
        private static int SegmentTier(string name)
        {
            int tier = 0;
            int start = 0;

            // The loop runs to name.Length inclusive so the final piece is flushed by the
            // end-of-string separator.
            for (int i = 0; i <= name.Length; i++)
            {
                bool upper = i < name.Length && i > start &&
                             char.IsUpper(name[i]) && char.IsLower(name[i - 1]);
                bool separator = i == name.Length || !char.IsLetter(name[i]);

                if (!upper && !separator)
                    continue;

                if (i > start)
                {
                    int segmentTier;
                    if (Materials.TryGetValue(name.Substring(start, i - start), out segmentTier) &&
                        segmentTier > tier)
                        tier = segmentTier;
                }

                // After a case split the capital starts the next piece. After a separator the
                // separator character itself is skipped.
                start = upper ? i : i + 1;
            }

            return tier;
        }

        private static void AddTokens(int tier, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                Tokens.Add(new KeyValuePair<string, int>(names[i], tier));
        }

        /// <summary>
        /// Tokens that cannot raise the current tier are skipped before the substring search, so
        /// the result is the highest matching token whatever the list order.
        /// </summary>
        private static int TokenTier(string name)
        {
            int tier = 0;

            for (int i = 0; i < Tokens.Count; i++)
            {
                if (Tokens[i].Value <= tier)
                    continue;

                if (name.IndexOf(Tokens[i].Key, StringComparison.Ordinal) >= 0)
                    tier = Tokens[i].Value;
            }

            return tier;
        }
    }
}
