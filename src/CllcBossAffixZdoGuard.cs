/*
 * Guards two Creature Level Control spawn paths against missing network state. A Harmony prefix
 * skips the boss-affix write when a character has no usable ZNetView or ZDO. A finalizer on CLLC's
 * spawn postfix empties CLLC's pending after-spawn list whenever that postfix throws. The list's
 * field is looked up once in TryPatch and is shared with the finalizer.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Pelsavex.EpicLootAdjustments
{
    internal static class CllcBossAffixZdoGuard
    {
        /// <summary>
        /// Static CLLC field holding the creatures queued for checks after spawn. It stays null
        /// when not found, and clearing then does nothing.
        /// </summary>
        private static FieldInfo _spawnQueue;

        internal static void TryPatch(Harmony harmony)
        {
            Type apiType = AccessTools.TypeByName("CreatureLevelControl.API");
            Type bossAffixType = AccessTools.TypeByName("CreatureLevelControl.BossAffix");
            if (apiType == null || bossAffixType == null)
                return;

            MethodInfo setAffix = AccessTools.Method(apiType, "setAffixBossZDO", new[] { typeof(Character), bossAffixType });
            if (setAffix == null)
            {
                Plugin.Log.LogWarning("CLLC setAffixBossZDO was not found; boss affix ZDO guard skipped.");
                return;
            }

            // The affix prefix is applied on its own. The spawn finalizer below is added only when
            // CLLC's main type and its nested patch class are both found.
            harmony.Patch(setAffix, prefix: new HarmonyMethod(typeof(CllcBossAffixZdoGuard), nameof(SetAffixZdoPrefix)));

            Type cllcType = AccessTools.TypeByName("CreatureLevelControl.CreatureLevelControl");
            if (cllcType != null)
            {
                _spawnQueue = AccessTools.Field(cllcType, "checkCreaturesAfterSpawn");
                Type spawnPatchType = AccessTools.Inner(cllcType, "PatchSpawnLevelSpawnSystem");
                MethodInfo postfix = spawnPatchType != null
                    ? AccessTools.Method(spawnPatchType, "Postfix")
                    : null;
                if (postfix != null)
                    harmony.Patch(postfix, finalizer: new HarmonyMethod(typeof(CllcBossAffixZdoGuard), nameof(SpawnPostfixFinalizer)));
            }

            Plugin.Log.LogInfo("CLLC boss affix ZDO guard applied.");
        }

        /// <summary>
        /// Returning false skips setAffixBossZDO, so the original runs only when the character, a
        /// valid view and its ZDO all exist. m_nview is tried first, and the component lookup is
        /// the fallback.
        /// </summary>
        private static bool SetAffixZdoPrefix(Character character)
        {
            if (character == null)
                return false;

            ZNetView nview = character.m_nview;
            if (nview == null)
                nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return false;

            return nview.GetZDO() != null;
        }

        /// <summary>
        /// Returning the same exception lets it keep propagating. The guard only empties the queue
        /// and does not swallow the error.
        /// </summary>
        private static Exception SpawnPostfixFinalizer(Exception __exception)
        {
            if (__exception != null)
                ClearSpawnQueue();
            return __exception;
        }

        private static void ClearSpawnQueue()
        {
            if (_spawnQueue == null)
                return;
            IList queue = _spawnQueue.GetValue(null) as IList;
            if (queue == null)
                return;
            queue.Clear();
        }
    }
}
