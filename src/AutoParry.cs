/*
 * Makes blockable hits on the local player count as parries by writing zero into a Humanoid block
 * timer, which the code's own comments treat as reopening the parry window. Awake binds three
 * settings and resolves two private Humanoid fields into static field refs on Patches. It then
 * attaches a postfix to UpdateBlock and a prefix to Character.Damage. The patches read the
 * settings through Value on every call. A null field ref means that field was not found, and any
 * path that needs it returns early instead of throwing.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AutoParry
{
    // Two modes:
    //   AlwaysParryWhileBlocking - already blocking means every hit is a parry. You still
    //     hold block the whole time; this just keeps the parry window open.
    //   AutoBlockOnIncomingHit   - additionally raises block on your own when a blockable
    //     hit lands and you are not blocking. Full auto parry. Optional.
    //
    // Only blockable hits on the local player are touched.
    [BepInPlugin(Guid, "AutoParry", "1.0.0")]
    public class AutoParryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so both patches attached in Awake belong to this id.
        /// </summary>
        public const string Guid = "com.mivovex.autoparry";

        /// <summary>
        /// Copied from Logger in Awake so the static patch methods can write log lines.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> AlwaysParryWhileBlocking;
        internal static ConfigEntry<bool> AutoBlockOnIncomingHit;
        internal static ConfigEntry<bool> DebugLog;

        void Awake()
        {
            Log = Logger;

            AlwaysParryWhileBlocking = Config.Bind("1 - General", "AlwaysParryWhileBlocking", true,
                "While you hold block, every hit counts as a perfect block (parry). You still need to hold block.");
            AutoBlockOnIncomingHit = Config.Bind("1 - General", "AutoBlockOnIncomingHit", false,
                "Also raise your block automatically when a blockable hit lands and you are not blocking. Full auto parry.");
            DebugLog = Config.Bind("1 - General", "DebugLog", false,
                "Write one log line per forced parry to BepInEx/LogOutput.log.");

            // Resolve the fields once and log what came back. A missing field logs as an
            // error and that mode stays off, rather than the mod dying on first access.
            Patches.BlockTimer = TryFieldRef<float>("m_blockTimer");
            Patches.Blocking = TryFieldRef<bool>("m_blocking");

            // count tallies the hooks that were tried and ok the ones attached; both only feed the
            // summary line after the two attempts.
            int ok = 0, count = 0;
            var harmony = new Harmony(Guid);

            count++;
            // Looked up by name and null-checked rather than assumed, so a missing method logs an
            // error instead of breaking startup.
            var update = AccessTools.Method(typeof(Humanoid), "UpdateBlock");
            if (update != null)
            {
                harmony.Patch(update, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.UpdateBlockPostfix))));
                ok++;
                Log.LogInfo("AutoParry: patched Humanoid.UpdateBlock");
            }
            else
            {
                Log.LogError("AutoParry: Humanoid.UpdateBlock NOT FOUND, always-parry mode is dead");
            }

            count++;
            // The single HitData parameter selects that overload. If it is not found, DamagePrefix
            // never runs, so neither the forced parry on a hit nor the auto-block happens.
            var damage = AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) });
            if (damage != null)
            {
                harmony.Patch(damage, prefix: new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Patches.DamagePrefix))));
                ok++;
                Log.LogInfo("AutoParry: patched Character.Damage");
            }
            else
            {
                Log.LogError("AutoParry: Character.Damage(HitData) NOT FOUND, auto-block mode is dead");
            }

            Log.LogInfo($"AutoParry: hooks attached ({ok}/{count}), timer={Patches.BlockTimer != null}, blocking={Patches.Blocking != null}, " +
                        $"alwaysParry={AlwaysParryWhileBlocking.Value}, autoBlock={AutoBlockOnIncomingHit.Value}");
        }

        /// <summary>
        /// Returns null when the field is missing, and every caller null-checks the result. For
        /// example, "m_blockTimer" yields a ref that reads and writes that float on any Humanoid
        /// passed in.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, T> TryFieldRef<T>(string name) where T : struct
        {
            var field = AccessTools.Field(typeof(Humanoid), name);
            if (field == null)
            {
                Log.LogError($"AutoParry: field {name} NOT FOUND on Humanoid or its base types");
                return null;
            }

            Log.LogInfo($"AutoParry: field {name} resolved, declared on {field.DeclaringType?.Name}");
            return AccessTools.FieldRefAccess<Humanoid, T>(field);
        }
    }

    internal static class Patches
    {
        /// <summary>
        /// BlockTimer gates every patch path; Blocking is checked only on the auto-block path.
        /// </summary>
        internal static AccessTools.FieldRef<Humanoid, float> BlockTimer;
        internal static AccessTools.FieldRef<Humanoid, bool> Blocking;

        // While blocking, re-open the parry window every pass so any hit reads as a parry.
        internal static void UpdateBlockPostfix(Humanoid __instance)
        {
            if (!AutoParryPlugin.AlwaysParryWhileBlocking.Value || __instance == null || BlockTimer == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // NPCs, other players and a local player who is not blocking keep their normal timing.
            if (player == null || __instance != player || !__instance.IsBlocking())
            {
                return;
            }

            // Runs after every UpdateBlock call, so whatever that call did to the timer is
            // replaced by zero on each pass.
            BlockTimer(__instance) = 0f;
        }

        internal static void DamagePrefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || BlockTimer == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || __instance != player || !hit.m_blockable)
            {
                return;
            }

            // Safe to treat as Humanoid here because it was just shown to be the same object as
            // the local Player.
            var humanoid = (Humanoid)__instance;

            // This branch always returns, so auto-block never runs on a player who is already
            // blocking, even when AlwaysParryWhileBlocking is off.
            if (humanoid.IsBlocking())
            {
                if (AutoParryPlugin.AlwaysParryWhileBlocking.Value)
                {
                    BlockTimer(humanoid) = 0f;
                    if (AutoParryPlugin.DebugLog.Value)
                    {
                        AutoParryPlugin.Log.LogInfo("AutoParry: forced the parry window on a block (was blocking)");
                    }
                }

                return;
            }

            // All three conditions must hold. With no blocker item, nothing is changed and the hit
            // lands as a normal unblocked hit.
            if (AutoParryPlugin.AutoBlockOnIncomingHit.Value && Blocking != null && GetBlocker(humanoid) != null)
            {
                // Raise block ourselves, then hand the engine a fresh timer so this hit
                // lands inside the parry window.
                Blocking(humanoid) = true;
                // Both writes happen in the prefix, before the original Damage processes this same
                // hit.
                BlockTimer(humanoid) = 0f;
                if (AutoParryPlugin.DebugLog.Value)
                {
                    AutoParryPlugin.Log.LogInfo("AutoParry: raised block and forced the parry window for an incoming hit");
                }
            }
        }

        // Humanoid.GetCurrentBlocker is protected, so it has to be reached through
        // reflection. A miss here, a null blocker, keeps the auto-block path off.
        private static ItemDrop.ItemData GetBlocker(Humanoid humanoid)
        {
            try
            {
                // A null GetBlockerMethod gives null through the ?. operator, and a non-ItemData
                // result becomes null through as.
                return GetBlockerMethod?.Invoke(humanoid, null) as ItemDrop.ItemData;
            }
            catch
            {
                // A failed call reads as "no blocker".
                return null;
            }
        }

        /// <summary>
        /// Resolved once, when Patches is first initialized, not on every hit.
        /// </summary>
        private static readonly MethodInfo GetBlockerMethod = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
    }
}
