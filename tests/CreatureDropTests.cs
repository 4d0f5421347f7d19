/*
 * Exercises the plug-in's drop filtering through the test world. A creature is killed at a spot in
 * a biome with a list of candidate drops, and the counts that come back show which items pass the
 * zone cap, the allow list, the lucky-drop roll and the personal key cap. Settings are changed
 * only inside World.With blocks, so the asserts outside them test the default behaviour. Log
 * checks first take World.LogMark and then search only the lines written since that mark, so
 * messages from earlier tests cannot match.
 */
using System.Linq;
using Xunit;

namespace Pelsavex.EpicLootAdjustments.Tests;

public class CreatureDropTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so World.Start runs before each one.
    /// </summary>
    public CreatureDropTests() => World.Start();

    [Fact]
    public void ItemDatabaseLoadOrCopyRebuildsTheTierIndex()
    {
        // A second database holds the world's items and recipes plus a bow and a trophy that the
        // world lacks; CopyOtherDB is the call expected to reindex tiers.
        var copy = new UnityEngine.GameObject("copy").AddComponent<ObjectDB>();
        copy.m_items.AddRange(World.Db.m_items);
        copy.m_recipes.AddRange(World.Db.m_recipes);
        var bow = new UnityEngine.GameObject("BowFineWood").AddComponent<ItemDrop>();
        bow.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        copy.m_items.Add(bow.gameObject);
        // The bow gets its tier from its recipe: a BlackMetal requirement places it at the Plains
        // tier, as the assert below checks.
        copy.m_recipes.Add(new Recipe { m_item = bow, m_resources = new[] { new Piece.Requirement { m_resItem = World.Items["BlackMetal"].GetComponent<ItemDrop>() } } });
        var trophy = new UnityEngine.GameObject("TrophyGoldenEikthyr").AddComponent<ItemDrop>();
        copy.m_items.Add(trophy.gameObject);
        // Taking the mark here means only lines written by CopyOtherDB are searched.
        int mark = World.LogMark;

        World.Db.CopyOtherDB(copy);

        // The message must report World.Db's item and recipe counts as they stand after the copy.
        Assert.Contains($"Indexed {World.Db.m_items.Count} items from {World.Db.m_recipes.Count} recipes", World.LogSince(mark));
        Assert.Equal(LootMappings.PlainsTier, ItemTierIndex.ItemTier("BowFineWood"));
        // A golden Meadows boss's trophy keeps its zone's tier; Gold in its name does not raise it.
        Assert.Equal(LootMappings.MeadowsTier, ItemTierIndex.ItemTier("TrophyGoldenEikthyr"));
        // Removes the bow, the trophy and the last recipe, where the bow's recipe was appended,
        // then calls Awake again on what remains so later tests see the original database.
        World.Db.m_items.Remove(bow.gameObject);
        World.Db.m_items.Remove(trophy.gameObject);
        World.Db.m_recipes.RemoveAt(World.Db.m_recipes.Count - 1);
        World.Db.Awake();
    }

    [Fact]
    public void DropListLosesGearAboveTheCreaturesZone()
    {
        int mark = World.LogMark;
        // The Kill arguments are the creature name, a spot in a biome, an optional setup for the
        // killed Character (null here), and then the candidate drops.
        var drops = World.Kill("Greyling", World.Spot(Heightmap.Biome.Meadows), null, "Wood", "Club", "MaceIron", "Iron");

        // There is one count per candidate, in order; the Iron material still drops, so only gear
        // such as MaceIron is removed.
        Assert.Equal(new[] { 1, 1, 0, 1 }, drops.Select(d => d.Value));
        Assert.Contains("Greyling (Meadows) blocked MaceIron", World.LogSince(mark));
        // With logging off, the same blocked drop writes no line.
        World.With(Plugin.LogBlockedDrops, false, () =>
        {
            mark = World.LogMark;
            World.Kill("Greyling", World.Spot(Heightmap.Biome.Meadows), null, "MaceIron");
            Assert.DoesNotContain("blocked", World.LogSince(mark));
        });
    }

    [Fact]
    public void UnknownCreatureIsCappedByTheBiomeUnderItOnlyWhenSet()
    {
        // Sleeping_Stranger has no zone of its own, so the Black Forest under the spot sets the
        // cap: Club stays and MaceIron goes.
        var capped = World.Kill("Sleeping_Stranger", World.Spot(Heightmap.Biome.BlackForest), null, "Club", "MaceIron");
        Assert.Equal(0, World.Count(capped, "MaceIron"));
        Assert.Equal(1, World.Count(capped, "Club"));

        // With the cap for unknown creatures off, the same kill keeps MaceIron.
        World.With(Plugin.CapUnknownCreatures, false, () =>
            Assert.Equal(1, World.Count(World.Kill("Sleeping_Stranger", World.Spot(Heightmap.Biome.BlackForest), null, "MaceIron"), "MaceIron")));
    }

    [Fact]
    public void LootTableNamedAfterABiomeIsCappedAtThatBiome()
    {
        // The table's name ends in a biome, so it is scoped to the Swamp even at a Meadows spot
        // and reports its zone as loottable:Swamp.
        Assert.True(DropScope.Resolve("TreasureChest_swamp", World.Spot(Heightmap.Biome.Meadows), out _, out var zone, out var tier));
        Assert.Equal("loottable:Swamp", zone);
        Assert.Equal(LootMappings.SwampTier, tier);

        // The name crypt contains no biome, so the spot decides: biome:Plains at the Plains tier.
        Assert.True(DropScope.Resolve("TreasureChest_crypt", World.Spot(Heightmap.Biome.Plains), out _, out zone, out tier));
        Assert.Equal("biome:Plains", zone);
        Assert.Equal(LootMappings.PlainsTier, tier);
    }

    [Fact]
    public void AllowListLetsOnlyListedToolsPassWithinTheBonusStep()
    {
        // The Troll lives in the Black Forest (tier 2).
        var drops = World.Kill("Troll", World.Spot(Heightmap.Biome.BlackForest), null, "PickaxeIron", "MaceIron", "AxeSilver");
        // The listed pickaxe, one tier over the Troll's tier 2, passes within the bonus step; the
        // other two stay capped.
        Assert.Equal(1, World.Count(drops, "PickaxeIron"));
        Assert.Equal(0, World.Count(drops, "MaceIron"));
        Assert.Equal(0, World.Count(drops, "AxeSilver"));

        // The Greyling's entry is switched off in the file, and a step of 0 makes the cap absolute.
        Assert.Equal(0, World.Count(World.Kill("Greyling", World.Spot(Heightmap.Biome.Meadows), null, "PickaxeIron"), "PickaxeIron"));
        // The IsAllowed arguments here are creature, item, zone tier and item tier; with a step of
        // 0, tier 3 over a tier 2 cap is refused even for the listed pickaxe.
        World.With(World.Setting<int>(typeof(DropThatAllowList), "BonusTierStep"), 0, () =>
            Assert.False(DropThatAllowList.IsAllowed("Troll", "PickaxeIron", 2, 3)));
    }

    [Fact]
    public void LuckyDropKeepsOneOverTierItemWhenEveryConditionHolds()
    {
        // Chance is raised to 100 for the whole block so that the other conditions decide the
        // outcome.
        World.With(World.Setting<float>(typeof(LuckyDrops), "Chance"), 100f, () =>
        {
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            // Bonemass is the Swamp (tier 3) boss; silver is tier 4.
            var drops = World.Kill("Bonemass", World.Spot(Heightmap.Biome.Swamp), c => c.m_boss = true, "SwordSilver", "SwordBlackMetal");
            // Only one over-tier item survives: silver, one tier above the Swamp, is kept while
            // black metal is dropped.
            Assert.Equal(1, World.Count(drops, "SwordSilver"));
            Assert.Equal(0, World.Count(drops, "SwordBlackMetal"));
        });
    }

    [Fact]
    public void LuckyDropFailsWhenAnyConditionFails()
    {
        // The creatures are built directly so TryAllow can be called without a kill; its arguments
        // here are creature, name, item tier, zone tier and item.
        var boss = new UnityEngine.GameObject("Bonemass").AddComponent<Character>();
        boss.m_boss = true;
        var plain = new UnityEngine.GameObject("Draugr").AddComponent<Character>();
        var chance = World.Setting<float>(typeof(LuckyDrops), "Chance");
        World.With(chance, 100f, () =>
        {
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            Assert.True(LuckyDrops.TryAllow(boss, "Bonemass", 4, 3, "SwordSilver"));
            // A plain Draugr passes at m_level 6 but not at 5, so level lets a non-boss qualify.
            plain.m_level = 6;
            Assert.True(LuckyDrops.TryAllow(plain, "Draugr", 4, 3, "SwordSilver"));
            plain.m_level = 5;
            Assert.False(LuckyDrops.TryAllow(plain, "Draugr", 4, 3, "SwordSilver"));
            // Black metal at tier 5 is two over the tier 3 zone and is refused even for the boss;
            // so is Flametal, though it is only one over a tier 6 zone.
            Assert.False(LuckyDrops.TryAllow(boss, "Bonemass", 5, 3, "SwordBlackMetal"));
            Assert.False(LuckyDrops.TryAllow(boss, "Bonemass", 7, 6, "SwordFlametal"));
            World.With(World.Setting<bool>(typeof(LuckyDrops), "Enabled"), false, () =>
                Assert.False(LuckyDrops.TryAllow(boss, "Bonemass", 4, 3, "SwordSilver")));
        });
        // With Chance at 0, even the boss case that passed above is refused.
        World.With(chance, 0f, () => Assert.False(LuckyDrops.TryAllow(boss, "Bonemass", 4, 3, "SwordSilver")));
    }

    [Fact]
    public void PersonalCapHoldsAshlandsGearUntilTheKillerHasTheKey()
    {
        // Killer makes this player the attacker of the last hit, so the kill is tied to a killer
        // whose unique keys can be checked.
        var player = new UnityEngine.GameObject("Player").AddComponent<Player>();
        void Killer(Character c) => c.m_lastHit = new HitData { m_attacker = player };

        // In the Ashlands, black metal passes but Mistwalker is held back while the killer lacks
        // defeated_queen.
        var locked = World.Kill("Charred_Melee", World.Spot(Heightmap.Biome.AshLands), Killer, "SwordBlackMetal", "SwordMistwalker");
        Assert.Equal(1, World.Count(locked, "SwordBlackMetal"));
        Assert.Equal(0, World.Count(locked, "SwordMistwalker"));

        player.AddUniqueKey("defeated_queen");
        Assert.Equal(1, World.Count(World.Kill("Charred_Melee", World.Spot(Heightmap.Biome.AshLands), Killer, "SwordMistwalker"), "SwordMistwalker"));
        // With the keys cleared again, turning PersonalZoneCap off lets Mistwalker drop without
        // the key.
        player.m_uniqueKeys.Clear();
        World.With(World.Setting<bool>(typeof(PersonalZoneCap), "Enabled"), false, () =>
            Assert.Equal(1, World.Count(World.Kill("Charred_Melee", World.Spot(Heightmap.Biome.AshLands), Killer, "SwordMistwalker"), "SwordMistwalker")));
    }
}
