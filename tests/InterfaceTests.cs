/*
 * Checks the plug-in's interface changes around the loot mod: the quick-config buttons, the
 * outdated-config prompt, and the rarity background that the UI mod's slot would hide. Asserts
 * after each World.With block see the setting back at its default.
 */
using Common;
using EpicLoot;
using EpicLoot.Config;
using SeneaLUI;
using UnityEngine;
using Xunit;

namespace Pelsavex.EpicLootAdjustments.Tests;

public class InterfaceTests
{
    public InterfaceTests() => World.Start();

    [Fact]
    public void QuickConfigButtonsStayHiddenOnlyWhenSet()
    {
        // At the default HideButton the pause button is never built; with it off, both buttons are
        // built and shown, and back at the default, RefreshVisibility and showing the Menu hide
        // them again.
        var broker = new QuickConfigBroker();
        broker.TryBuildButtons();
        Assert.Null(broker.pauseButton);

        World.With(ConfigButtonHide.HideButton, false, () =>
        {
            broker.TryBuildButtons();
            broker.RefreshVisibility();
            Assert.True(broker.pauseButton.activeSelf);
            Assert.True(broker.mainMenuButton.activeSelf);
        });

        broker.RefreshVisibility();
        Assert.False(broker.pauseButton.activeSelf);
        Assert.False(broker.mainMenuButton.activeSelf);
        broker.pauseButton.SetActive(true);
        new GameObject("Menu").AddComponent<Menu>().Show();
        Assert.False(broker.pauseButton.activeSelf);
    }

    [Fact]
    public void OutdatedConfigPromptOpensOnlyWhenNotHidden()
    {
        ConfigVersionManager.HasOutdatedConfigs = true;
        World.With(OutdatedConfigHide.HideOutdatedConfigPrompt, false, () =>
        {
            Assert.True(ConfigUpdatePrompt.TryOpen());
            Assert.Equal(1, ConfigUpdatePrompt.Opened);
        });

        // With the prompt hidden, TryOpen returns false without opening anything, and the outdated
        // configs are declined once instead.
        Assert.False(ConfigUpdatePrompt.TryOpen());
        Assert.Equal(1, ConfigUpdatePrompt.Opened);
        Assert.Equal(1, ConfigVersionManager.Declined);
    }

    [Fact]
    public void MagicItemSlotShowsItsRarityBackground()
    {
        // The stub slot hides the background on every update, so a visible background afterwards
        // shows the plug-in turning it back on for magic items only.
        var magic = new ItemDrop.ItemData();
        API.ApplyMagicItemJson(magic, "{\"Effects\":[{\"EffectType\":\"ModifyDamage\"}]}");
        var slot = new InventorySlot();
        slot.UpdateSlot(magic);
        Assert.True(slot.magicBackground.activeSelf);
        slot.UpdateSlot(new ItemDrop.ItemData());
        Assert.False(slot.magicBackground.activeSelf);
    }
}
