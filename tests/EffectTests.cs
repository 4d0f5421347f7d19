/*
 * Checks the plug-in's changes to effects from other mods: the loot mod's set-ability assets and
 * sounds, creature star particles, loot beams, and the creature-level mod's infusion flames, boss
 * affix write, spawn postfix and Frozen King location. Each test builds the objects a patched
 * method works on, calls that method, and reads the components afterwards. Settings are flipped
 * only inside World.With, so the default behaviour is what is checked outside it. The expected
 * numbers are what the patches leave in place of the larger values the stubs create.
 */
using System;
using CreatureLevelControl;
using EpicLoot;
using EpicLoot.LootBeams;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Cllc = CreatureLevelControl.CreatureLevelControl;

namespace Pelsavex.EpicLootAdjustments.Tests;

public class EffectTests
{
    public EffectTests() => World.Start();

    [Fact]
    public void SetAbilityEffectsAreQuietedAndThinnedWhenTheirAssetsLoad()
    {
        // LoadAssets builds the prefab with maxDistance 100, minDistance 20, 200 particles and 40
        // per second. The values read back are 24, 12, 24 and 8 at volume 0.35, and the sparks'
        // light stays on.
        EpicLoot.EpicLoot.LoadAssets();
        var fx = EpicAssets.BulwarkFx;
        var source = fx.GetComponent<AudioSource>();
        Assert.Equal(0.35f, source.volume, 3);
        Assert.Equal(24f, source.maxDistance);
        Assert.Equal(12f, source.minDistance);
        // SmokePuff is switched off rather than removed, so Find still reaches it.
        Assert.False(fx.transform.Find("SmokePuff").gameObject.activeSelf);
        var sparks = fx.transform.Find("Sparks").gameObject;
        Assert.Equal(24, sparks.GetComponent<ParticleSystem>().main.maxParticles);
        Assert.Equal(8f, sparks.GetComponent<ParticleSystem>().emission.rateOverTime.constant);
        Assert.True(sparks.GetComponent<Light>().enabled);

        // With DisableVisuals on, instances that EffectList.Create makes from the prefab lose the
        // sparks object and its light and trail, but keep the quieter sound.
        World.With(SetFx.DisableVisuals, true, () =>
        {
            var made = new EffectList { m_effectPrefabs = new[] { fx } }.Create(Vector3.zero)[0];
            Assert.Equal(0.35f, made.GetComponent<AudioSource>().volume, 3);
            Assert.False(made.transform.Find("Sparks").gameObject.activeSelf);
            Assert.False(made.transform.Find("Sparks").GetComponent<Light>().enabled);
            Assert.False(made.transform.Find("Sparks").GetComponent<TrailRenderer>().enabled);
        });
    }

    [Fact]
    public void FarSetAbilitySoundIsNotPlayedForTheLocalPlayer()
    {
        // The local player sits at the origin, so the first sound is 100 units away and the second
        // sits on the player.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        var far = new GameObject("sfx_bulwark").AddComponent<ZSFX>();
        far.transform.position = new Vector3(100f, 0f, 0f);
        var near = new GameObject("sfx_bulwark").AddComponent<ZSFX>();
        var nearSource = near.gameObject.AddComponent<AudioSource>();
        // The far ZSFX, which has no AudioSource, is never played; the near one plays once, with
        // both its max volume and its source volume at 0.35.
        far.Play();
        near.Play();
        // Clearing the player stops later tests from seeing a local player.
        Player.m_localPlayer = null;

        Assert.Equal(0, far.m_playCount);
        Assert.Equal(1, near.m_playCount);
        Assert.Equal(0.35f, near.m_maxVol, 3);
        Assert.Equal(0.35f, nearSource.volume, 3);
    }

