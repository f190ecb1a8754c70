/*
 * Detects player deaths in two ways: a per-frame poll of the private deadSet flag and several game
 * hooks. Then, on the host or in single player, it runs a 60-second realtime countdown on
 * GameDirector that posts chat warnings and finally revives and heals the player. Two sets carry
 * the state: observedDead makes the poll fire once per death, and pending holds players with a
 * running countdown. Removing a player from pending stops that countdown at its next checkpoint,
 * whether a revive hook or a later arena or shop check removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace AutoRespawn
{
    internal static class AutoRespawnController
    {
        /// <summary>
        /// Total countdown length. The waits in RespawnCountdown (2+18+20+10+5+5) add up to this
        /// value, so changing it alone only changes the first warning's text and the log.
        /// </summary>
        private const int CountdownSeconds = 60;
        /// <summary>
        /// Health the revive flow aims for; HealOther is asked for one less than this.
        /// </summary>
        private const int TargetHealth = 50;
        /// <summary>
        /// Players whose countdown is running. Every checkpoint tests membership here, so removing
        /// an entry cancels that countdown.
        /// </summary>
        private static readonly HashSet<PlayerAvatar> pending = new HashSet<PlayerAvatar>();
        /// <summary>
        /// Players already seen dead, so each death triggers OnPlayerDeath once rather than on
        /// every frame while deadSet stays true.
        /// </summary>
        private static readonly HashSet<PlayerAvatar> observedDead = new HashSet<PlayerAvatar>();
        /// <summary>
        /// Resolved once by reflection. It is null when the field is not found, which makes
        /// CheckDeadState return immediately.
        /// </summary>
        private static readonly FieldInfo DeadSetField = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        /// <summary>
        /// One-shot flags, so a failure that repeats every frame is logged only once.
        /// </summary>
        private static bool deadSetErrorLogged;
        private static bool zoneCheckErrorLogged;

        internal static void Initialize()
        {
            if (DeadSetField == null)
            {
                LogErrorOnce("No se encontró PlayerAvatar.deadSet; la detección desde PlayerAvatar.Update no estará disponible.");
            }
            else
            {
                LogInfo("Detección preparada desde PlayerAvatar.Update y deadSet.");
            }
        }

        /// <summary>
        /// Runs after every PlayerAvatar.Update and detects deadSet turning from false to true.
        /// Example: the sequence false, true, true, false, true calls OnPlayerDeath twice, at the
        /// first true and at the last.
        /// </summary>
        internal static void CheckDeadState(PlayerAvatar player)
        {
            if (player == null || DeadSetField == null) return;

            bool deadSet;
            try
            {
                // A read failure returns without touching observedDead and is logged only the
                // first time.
                deadSet = (bool)DeadSetField.GetValue(player);
            }
            catch (Exception ex)
            {
                LogErrorOnce("No se pudo leer PlayerAvatar.deadSet: " + ex);
                return;
            }

            if (deadSet)
            {
                if (observedDead.Add(player))
                {
                    LogInfo("Update del jugador detectó deadSet=true, avatar=" + player.GetInstanceID() + ".");
                    OnPlayerDeath(player, "PlayerAvatar.Update/deadSet");
                }
            }
            else
            {
                // Clearing the mark re-arms detection for the next death after a revive.
                observedDead.Remove(player);
            }
        }

        /// <summary>
        /// Shared entry for all death hooks. Several hooks can fire for one death, and pending.Add
        /// further down absorbs the duplicates.
        /// </summary>
        internal static void OnPlayerDeath(PlayerAvatar player, string source)
        {
            if (player == null)
            {
                LogWarning("Hook de muerte " + source + " recibió un PlayerAvatar nulo.");
                return;
            }

            // Marks the player so the Update poll does not report a death that a hook already
            // reported.
            observedDead.Add(player);

            bool isMultiplayer = SemiFunc.IsMultiplayer();
            bool isMaster = PhotonNetwork.IsMasterClient;
            int avatarId = player.GetInstanceID();
            LogInfo("Muerte detectada por " + source + ", avatar=" + avatarId + ", multiplayer=" + isMultiplayer
                + ", masterClient=" + isMaster + ".");

            // The zone test comes before the host test, so it also clears any pending entry on
            // clients.
            string disabledZone = GetDisabledLocation();
            if (disabledZone != null)
            {
                pending.Remove(player);
                LogInfo("Auto Respawn desactivado: muerte en " + disabledZone + ", avatar=" + avatarId + ".");
                return;
            }

            // Only the master client, or a single-player game, runs countdowns; other clients just
            // log.
            if (isMultiplayer && !isMaster)
            {
                LogInfo("No inicia cuenta atrás para avatar=" + avatarId + " porque este cliente no es el anfitrión.");
                return;
            }

            // A second hook for the same death finds the player already pending and stops here.
            if (!pending.Add(player))
            {
                LogInfo("Ya había una cuenta atrás pendiente para avatar=" + avatarId + ".");
                return;
            }

            GameDirector director = GameDirector.instance;
            if (director == null)
            {
                pending.Remove(player);
                LogError("No se pudo iniciar el contador: GameDirector.instance es nulo.");
                return;
            }

            LogInfo("Inicia cuenta atrás de " + CountdownSeconds + " segundos para avatar=" + avatarId
                + " usando GameDirector.");
            // Runs on GameDirector's MonoBehaviour, because this static class cannot start
            // coroutines itself.
            director.StartCoroutine(RespawnCountdown(player));
        }

        /// <summary>
        /// Checkpoints fall 2, 20, 40, 50 and 55 real seconds after the start and announce 60, 40,
        /// 20, 10 and 5; the revive comes at 60. Realtime waits ignore Time.timeScale. Each
        /// checkpoint ends the coroutine if the player has left pending or entered a disabled zone.
        /// </summary>
        private static IEnumerator RespawnCountdown(PlayerAvatar player)
        {
            int avatarId = player != null ? player.GetInstanceID() : 0;
            LogInfo("Coroutine de cuenta atrás iniciada para avatar=" + avatarId + ".");

            yield return new WaitForSecondsRealtime(2f);
            if (!IsCountdownActive(player, avatarId, CountdownSeconds)) yield break;
            if (!SendCountdownMessage(player, avatarId, CountdownSeconds)) yield break;

            yield return new WaitForSecondsRealtime(18f);
            if (!IsCountdownActive(player, avatarId, 40)) yield break;
            if (!SendCountdownMessage(player, avatarId, 40)) yield break;

            yield return new WaitForSecondsRealtime(20f);
            if (!IsCountdownActive(player, avatarId, 20)) yield break;
            if (!SendCountdownMessage(player, avatarId, 20)) yield break;

            yield return new WaitForSecondsRealtime(10f);
            if (!IsCountdownActive(player, avatarId, 10)) yield break;
            if (!SendCountdownMessage(player, avatarId, 10)) yield break;

            yield return new WaitForSecondsRealtime(5f);
            if (!IsCountdownActive(player, avatarId, 5)) yield break;
            if (!SendCountdownMessage(player, avatarId, 5)) yield break;

            yield return new WaitForSecondsRealtime(5f);
            // Final check before reviving; on cancel the pending entry is dropped here as well.
            if (!IsCountdownActive(player, avatarId, 0))
            {
                pending.Remove(player);
                LogInfo("La cuenta atrás terminó/canceló antes de revivir avatar=" + avatarId + ".");
                yield break;
            }

            // A failed revive is logged, and the flow still goes on to the heal step.
            try
            {
                player.Revive(false);
                LogInfo("Revive(false) llamado para avatar=" + avatarId + ".");
            }
            catch (Exception ex)
            {
                LogError("Revive(false) falló para avatar=" + avatarId + ": " + ex);
            }

            LogInfo("Esperando 0.25 s antes de solicitar curación para avatar=" + avatarId + ".");
            // A short pause, so the heal request comes after the revive call rather than in the
            // same frame.
            yield return new WaitForSecondsRealtime(0.25f);

            try
            {
                if (player != null && player.playerHealth != null)
                {
                    // With TargetHealth at 50, this requests 49.
                    int healAmount = TargetHealth - 1;
                    LogInfo("Solicitando HealOther(" + healAmount + ") para avatar=" + avatarId
                        + " con objetivo de " + TargetHealth + " HP.");
                    player.playerHealth.HealOther(healAmount, true);
                    LogInfo("HealOther terminó sin excepción para avatar=" + avatarId + ".");
                }
                else
                {
                    LogWarning("No se aplicó curación: avatar o PlayerHealth nulo para avatar=" + avatarId + ".");
                }
                LogInfo("Flujo de revive completado para avatar=" + avatarId + ".");
            }
            catch (Exception ex)
            {
                LogError("Falló el flujo de curación para avatar=" + avatarId + ": " + ex);
            }

            // Cleanup after the revive flow. removed is false if a ReviveRPC hook already cleared
            // the entry in the meantime.
            bool removed = pending.Remove(player);
            LogInfo("Limpieza de cuenta atrás para avatar=" + avatarId + "; entrada pendiente eliminada="
                + removed + ".");
        }

        /// <summary>
        /// Returns true only while the player is pending and not in the arena or shop. Entering
        /// such a zone removes the entry, so later checks fail as well.
        /// </summary>
        private static bool IsCountdownActive(PlayerAvatar player, int avatarId, int seconds)
        {
            if (player != null && pending.Contains(player))
            {
                string disabledZone = GetDisabledLocation();
                if (disabledZone == null) return true;

                pending.Remove(player);
                LogInfo("Cuenta atrás cancelada para avatar=" + avatarId + " al entrar en " + disabledZone + ".");
                return false;
            }

            if (player == null) pending.Remove(player);
            LogInfo("Cuenta atrás detenida para avatar=" + avatarId + " antes del aviso de " + seconds + " segundos.");
            return false;
        }

        /// <summary>
        /// Returns "arena" or "shop" where auto respawn must not run, otherwise null. A check that
        /// throws counts as allowed and warns only once.
        /// </summary>
        private static string GetDisabledLocation()
        {
            try
            {
                if (SemiFunc.RunIsArena()) return "arena";
                if (SemiFunc.RunIsShop()) return "shop";
            }
            catch (Exception ex)
            {
                if (!zoneCheckErrorLogged)
                {
                    zoneCheckErrorLogged = true;
                    LogWarning("No se pudo comprobar si la zona es arena o tienda: " + ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false only when the countdown is no longer active. A chat send that throws still
        /// returns true, so the countdown continues without that warning.
        /// </summary>
        private static bool SendCountdownMessage(PlayerAvatar player, int avatarId, int seconds)
        {
            if (player == null || !pending.Contains(player))
            {
                LogInfo("No se envió el aviso de " + seconds + " segundos porque la cuenta atrás ya no está activa para avatar="
                    + avatarId + ".");
                return false;
            }

            string message = "Respawn in " + seconds + " seconds";
            LogInfo("Enviando aviso de cuenta atrás para avatar=" + avatarId + ": " + message + ".");
            try
            {
                player.ChatMessageSend(message);
                LogInfo("ChatMessageSend terminó sin excepción para avatar=" + avatarId + ", aviso=" + seconds
                    + " segundos.");
                return true;
            }
            catch (Exception ex)
            {
                LogWarning("Falló el aviso de " + seconds + " segundos para avatar=" + avatarId + ": " + ex);
                return true;
            }
        }

        /// <summary>
        /// Runs after ReviveRPC. Dropping the entry makes any running countdown stop at its next
        /// checkpoint instead of reviving the player again.
        /// </summary>
        internal static void OnPlayerRevived(PlayerAvatar player)
        {
            if (player != null)
            {
                bool removed = pending.Remove(player);
                LogInfo("Hook ReviveRPC para avatar=" + player.GetInstanceID() + "; cuenta atrás pendiente eliminada="
                    + removed + ".");
            }
            else
            {
                LogWarning("Hook ReviveRPC recibió un PlayerAvatar nulo.");
            }
        }

        /// <summary>
        /// The log helpers do nothing until the plugin has set LogSource in Awake.
        /// </summary>
        private static void LogInfo(string message)
        {
            if (AutoRespawnPlugin.LogSource != null) AutoRespawnPlugin.LogSource.LogInfo(message);
        }

        private static void LogWarning(string message)
        {
            if (AutoRespawnPlugin.LogSource != null) AutoRespawnPlugin.LogSource.LogWarning(message);
        }

        private static void LogError(string message)
        {
            if (AutoRespawnPlugin.LogSource != null) AutoRespawnPlugin.LogSource.LogError(message);
        }

        /// <summary>
        /// Shares deadSetErrorLogged, so after the first call no later message passed here is
        /// logged.
        /// </summary>
        private static void LogErrorOnce(string message)
        {
            if (deadSetErrorLogged) return;
            deadSetErrorLogged = true;
            LogError(message);
        }
    }
}
