/*
 * Checks how the plug-in changes the loot mod's rolling: tier gating of rolled names, the forge's
 * own set chance, shard sockets, the Bulwark duration, and an enchanted quiver handled through the
 * BetterArchery patches. Calls go through the loot-mod methods the plug-in patches. Results are
 * read from their return values and from LootRoller.Spawned, which records each name passed to
 * SpawnNormalItem.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using Xunit;

namespace Pelsavex.EpicLootAdjustments.Tests;

public class LootRollTests
{
    public LootRollTests() => World.Start();

    [Fact]
    public void LootRollBlanksOverTierGatedNamesAndSkipsTheirSpawn()
    {
        // Spawned is static, so it is cleared before each roll whose spawns are read.
        LootRoller.Spawned.Clear();
        // For a Greyling at a Meadows spot, SwordSilver is blanked; Spawned holding only Club
        // shows the spawn was skipped for the blank name too.
        var rolled = LootRoller.RollLootTableInternal(new List<string> { "SwordSilver", "Club" }, "Greyling(Clone)", World.Spot(Heightmap.Biome.Meadows));
        Assert.Equal(new[] { "Club" }, rolled);
        Assert.Equal(new[] { "Club" }, LootRoller.Spawned);

        LootRoller.Spawned.Clear();
        // The overload without a drop point still gates: MaceIron is blanked for a creature named
        // Neck.
        Assert.Equal(new[] { "Club" }, LootRoller.RollLootTableInternal(new List<string> { "MaceIron", "Club" }, "Neck"));
        Assert.Equal(new[] { "Club" }, LootRoller.Spawned);

        // A roll that fails still fails for its caller.
        Assert.Throws<System.NullReferenceException>(() => LootRoller.RollLootTableInternal(null, "Neck"));

        // Outside a roll nothing is gated, and a Swamp table keeps Swamp gear.
        Assert.Equal("SwordSilver", EpicLoot.GatedItemType.GatedItemTypeHelper.GetGatedItemNameFromItemOrType("SwordSilver", EpicLoot.GatedItemType.GatedItemTypeMode.Unlimited));
        Assert.Equal(new[] { "MaceIron" }, LootRoller.RollLootTableInternal(new List<string> { "MaceIron" }, "TreasureChest_swamp", World.Spot(Heightmap.Biome.Meadows)));
    }

    [Fact]
    public void ForgeUsesItsOwnSetChanceAndDropsKeepTheLootModsOne()
    {
        // A draw of 0.2 is over the loot mod's 0.15 set chance, yet the forge rolls a set, while
        // the same draw on a drop roll fails and the config value stays 0.15.
        EnchantingUIController.EnchantItemAndReturnSuccessDialog(0.2f);
        Assert.True(EnchantingUIController.LastRollWasSet);
        Assert.False(LootRoller.RollUniqueInfo(0.2f));
        Assert.Equal(0.15f, EpicLoot.Config.ELConfig.SetItemDropChance.Value);

        // With ForgeSetChance off, the forge falls back to 0.15, and 0.2 misses.
        World.With(World.Setting<bool>(typeof(ForgeSetChance), "Enabled"), false, () =>
        {
            EnchantingUIController.EnchantItemAndReturnSuccessDialog(0.2f);
            Assert.False(EnchantingUIController.LastRollWasSet);
        });
    }

    [Fact]
    public void AnyShardFitsAnySlotOnlyWhenSet()
    {
        // The stub refuses a second Physical shard; at the default AllowAnyShardInSlot both checks
        // pass with no reason, and with it off the refusal reason starts with the conflict key.
        var families = new List<string> { "Physical" };
        Assert.True(ShardSocketManager.CanSocket(families, "Physical", out var reason));
        Assert.Null(reason);
        Assert.True(ShardSocketManager.CanCoexist("Physical", "Physical", out _));

        World.With(ShardSocketOverride.AllowAnyShardInSlot, false, () =>
        {
            Assert.False(ShardSocketManager.CanSocket(families, "Physical", out var refused));
            Assert.StartsWith(ShardSocketManager.Conflict, refused);
        });
    }

    [Fact]
    public void BulwarkLastsTheConfiguredSeconds()
    {
        // The stub sets m_ttl to 5, so reading 3 shows the configured duration replaced it after
        // LoadAssets.
        EpicLoot.EpicLoot.LoadAssets();
        Assert.Equal(3f, EpicAssets.BulwarkStatusEffect.m_ttl);
    }

    [Fact]
    public void EnchantedQuiverCountsRollsUtilityEffectsAndSurvivesALogout()
    {
        // The player is networked and made the local player for the quiver patches; the local
        // player is cleared at the end.
        var player = new UnityEngine.GameObject("Player").AddComponent<Player>();
        player.m_nview = player.gameObject.AddComponent<ZNetView>();
        player.m_nview.m_zdo = new ZDO();
        Player.m_localPlayer = player;
        ItemDrop.ItemData Quiver()
        {
            var quiver = new ItemDrop.ItemData();
            quiver.m_shared.m_name = "$item_quiver_wood";
            quiver.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            return quiver;
        }
        const string json = "{\"Effects\":[{\"EffectType\":\"ModifyMovementSpeed\"}]}";
        var first = Quiver();
        // Once equipped through the patch and enchanted, the quiver counts as magic equipment,
        // fits where Shoulder items do but not Bow, and is classed as Utility even though its type
        // is Misc.
        BetterArchery.Patches.EquipItemPostfix(player, first);
        API.Enchant(first, json);

        Assert.Contains(first, PlayerExtensions.GetMagicEquipment(player));
        Assert.True(new MagicItemEffectRequirements { AllowedItemTypes = { "Shoulder" } }.AllowByItemType(first));
        Assert.False(new MagicItemEffectRequirements { AllowedItemTypes = { "Bow" } }.AllowByItemType(first));
        Assert.Equal("Utility", EpicLoot.GatedItemType.ItemTypeClassifier.GetItemInfoType(first));

        // Logout: the archery mod brings the quiver back without the loot mod's data.
        var reloaded = Quiver();
        // This fresh ItemData has no custom data, so IsMagic turning true after
        // InventoryLoadPostfix shows the enchant was restored onto it.
        Common.CustomSlotCreator.customSlotItemData[player]["quiver"] = reloaded;
        BetterArchery.Patches.InventoryLoadPostfix();
        Assert.True(ItemDataExtensions.IsMagic(reloaded));

        // Another quiver put on in its place gets none of those enchants, and enchants taken off stay off.
        BetterArchery.Patches.UnequipItemPostfix(player, reloaded);
        // A plain quiver equipped in its place stays non-magic. The enchant with an empty effect
        // list has no EffectType, so the reload that follows leaves the reloaded quiver non-magic
        // too.
        var plain = Quiver();
        BetterArchery.Patches.EquipItemPostfix(player, plain);
        Assert.False(ItemDataExtensions.IsMagic(plain));
        BetterArchery.Patches.UnequipItemPostfix(player, plain);
        BetterArchery.Patches.EquipItemPostfix(player, reloaded);
        API.Enchant(reloaded, "{\"Effects\":[]}");
        BetterArchery.Patches.InventoryLoadPostfix();
        Assert.False(ItemDataExtensions.IsMagic(reloaded));
        Player.m_localPlayer = null;
    }
}
