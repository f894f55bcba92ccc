// Stand-in for LethalLib: network prefabs, the record of registered enemies with their bestiary
// entries, the level types and the mixer fix for a prefab's audio sources.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>An inactive object carrying a NetworkObject, kept across scenes, to build a prefab on.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            return prefab;
        }
    }

    public static class Enemies
    {
        public enum SpawnType
        {
            Default
        }

        public sealed class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
        }

        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        /// <summary>Records the enemy; its bestiary node gets the next free file id above 0, as the terminal's list would.</summary>
        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            if (infoNode != null)
            {
                infoNode.creatureFileID = spawnableEnemies.Where(e => e.terminalNode != null)
                    .Select(e => e.terminalNode.creatureFileID).DefaultIfEmpty(0).Max() + 1;
            }
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, spawnLevels = levelFlags, spawnType = spawnType,
                terminalNode = infoNode
            });
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            All = ~0
        }
    }

    public static class Utilities
    {
        // The game's sound-effects group, which its mixer holds.
        private static readonly AudioMixerGroup gameGroup = new AudioMixerGroup { name = "SFX" };

        public static void FixMixerGroups(GameObject prefab)
        {
            foreach (AudioSource source in prefab.transform.GetComponentsInChildren<AudioSource>(true))
            {
                source.outputAudioMixerGroup = gameGroup;
            }
        }
    }
}
