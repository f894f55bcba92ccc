/*
 * Sets up the wooden-doll mod when BepInEx creates the plug-in. Awake stores the logger and
 * settings, loads the assets from the plug-in's folder, registers the enemy, and then applies
 * every Harmony patch in the assembly. Two postfixes on StartOfRound build the doll materials once
 * the round starts and, if enabled, spawn a debug doll on the server when the ship lands.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace OGWoodenDoll
{
    [BepInPlugin(Guid, "OG Wooden Doll", "1.0.0")]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "OGWoodenDoll";

        /// <summary>
        /// Both statics are set only in Awake, and Debug and the patches read them, so they are
        /// null until the plug-in has awakened.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ModConfig Settings;

        private void Awake()
        {
            Log = this.Logger;
            Settings = new ModConfig(this.Config);
            // Assets are read from the folder that holds the plug-in's assembly.
            DollAssets.Load(Path.GetDirectoryName(this.Info.Location));
            EnemyRegistration.Register();
            // The Guid is used as the Harmony instance id.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("OG Wooden Doll loaded.");
        }

        /// <summary>
        /// Messages are written only when the EnableDebugLogs setting is on.
        /// </summary>
        internal static void Debug(string message)
        {
            if (Settings.EnableDebugLogs.Value)
            {
                Log.LogInfo(message);
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound))]
    internal static class StartOfRoundPatches
    {
        // The round scene has loaded, and with it the game's lit shader.
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void AfterStart()
        {
            DollRig.EnsureMaterials();
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(StartOfRound.OnShipLandedMiscEvents))]
        private static void AfterLanding(StartOfRound __instance)
        {
            // Clients return here, so only the server spawns the debug doll and it is not spawned
            // twice.
            if (!Plugin.Settings.DebugSpawnOnLanding.Value || !__instance.IsServer)
            {
                return;
            }
            Vector3 entrance = RoundManager.FindMainEntrancePosition();
            GameObject nearest = null;
            // The comparison is strict, so among nodes at equal distance the first one in
            // insideAINodes is kept.
            foreach (GameObject node in RoundManager.Instance.insideAINodes)
            {
                if (nearest == null || Vector3.Distance(node.transform.position, entrance)
                    < Vector3.Distance(nearest.transform.position, entrance))
                {
                    nearest = node;
                }
            }
            // nearest stays null only when there are no inside AI nodes.
            if (nearest == null)
            {
                Plugin.Log.LogError("OGWoodenDoll: no inside AI node to spawn the debug doll at.");
                return;
            }
            Plugin.Debug("debug spawn at the AI node nearest the main entrance");
            RoundManager.Instance.SpawnEnemyGameObject(nearest.transform.position, 0f, -1, EnemyRegistration.EnemyType);
        }
    }
}
