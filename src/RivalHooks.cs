/*
 * Hooks the game's damage, death, hover-name and item-tooltip methods through Harmony and hands
 * each event to Rivals, which keeps the rival tally and the names. Hits and deaths feed the tally.
 * The hover-name and tooltip patches then read it back, to rename a rival and to label its trophy.
 * Every patch wraps its work in a try that swallows any exception, so a failure in the rival code
 * never interrupts the game's own method.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Minds
{
    /// <summary>Every hit a character takes, so the rivals can count it.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class RivalHitWatch
    {
        /// <summary>
        /// The prefix returns nothing, so the game's damage code always runs after Rivals has seen
        /// the hit.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try { Rivals.Noted(__instance, hit); }
            catch (Exception) { }
        }
    }

    /// <summary>A creature that dies, for the rivals' tally.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class RivalDeathWatch
    {
        private static void Prefix(Character __instance)
        {
            // Players are skipped here because their deaths arrive through the Player.OnDeath
            // patch below.
            try { if (!(__instance is Player)) Rivals.Slain(__instance); }
            catch (Exception) { }
        }
    }

    /// <summary>A player who dies, for the rivals' tally.</summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class RivalPlayerDeathWatch
    {
        private static void Prefix(Player __instance)
        {
            try { Rivals.PlayerDied(__instance); }
            catch (Exception) { }
        }
    }

    /// <summary>A rival's name as it is shown over the character.</summary>
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    public static class RivalHoverName
    {
        /// <summary>
        /// Last priority makes this postfix run after other postfixes, so it works on the name they
        /// have already produced.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character __instance, ref string __result)
        {
            try { if (Rivals.On) __result = Rivals.HoverName(__instance, __result); }
            catch (Exception) { }
        }
    }

    /// <summary>The name said on a rival's trophy.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[] { typeof(int) })]
    public static class RivalTrophyTip
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            try
            {
                // An item with no custom data, no rival entry or an empty name keeps its tooltip
                // unchanged. Otherwise the coloured rival line is put in front of the usual text.
                if (__instance?.m_customData != null && __instance.m_customData.TryGetValue("mpm_rival", out string who) && who.Length > 0)
                    __result = "<color=#d8643a>" + TextApi.T("minds_rv_trophy", who) + "</color>\n" + __result;
            }
            catch (Exception) { }
        }
    }
}