    [Fact]
    public void StarParticlesAreStrippedOnlyWhenSet()
    {
        // Builds a creature whose level setup enables a glow object with particles, then applies
        // the visualization for level 2.
        ParticleSystem Stars()
        {
            var levels = new GameObject("Wolf").AddComponent<LevelEffects>();
            var glow = new GameObject("star glow");
            levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_enableObject = glow });
            var particles = glow.AddComponent<ParticleSystem>();
            levels.SetupLevelVisualization(2);
            return particles;
        }

        // Emission stays on by default and is turned off only with StripStarParticles.
        Assert.True(Stars().emission.enabled);
        World.With(StarFx.StripStarParticles, true, () => Assert.False(Stars().emission.enabled));
    }

    [Fact]
    public void LootBeamIsReducedOnlyWhenSet()
    {
        // Builds a beam with 100 particles and a light, then shows it through
        // LootBeamManager.Show, after which the reduction is read.
        LootBeam Beam()
        {
            var beam = new GameObject("LootBeam").AddComponent<LootBeam>();
            beam.Beam = new GameObject("Beam");
            var main = beam.Beam.AddComponent<ParticleSystem>().main;
            main.maxParticles = 100;
            beam.Beam.AddComponent<Light>();
            LootBeamManager.Show(beam);
            return beam;
        }

        Assert.Equal(100, Beam().Beam.GetComponent<ParticleSystem>().main.maxParticles);
        World.With(LootBeamFx.ReduceBeams, true, () =>
        {
            var beam = Beam().Beam;
            Assert.Equal(16, beam.GetComponent<ParticleSystem>().main.maxParticles);
            Assert.Equal(0.2f, beam.GetComponent<Light>().intensity, 3);
            Assert.Equal(0.55f, beam.transform.localScale.y, 3);
        });
    }

    [Fact]
    public void InfusionFlamesAreThinnedOrRemoved()
    {
        // By default the flames lose their smoke and keep 12 fire particles with the light off,
        // and a ChaosInfusion update does no recolor.
        var creature = new GameObject("Troll").AddComponent<Character>();
        Cllc.AttachInfusionFlames(creature);
        var flames = creature.transform.Find("infusion flames");
        Assert.False(flames.Find("FireSmoke").gameObject.activeSelf);
        Assert.Equal(12, flames.Find("Fire").GetComponent<ParticleSystem>().main.maxParticles);
        Assert.False(flames.Find("Fire").GetComponent<Light>().enabled);

        var chaos = new GameObject("chaos").AddComponent<Cllc.ChaosInfusion>();
        chaos.Update();
        Assert.Equal(0, chaos.recolors);

        // DisableFlames stops the flames object from being attached at all.
        World.With(CllcInfusionFx.DisableFlames, true, () =>
        {
            var other = new GameObject("Troll").AddComponent<Character>();
            Cllc.AttachInfusionFlames(other);
            Assert.Null(other.transform.Find("infusion flames"));
        });
        // With ReduceVisuals off, the fire keeps 50 particles, and the same chaos instance's count
        // going from 0 to 1 records the one update made in this block.
        World.With(CllcInfusionFx.ReduceVisuals, false, () =>
        {
            var other = new GameObject("Troll").AddComponent<Character>();
            Cllc.AttachInfusionFlames(other);
            Assert.Equal(50, other.transform.Find("infusion flames").Find("Fire").GetComponent<ParticleSystem>().main.maxParticles);
            chaos.Update();
            Assert.Equal(1, chaos.recolors);
        });
    }

    [Fact]
    public void BossAffixWriteIsSkippedWithoutANetworkObject()
    {
        // Without a ZNetView the write is skipped and must not throw; with one, the affix name is
        // stored on the ZDO under the CL&LC boss affix key.
        var bare = new GameObject("Troll").AddComponent<Character>();
        CreatureLevelControl.API.setAffixBossZDO(bare, BossAffix.Reflective);

        var networked = new GameObject("Troll").AddComponent<Character>();
        networked.m_nview = networked.gameObject.AddComponent<ZNetView>();
        networked.m_nview.m_zdo = new ZDO();
        CreatureLevelControl.API.setAffixBossZDO(networked, BossAffix.Reflective);
        Assert.Equal("Reflective", networked.m_nview.m_zdo.GetString("CL&LC boss affix"));
    }

    [Fact]
    public void FailedSpawnPostfixClearsTheSpawnList()
    {
        Cllc.checkCreaturesAfterSpawn.Add(new GameObject("Troll").AddComponent<Character>());
        // The postfix throws on this bare Character, yet the list must still end up empty.
        Assert.Throws<NullReferenceException>(() => Cllc.PatchSpawnLevelSpawnSystem.Postfix());
        Assert.Empty(Cllc.checkCreaturesAfterSpawn);
    }

    [Fact]
    public void FrozenKingKeepsTheBossRoomOnlyWhenSet()
    {
        // Before the creature-level mod's Awake runs, the Frozen King boss room is among the
        // set-up locations.
        ZoneSystem.instance.SetupLocations();
        Assert.Contains("DN_Bossroom:FrozenKing", ZoneSystem.instance.m_locations);

        // Awake applies the mod's change, which removes the room; UnpatchCllc leaves it removed
        // while Enable is false and brings it back at the default setting.
        new Cllc().Awake();
        World.With(FrozenKingRestore.Enable, false, FrozenKingRestore.UnpatchCllc);
        ZoneSystem.instance.SetupLocations();
        Assert.Empty(ZoneSystem.instance.m_locations);

        FrozenKingRestore.UnpatchCllc();
        ZoneSystem.instance.SetupLocations();
        Assert.Contains("DN_Bossroom:FrozenKing", ZoneSystem.instance.m_locations);
    }
}
