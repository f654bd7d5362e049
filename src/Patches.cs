using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HuginWhispers
{
    /// <summary>A new game session starts clean and registers the RPCs.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            // Instance can be null before the plugin has woken; the RPCs are registered
            // regardless.
            if (Plugin.Instance != null)
                Plugin.Instance.ResetSession();
            Plugin.RegisterRpcs();
        }
    }

    /// <summary>
    /// Our RavenText owns the raven: while a call is pending, the raven shows no idle
    /// chatter (the game draws from those topic lists), and the original lists are put
    /// back once our text is no longer on the watched raven.
    /// </summary>
    [HarmonyPatch(typeof(Raven), nameof(Raven.Update))]
    internal static class RavenUpdatePatch
    {
        /// <summary>
        /// Holds each raven's original topic lists while our text owns it, so they can be put back
        /// exactly.
        /// </summary>
        private static readonly Dictionary<Raven, List<string>[]> Saved = new Dictionary<Raven, List<string>[]>();

        private static void Prefix(Raven __instance)
        {
            var text = Plugin.CurrentText(__instance);
            var ours = text != null && text.m_key != null && text.m_key.StartsWith("HuginWhispers_");
            if (ours)
                Plugin.MarkSpawned();
            List<string>[] saved;
            var had = Saved.TryGetValue(__instance, out saved);

            if (ours)
            {
                if (!had)
                {
                    // Destroyed Unity objects compare equal to null, so stale ravens are dropped
                    // before a new one is stored.
                    Purge();
                    // Saved once per raven on first sight, before the lists are swapped, so the
                    // originals and not our own topic are kept.
                    Saved[__instance] = new List<string>[] { __instance.m_randomTexts, __instance.m_randomTextsImportant };
                }
                // The lists are replaced only when they differ, which avoids allocating new lists
                // every frame.
                if (__instance.m_randomTexts == null || __instance.m_randomTexts.Count != 1 || __instance.m_randomTexts[0] != text.m_topic)
                {
                    __instance.m_randomTexts = new List<string> { text.m_topic };
                    __instance.m_randomTextsImportant = new List<string> { text.m_topic };
                }
            }
            else if (had)
            {
                // Restores the exact list objects saved earlier, including null if the raven had
                // none.
                __instance.m_randomTexts = saved[0];
                __instance.m_randomTextsImportant = saved[1];
                Saved.Remove(__instance);
            }
        }

        private static void Purge()
        {
            List<Raven> dead = null;
            foreach (var key in Saved.Keys)
                if (key == null)
                {
                    if (dead == null) dead = new List<Raven>();
                    dead.Add(key);
                }
            if (dead != null)
                foreach (var key in dead)
                    Saved.Remove(key);
        }

        internal static void Forget(Raven r)
        {
            Saved.Remove(r);
        }
    }

    /// <summary>
    /// A pending call gets the raven's "!" while it waits, unless the exclamation setting
    /// is off. Quips never show it; instead they report when the raven has landed.
    /// </summary>
    [HarmonyPatch(typeof(Raven), nameof(Raven.Update))]
    internal static class RavenExclamationPatch
    {
        /// <summary>
        /// Runs after RavenUpdatePatch.Prefix on the same Update, so the topic swap has already
        /// happened.
        /// </summary>
        private static void Postfix(Raven __instance)
        {
            var text = Plugin.CurrentText(__instance);
            if (text == null || text.m_key == null || !text.m_key.StartsWith("HuginWhispers_"))
                return;
            var quip = Plugin.IsQuip(text.m_key);
            // A quip reports landing only while pending, spawned and no longer flying; the pending
            // check guards against repeat reports.
            if (quip && Plugin.IsPending(text) && Plugin.IsSpawned(__instance) && !Plugin.IsFlying(__instance) && Plugin.Instance != null)
                Plugin.Instance.QuipLanded(__instance, text);
            // Quips stop here unless they have an exclamation object; for calls, the setting being
            // off leaves the "!" as the game set it.
            if (__instance.m_exclamation == null || (!quip && !Plugin.Exclamation))
                return;
            var show = !quip && Plugin.IsPending(text) && Plugin.IsSpawned(__instance);
            // SetActive is called only on a change, so the object is not toggled every frame.
            if (__instance.m_exclamation.activeSelf != show)
                __instance.m_exclamation.SetActive(show);
        }
    }

    [HarmonyPatch(typeof(Raven), nameof(Raven.OnDestroy))]
    internal static class RavenDestroyPatch
    {
        private static void Prefix(Raven __instance)
        {
            // Drops the saved lists so the dictionary does not keep destroyed ravens.
            RavenUpdatePatch.Forget(__instance);
        }
    }

    /// <summary>Once the raven has talked while showing our text, our call ends.</summary>
    [HarmonyPatch(typeof(Raven), nameof(Raven.Talk))]
    internal static class RavenTalkPatch
    {
        private static void Postfix(Raven __instance)
        {
            var text = Plugin.CurrentText(__instance);
            if (text != null && text.m_key != null && text.m_key.StartsWith("HuginWhispers_"))
                if (Plugin.Instance != null) Plugin.Instance.RemoveOurTexts();
        }
    }

    /// <summary>Our own input window counts as an open text input.</summary>
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class TextInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Reporting an open input makes the game treat our window as typing, so keys go to it.
            if (Plugin.Instance != null && Plugin.Instance.WindowOpen)
                __result = true;
        }
    }
}
