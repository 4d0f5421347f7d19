/*
 * Finds the loot add-on's set-ability effects by object name and tunes them in place: it scales
 * their audio volume, caps 3D falloff distance, and stops, thins or hides their particles, trails
 * and lights, following five config entries bound in Bind. TryPatch attaches postfixes to the
 * add-on's asset loading and nova-template builders, so prefabs are tuned once they exist. The
 * patches in SetFxPatches send runtime instances and sounds through Apply and ResolveAndApply.
 * Every path ends in Apply, which records each root so it is tuned only once. All
 * methods share static caches and reusable component lists, so they assume single-threaded use.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace Pelsavex.EpicLootAdjustments
{
    /// <summary>
    /// Ragnar's legendary (frost cone), Berserker, Bulwark etc. from Epic Loot's set-effect system.
    /// Scale their audio down and trim their visual density so co-op fights stay readable.
    /// </summary>
    public static class SetFx
    {
        /// <summary>
        /// Roots Apply has already tuned. At TouchedCap the destroyed ones are dropped, so a live
        /// root is never counted as new again.
        /// </summary>
        private static readonly HashSet<GameObject> Touched = new HashSet<GameObject>();
        private const int TouchedCap = 8192;
        /// <summary>
        /// Maps a ZSFX instance ID to the set-effect ancestor found for it, so later plays skip the
        /// parent walk; an entry whose Transform was destroyed is dropped on lookup.
        /// </summary>
        private static readonly Dictionary<int, Transform> ZsfxRoots = new Dictionary<int, Transform>();
        /// <summary>
        /// ZSFX instance IDs with no set-effect ancestor, skipped without walking the hierarchy.
        /// This set shares ZsfxCacheCap with ZsfxRoots, and both are cleared together when their
        /// combined count reaches it.
        /// </summary>
        private static readonly HashSet<int> ZsfxIgnored = new HashSet<int>();
        private const int ZsfxCacheCap = 4096;
        /// <summary>
        /// Maps a cleaned name to its match result, keyed by ordinal comparison, so names that
        /// differ only in case get separate entries. It stops growing at NameCacheCap instead of
        /// clearing, so names arriving after that are recomputed on every call.
        /// </summary>
        private static readonly Dictionary<string, bool> NameMatches = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Cleaned names of prefabs whose audio Apply scaled. Checked case-insensitively ahead of
        /// the hint list in IsSetEffect, and runtime clones by these names are not scaled again.
        /// </summary>
        private static readonly HashSet<string> AssetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private const int NameCacheCap = 2048;
        /// <summary>
        /// Substrings matched case-insensitively anywhere in a cleaned name; for example a name
        /// containing frostnova matches the FrostNova entry.
        /// </summary>
        private static readonly string[] NameHints =
        {
            "IceSpikes", "Berserker", "Bulwark", "Undying", "MagicShield", "DodgeBuff", "sfx_berserker",
            "sfx_bulwark", "sfx_undying", "sfx_offset", "fenring_icenova", "FrostNova", "FrostAOE",
            "Earthshaker", "Firebrand", "Artillery", "Assassin", "Hexen", "Huldu", "SpiritAnimal",
            "ShieldThrow", "Kinetic", "Overwhelming", "Jotunn", "Gullveig", "EitrInfusion",
            "Quarry", "HelHarvest", "PiercingBolt", "ConjuredArrow", "Frostwalker", "LifeSiphon", "NineSteps",
            "EL_SetAura", "SetAura"
        };
        /// <summary>
        /// Substrings that mark a particle object's name as smoke-like for the DisableSmoke option;
        /// a name such as SmokePuff hits two entries, but one match is enough.
        /// </summary>
        private static readonly string[] SmokeHints = { "smoke", "mist", "fog", "dust", "steam", "puff", "cloud" };
        /// <summary>
        /// Reused lists filled by GetComponentsInChildren so Apply allocates no new list per call;
        /// each is cleared before it is filled.
        /// </summary>
        private static readonly List<ZSFX> ZsfxBuffer = new List<ZSFX>();
        private static readonly List<AudioSource> SourceBuffer = new List<AudioSource>();
        private static readonly List<ParticleSystem> ParticleBuffer = new List<ParticleSystem>();
        private static readonly List<TrailRenderer> TrailBuffer = new List<TrailRenderer>();
        private static readonly List<Light> LightBuffer = new List<Light>();
        public static ConfigEntry<float> Volume;
        public static ConfigEntry<float> MaxAudibleDistance;
        public static ConfigEntry<bool> DisableSmoke;
        public static ConfigEntry<bool> ReduceParticles;
        public static ConfigEntry<bool> DisableVisuals;

        /// <summary>
        /// Must run before TryPatch, which reads Volume.Value for its log line; the patch classes
        /// return early while Volume is null.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Volume = config.Bind("Set Abilities", "Volume", 0.35f, new ConfigDescription(
                "Volume scale for EpicLoot legendary set abilities (Ragnar frost cone, Berserker, Bulwark, Undying, and newer set abilities). 1 is the original volume.",
                new AcceptableValueRange<float>(0f, 1f)));
            MaxAudibleDistance = config.Bind("Set Abilities", "MaxAudibleDistance", 24f, new ConfigDescription(
                "Cap 3D sound falloff for set-ability and full-set aura effects (meters). Epic Loot often sets very large maxDistance, so other players' procs and aura loops stay audible far away. 0 disables the cap.",
                new AcceptableValueRange<float>(0f, 128f)));
            DisableSmoke = config.Bind("Set Abilities", "DisableSmokeEffects", true,
                "Disable smoke, mist, fog, dust, and steam particle systems on set-ability effects.");
            ReduceParticles = config.Bind("Set Abilities", "ReduceParticleEffects", true,
                "Lower particle counts on remaining set-ability visuals so they cost less FPS.");
            DisableVisuals = config.Bind("Set Abilities", "DisableVisualEffects", false,
                "Turn off all particle, trail, and light visuals on set-ability effects. Sound is still scaled by Volume.");
        }

        // Any listed type/method may not exist depending on the Epic Loot version; resolve leniently.
        public static void TryPatch(Harmony harmony)
        {
            // Tune the set-ability prefabs once Epic Loot has loaded its assets.
            PatchIfPresent(harmony, "EpicLoot.EpicLoot", "LoadAssets", nameof(OnEpicPrefabsReady));
            // Several hooks trigger the same prefab pass; repeats are cheap because Apply stops at
            // MarkTouched for prefabs already tuned.
            PatchIfPresent(harmony, "EpicLoot.EpicLoot", "ResolveAudioMixerMocks", nameof(OnEpicPrefabsReady));
            PatchIfPresent(harmony, "EpicLoot.MagicItemEffects.FrostAOE", "HookUpIceSpikesAudio", nameof(OnEpicPrefabsReady));
            // The Ragnar nova prefab is built on demand; tune the returned template.
            PatchIfPresent(harmony, "EpicLoot.src.Magic.MagicItemEffects.Helpers.FrostNovaFx", "GetOrCreateTemplate", nameof(OnNovaTemplate));
            // Both builder names are tried, and PatchIfPresent skips whichever is absent; the
            // postfix receives whatever template the found method returns.
            PatchIfPresent(harmony, "EpicLoot.src.Magic.MagicItemEffects.Helpers.FrostNovaFx", "GetOrBuildTemplate", nameof(OnNovaTemplate));
            Plugin.Log.LogInfo("EpicLoot set-ability volume default is " + Volume.Value + ".");
        }

        private static void PatchIfPresent(Harmony harmony, string typeName, string methodName, string postfix)
        {
            // FindMethod returns null for a null type, so a missing class and a missing method
            // both end here without patching.
            System.Reflection.MethodInfo method = FindMethod(AccessTools.TypeByName(typeName), methodName);
            if (method == null) { return; }
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(SetFx), postfix));
        }

        private static System.Reflection.MethodInfo FindMethod(Type type, string methodName)
        {
            if (type == null) { return null; }
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.DeclaredOnly;
            // DeclaredOnly excludes inherited methods, and the first method with a matching name
            // wins, so with overloads the patched one depends on reflection order.
            System.Reflection.MethodInfo[] methods = type.GetMethods(flags);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name == methodName) { return methods[i]; }
            }
            return null;
        }

        /// <summary>
        /// Walks the public static GameObject fields on the add-on's asset class and tunes each one
        /// whose name passes IsSetEffect, skipping null values. Because this postfix takes no
        /// parameters, it fits any hooked method's signature.
        /// </summary>
        public static void OnEpicPrefabsReady()
        {
            Type assetsType = AccessTools.TypeByName("EpicLoot.EpicAssets");
            if (assetsType == null) { return; }
            System.Reflection.FieldInfo[] fields = assetsType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].FieldType != typeof(GameObject)) { continue; }
                GameObject prefab = fields[i].GetValue(null) as GameObject;
                if (prefab == null || !IsSetEffect(prefab.name)) { continue; }
                Apply(prefab, true);
            }
        }

        /// <summary>
        /// __result is the template the patched builder returned; Apply ignores a null result or
        /// one whose name is not a set effect.
        /// </summary>
        public static void OnNovaTemplate(GameObject __result)
        {
            Apply(__result, true);
        }

        // Each object is tuned once; runs for many effect instances, so keep the path allocation-free.
        public static void Apply(GameObject root, bool isPrefab)
        {
            // The name check comes first, so objects that are not set effects never enter Touched.
            if (root == null || !IsSetEffect(root.name)) { return; }

            // Missing config entries fall back to a volume of 0.35 and a 24 m cap, while the three
            // visual switches fall back to off.
            float volume = Volume != null ? Mathf.Clamp01(Volume.Value) : 0.35f;
            bool disableVisuals = DisableVisuals != null && DisableVisuals.Value;
            bool disableSmoke = DisableSmoke != null && DisableSmoke.Value;
            bool reduce = ReduceParticles != null && ReduceParticles.Value;
            // At a volume of exactly 1 scaling is skipped, since multiplying by 1 would change
            // nothing, and so is a clone of a prefab already scaled here, which copied its volume.
            bool scaleAudio = volume < 1f && (isPrefab || !AssetNames.Contains(LootMappings.Clean(root.name)));
            float maxAudible = MaxAudibleDistance != null ? MaxAudibleDistance.Value : 24f;
            bool clampDistance = maxAudible > 0f;
            // Marking happens before the nothing-to-do check, so a root seen while every option is
            // off stays marked and is not revisited if options are turned on later.
            if (!MarkTouched(root)) { return; }
            if (isPrefab && scaleAudio) { AssetNames.Add(LootMappings.Clean(root.name)); }
            if (!scaleAudio && !disableVisuals && !disableSmoke && !reduce && !clampDistance) { return; }

            if (scaleAudio || clampDistance)
            {
                ZsfxBuffer.Clear();
                // includeInactive is true, so disabled children are tuned now and keep their
                // settings when enabled later.
                root.GetComponentsInChildren(true, ZsfxBuffer);
                for (int i = 0; i < ZsfxBuffer.Count; i++) { TuneAudio(ZsfxBuffer[i], volume, scaleAudio, maxAudible, clampDistance); }
                SourceBuffer.Clear();
                root.GetComponentsInChildren(true, SourceBuffer);
                for (int i = 0; i < SourceBuffer.Count; i++)
                {
                    AudioSource source = SourceBuffer[i];
                    // A source on a ZSFX's own object was already tuned by TuneAudio above.
                    if (source == null || source.GetComponent<ZSFX>() != null) { continue; }
                    if (scaleAudio) { source.volume *= volume; }
                    if (clampDistance) { ClampAudioSourceDistance(source, maxAudible); }
                }
            }

            // Trails and lights are touched only when all visuals are off; smoke removal and
            // particle reduction apply to particle systems alone.
            if (disableSmoke || reduce || disableVisuals)
            {
                ParticleBuffer.Clear();
                root.GetComponentsInChildren(true, ParticleBuffer);
                for (int i = 0; i < ParticleBuffer.Count; i++)
                {
                    TrimParticles(ParticleBuffer[i], disableSmoke, reduce, disableVisuals);
                }
                if (disableVisuals)
                {
                    TrailBuffer.Clear();
                    root.GetComponentsInChildren(true, TrailBuffer);
                    for (int i = 0; i < TrailBuffer.Count; i++) { if (TrailBuffer[i] != null) { TrailBuffer[i].enabled = false; } }
                    LightBuffer.Clear();
                    root.GetComponentsInChildren(true, LightBuffer);
                    for (int i = 0; i < LightBuffer.Count; i++) { if (LightBuffer[i] != null) { LightBuffer[i].enabled = false; } }
                }
            }
        }

        /// <summary>
        /// Returns true only the first time a root is seen; at the cap destroyed roots are dropped
        /// before adding, so live ones already tuned are never tuned again.
        /// </summary>
        private static bool MarkTouched(GameObject root)
        {
            if (Touched.Contains(root)) { return false; }
            if (Touched.Count >= TouchedCap) { Touched.RemoveWhere(touched => touched == null); }
            Touched.Add(root);
            return true;
        }

        // Resolve which set-ability root owns a runtime ZSFX once, walking up to the first
        // ancestor with a set-effect name. Sounds outside any set effect are remembered and skipped.
        public static void ResolveAndApply(ZSFX sound)
        {
            int id = sound.GetInstanceID();
            if (ZsfxIgnored.Contains(id)) { return; }
            Transform cachedRoot;
            if (ZsfxRoots.TryGetValue(id, out cachedRoot))
            {
                // A cached Transform that Unity has destroyed compares equal to null, so the entry
                // is removed and the parent walk runs again.
                if (cachedRoot == null) { ZsfxRoots.Remove(id); }
                else
                {
                    // Apply returns at once for roots already in Touched, so replays of the same
                    // sound cost one dictionary lookup and one set check.
                    Apply(cachedRoot.gameObject, false);
                    return;
                }
            }
            // Walks from the sound itself up through its parents and stops at the first object
            // whose name passes IsSetEffect; for Player > SetAura_Fx > sfx, the walk stops at
            // SetAura_Fx.
            Transform current = sound.transform;
            Transform setRoot = null;
            while (current != null)
            {
                if (IsSetEffect(current.name)) { setRoot = current; break; }
                current = current.parent;
            }
            // Both caches are emptied together once their combined size reaches the cap, before
            // this sound's result is stored, so the new entry survives the reset.
            if (ZsfxRoots.Count + ZsfxIgnored.Count >= ZsfxCacheCap)
            {
                ZsfxRoots.Clear();
                ZsfxIgnored.Clear();
            }
            if (setRoot != null)
            {
                ZsfxRoots[id] = setRoot;
                Apply(setRoot.gameObject, false);
                return;
            }
            ZsfxIgnored.Add(id);
        }

        /// <summary>
        /// m_minVol and m_maxVol are scaled together so the random range keeps its ratio; for
        /// example 0.8 to 1.0 at volume 0.35 becomes 0.28 to 0.35.
        /// </summary>
        private static void TuneAudio(ZSFX sound, float volume, bool scaleAudio, float maxAudible, bool clampDistance)
        {
            if (sound == null) { return; }
            if (scaleAudio) { sound.m_minVol *= volume; sound.m_maxVol *= volume; }
            // Only an AudioSource on the same object is handled here; sources on child objects are
            // reached by Apply's own AudioSource pass.
            AudioSource source = sound.GetComponent<AudioSource>();
            if (source == null) { return; }
            if (scaleAudio) { source.volume *= volume; }
            if (clampDistance) { ClampAudioSourceDistance(source, maxAudible); }
        }

        // Cap the falloff range and keep the full-volume range at half of it.
        private static void ClampAudioSourceDistance(AudioSource source, float maxAudible)
        {
            if (source == null || maxAudible <= 0f) { return; }
            // Values are only lowered, never raised: with a 24 m cap, a source at maxDistance 100
            // and minDistance 20 ends at 24 and 12, while one at 10 and 5 is left alone.
            if (source.maxDistance > maxAudible) { source.maxDistance = maxAudible; }
            float minTarget = maxAudible * 0.5f;
            if (source.minDistance > minTarget) { source.minDistance = minTarget; }
        }

        // True when this ZSFX should reach the local listener. Set-effect sounds that are not on the
        // local player and lie beyond the distance cap are skipped.
        public static bool ShouldPlayForLocalListener(ZSFX sound)
        {
            // Here a missing entry falls back to 0, which lets every sound play, unlike the 24 m
            // fallback in Apply.
            float maxAudible = MaxAudibleDistance != null ? MaxAudibleDistance.Value : 0f;
            if (maxAudible <= 0f || sound == null) { return true; }
            Player local = Player.m_localPlayer;
            // With no local player, nothing is muted.
            if (local == null) { return true; }
            Transform setRoot;
            // Sounds with no set-effect ancestor always play.
            if (!TryGetSetEffectRoot(sound.transform, out setRoot)) { return true; }
            Transform playerRoot = FindPlayerRoot(sound.transform);
            // Sounds under the local player's own object play at any distance. Others are compared
            // by straight-line distance, so with a 24 m cap a remote proc 30 m away is skipped and
            // one at 24 m plays.
            if (playerRoot != null && playerRoot == local.transform) { return true; }
            return Vector3.Distance(sound.transform.position, local.transform.position) <= maxAudible;
        }

        private static bool TryGetSetEffectRoot(Transform start, out Transform root)
        {
            Transform current = start;
            while (current != null)
            {
                if (IsSetEffect(current.name)) { root = current; return true; }
                current = current.parent;
            }
            root = null;
            return false;
        }

        private static Transform FindPlayerRoot(Transform start)
        {
            Transform current = start;
            while (current != null)
            {
                // GetComponent runs at every level, so when no Player is found this walks all the
                // way to the scene root.
                if (current.GetComponent<Player>() != null) { return current; }
                current = current.parent;
            }
            return null;
        }

        private static void TrimParticles(ParticleSystem system, bool smoke, bool reduce, bool visuals)
        {
            if (system == null) { return; }
            GameObject go = system.gameObject;
            // A null name is treated as empty, which matches no smoke hint.
            string name = go.name ?? "";
            bool smokeLike = ContainsAny(name, SmokeHints);
            if (visuals || (smoke && smokeLike))
            {
                // Stopping with clear removes live particles, disabling emission stops further
                // spawning, and deactivating the object hides it; all three happen before
                // returning.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule em = system.emission;
                em.enabled = false;
                go.SetActive(false);
                return;
            }
            if (!reduce) { return; }
            ParticleSystem.MainModule main = system.main;
            // Counts are only lowered: a system with 200 max particles and 40 per second drops to
            // 24 and 8, while one with 10 and 5 stays as it is.
            if (main.maxParticles > 24) { main.maxParticles = 24; }
            ParticleSystem.EmissionModule emission = system.emission;
            // Only the constant of the rate curve is compared, and assigning 8 replaces the whole
            // rate with a constant 8.
            if (emission.rateOverTime.constant > 8f) { emission.rateOverTime = 8f; }
        }

        public static bool IsSetEffect(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            // Names are cleaned by LootMappings.Clean before caching, and a name that cleans to
            // empty is rejected.
            name = LootMappings.Clean(name);
            if (string.IsNullOrEmpty(name)) { return false; }
            bool cached;
            if (NameMatches.TryGetValue(name, out cached)) { return cached; }
            bool result = AssetNames.Contains(name) || MatchesHint(name);
            if (NameMatches.Count < NameCacheCap) { NameMatches[name] = result; }
            return result;
        }

        private static bool MatchesHint(string name)
        {
            for (int i = 0; i < NameHints.Length; i++)
            {
                if (name.IndexOf(NameHints[i], StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }

        private static bool ContainsAny(string name, string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (name.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }
    }
}
