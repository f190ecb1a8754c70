/*
 * BepInEx entry point. Awake publishes the logger for the controller and initializes the
 * controller, then applies every Harmony patch in the assembly and logs each patched method.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace AutoRespawn
{
    [BepInPlugin("com.torretia.autorespawn", "Auto Respawn", "1.0.9")]
    public class AutoRespawnPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource LogSource;
        private Harmony harmony;

        private void Awake()
        {
            // Set before Initialize, so the controller's log helpers have a target.
            LogSource = Logger;
            Logger.LogInfo("Iniciando Auto Respawn 1.0.9.");

            AutoRespawnController.Initialize();

            harmony = new Harmony("com.torretia.autorespawn");
            try
            {
                harmony.PatchAll();
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Falló PatchAll de Harmony: " + ex);
                // Rethrows after logging, so a patching failure stops the plugin from loading.
                throw;
            }

            // Counts the methods Harmony reports as patched by this instance, as a load check.
            int patchedMethodCount = 0;
            foreach (MethodBase method in harmony.GetPatchedMethods())
            {
                patchedMethodCount++;
                Logger.LogInfo("Parche activo: " + method.DeclaringType.Name + "." + method.Name);
            }

            Logger.LogInfo("Auto Respawn cargado correctamente. Parches: " + patchedMethodCount);
        }

        private void OnDestroy()
        {
            // Do not unpatch on BepInEx component destruction; a scene unload must not disable the plugin.
            if (Logger != null)
            {
                Logger.LogWarning("Componente BepInEx destruido; los parches Harmony se conservan.");
            }
        }
    }
}
