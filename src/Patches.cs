/*
 * Harmony patches on PlayerAvatar that resolve their targets by name through AccessTools and pass
 * the instance to AutoRespawnController. Update feeds the deadSet poll, three death methods report
 * deaths, and ReviveRPC clears a pending countdown. One death can reach the controller through
 * several of these patches, and the controller removes the duplicates.
 */
using System.Reflection;
using HarmonyLib;

namespace AutoRespawn
{
    [HarmonyPatch]
    internal static class PlayerAvatarUpdateDeathPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerAvatar), "Update");
        }

        private static void Postfix(PlayerAvatar __instance)
        {
            AutoRespawnController.CheckDeadState(__instance);
        }
    }

    [HarmonyPatch]
    internal static class PlayerDeathPatch
    {
        private static MethodBase TargetMethod()
        {
            // Picks the PlayerDeath overload that takes a single int.
            return AccessTools.Method(typeof(PlayerAvatar), "PlayerDeath", new System.Type[] { typeof(int) });
        }

        private static void Postfix(PlayerAvatar __instance)
        {
            AutoRespawnController.OnPlayerDeath(__instance, "PlayerDeath");
        }
    }

    [HarmonyPatch]
    internal static class PlayerDeathRpcPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathRPC");
        }

        private static void Postfix(PlayerAvatar __instance)
        {
            AutoRespawnController.OnPlayerDeath(__instance, "PlayerDeathRPC");
        }
    }

    [HarmonyPatch]
    internal static class PlayerDeathDonePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerAvatar), "PlayerDeathDone");
        }

        /// <summary>
        /// A prefix, so the death is recorded before PlayerDeathDone's own code runs.
        /// </summary>
        private static void Prefix(PlayerAvatar __instance)
        {
            AutoRespawnController.OnPlayerDeath(__instance, "PlayerDeathDone");
        }
    }

    [HarmonyPatch]
    internal static class PlayerRevivePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerAvatar), "ReviveRPC");
        }

        private static void Postfix(PlayerAvatar __instance)
        {
            AutoRespawnController.OnPlayerRevived(__instance);
        }
    }
}
