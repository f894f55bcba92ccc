/*
 * Builds a small round scene for the host example and runs text commands against it. The
 * constructor sets up the scene in order: the lit shader, the network as host or client, four
 * players with cameras, a grid of inside AI nodes with the main entrance, and finally
 * StartOfRound, then it steps one frame. Run reads one command line and dispatches to the public
 * commands. Every command writes to the same output writer. Dolls reads RoundManager's spawned
 * list live, so the doll numbers printed are positions in that list. Spawn needs an enemy named
 * OGWoodenDoll in LethalLib's spawnable list, which LoadPlugins fills by creating the plug-ins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using OGWoodenDoll;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// A round's scene as the game lays it out (the network, four player slots, the facility's floor of
    /// inside AI nodes and its main entrance, the lit shader) and the host example's commands on it.
    /// </summary>
    public sealed class Round
    {
        /// <summary>
        /// Boxes go on this layer. Together with CollidersLayer it forms the collision masks set on
        /// StartOfRound below.
        /// </summary>
        public const int RoomLayer = 8;
        public const int CollidersLayer = 11;
        /// <summary>
        /// Every engine step advances by one sixtieth of a second, and Wait converts seconds into a
        /// count of these steps.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>
        /// The slot index is also the player's playerClientId. Slot 0 is the local player and the
        /// one that swings in Hit.
        /// </summary>
        public readonly PlayerControllerB[] Players = new PlayerControllerB[4];
        private readonly TextWriter output;

        /// <summary>As BepInEx's chainloader does: each plug-in's component on one manager object kept across scenes.</summary>
        public static void LoadPlugins()
        {
            // One manager object holds every plug-in component and survives scene loads, as the
            // comment above describes.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // Plug-ins are found in the assembly that holds OGWoodenDollAI. Abstract subclasses
            // are skipped because a component cannot be created from them.
            foreach (Type type in typeof(OGWoodenDollAI).Assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract)
                {
                    manager.AddComponent(type);
                }
            }
        }

        /// <summary>
        /// With asHost false the network runs as a client, so StartOfRound is not the server and
        /// the plug-in's debug spawn on landing does nothing.
        /// </summary>
        public Round(TextWriter output, bool asHost = true)
        {
            this.output = output;
            Engine.Reset();
            // The shader exists before StartOfRound is added, because the plug-in's patch on
            // StartOfRound.Start builds the doll materials from the game's lit shader.
            new Shader("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_Smoothness", "_Metallic");
            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            if (asHost)
            {
                network.StartHost();
            }
            else
            {
                network.StartClient();
            }

            // Each player gets a CharacterController and a child camera 1.6 units above its feet.
            for (int i = 0; i < Players.Length; i++)
            {
                var body = new GameObject("Player " + i);
                Players[i] = body.AddComponent<PlayerControllerB>();
                Players[i].playerClientId = (ulong)i;
                Players[i].thisController = body.AddComponent<CharacterController>();
                var camera = new GameObject("Camera");
                camera.transform.SetParent(body.transform, false);
                camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                Players[i].gameplayCamera = camera.AddComponent<Camera>();
            }
            // Player 0 is the local player controller.
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Players[0];

            var rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
            var nodes = new List<GameObject>();
            // x and z each run over -20, -15, …, 20, which is 9 values apiece, so the floor holds
            // 81 nodes spaced 5 apart.
            for (int x = -20; x <= 20; x += 5)
            {
                for (int z = -20; z <= 20; z += 5)
                {
                    var node = new GameObject("AINode") { tag = "AINode" };
                    node.transform.position = new Vector3(x, 0f, z);
                    nodes.Add(node);
                }
            }
            rounds.insideAINodes = nodes.ToArray();
            // The entrance sits exactly on the node at (0, 0, -20), so the plug-in's nearest-node
            // debug spawn lands there at distance 0.
            rounds.mainEntrancePosition = new Vector3(0f, 0f, -20f);

            var start = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            start.allPlayerScripts = Players;
            // 1 << 8 is 256 and 1 << 11 is 2048, so the mask is 2304. Shifts bind tighter than |,
            // so no parentheses are needed.
            start.collidersAndRoomMask = 1 << RoomLayer | 1 << CollidersLayer;
            // Adding bit 0, the Default layer, gives 2305.
            start.collidersAndRoomMaskAndDefault = start.collidersAndRoomMask | 1;
            // The scene's first frame starts the round.
            Engine.Step(FrameTime);
        }

        /// <summary>
        /// This is the live list, not a copy, so a doll's printed number is its current index and
        /// can change when the list changes.
        /// </summary>
        public static List<EnemyAI> Dolls => RoundManager.Instance.SpawnedEnemies;

        public void Run(string line)
        {
            // Anything after '#' is dropped. A null separator splits on any whitespace, and empty
            // entries are removed, so "spawn 1  2 # x" becomes ["spawn", "1", "2"].
            string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            // The echo shows the cleaned words, not the raw line.
            output.WriteLine("> " + string.Join(" ", words));
            // Numbers are read with the invariant culture, so "1.5" parses the same on every
            // machine.
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            // Only format and index errors are caught and reported as "cannot read". That covers a
            // missing argument, bad number text, or a player id such as 4 that indexes past
            // Players. Any other exception reaches the caller.
            try
            {
                switch (words[0])
                {
                    case "seed": UnityEngine.Random.InitState(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                    case "player": PlacePlayer(int.Parse(words[1], CultureInfo.InvariantCulture), Number(2), Number(3)); break;
                    case "box": Box(new Vector3(Number(1), Number(2), Number(3)), new Vector3(Number(4), Number(5), Number(6))); break;
                    case "land": Land(); break;
                    case "spawn": Spawn(Number(1), Number(2), words.Length > 3 ? Number(3) : 0f); break;
                    case "wait": Wait(Number(1)); break;
                    case "hit": Hit(words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1); break;
                    case "status": Status(); break;
                    default: output.WriteLine("unknown command " + words[0]); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                output.WriteLine("cannot read: " + line.Trim());
            }
        }

        /// <summary>
        /// y is always set to 0. Health is reset to 100 only when the player was not controlled or
        /// was dead, so moving a live player keeps its damage.
        /// </summary>
        public void PlacePlayer(int id, float x, float z)
        {
            PlayerControllerB player = Players[id];
            player.transform.position = new Vector3(x, 0f, z);
            if (!player.isPlayerControlled || player.isPlayerDead)
            {
                player.health = 100;
            }
            player.isPlayerControlled = true;
            player.isPlayerDead = false;
            player.isInsideFactory = true;
        }

        public void Box(Vector3 centre, Vector3 size)
        {
            // The collider is centred on the object, and size gives its full extents, not half
            // extents.
            var box = new GameObject("Box") { layer = RoomLayer, isStatic = true };
            box.transform.position = centre;
            box.AddComponent<BoxCollider>().size = size;
        }

        public void Land()
        {
            // The count is taken before and after landing, so it includes a doll spawned by the
            // plug-in's landing patch.
            int before = Dolls.Count;
            StartOfRound.Instance.OnShipLandedMiscEvents();
            output.WriteLine($"the ship lands; {Dolls.Count - before} doll(s) spawned");
        }

        public OGWoodenDollAI Spawn(float x, float z, float yaw = 0f)
        {
            // If several registrations share the name, the last one is used. If none matches, Last
            // throws InvalidOperationException, which Run does not catch.
            EnemyType type = Enemies.spawnableEnemies.Last(e => e.enemy.enemyName == "OGWoodenDoll").enemy;
            GameObject doll = RoundManager.Instance.SpawnEnemyGameObject(new Vector3(x, 0f, z), yaw, -1, type);
            // The printed number is Count - 1, which is the doll's index if the spawn appended it
            // to Dolls.
            output.WriteLine($"doll {Dolls.Count - 1} spawned at {Format(doll.transform.position)}");
            return doll.GetComponent<OGWoodenDollAI>();
        }

        public void Wait(float seconds)
        {
            // The frame count is seconds × 60, rounded: 0.5 gives 30 steps, while 0.004 or any
            // negative time gives none.
            for (int frame = Mathf.RoundToInt(seconds / FrameTime); frame > 0; frame--)
            {
                Engine.Step(FrameTime);
            }
        }

        // Player 0 swings a shovel at the nearest doll; each swing lands on its collider.
        public void Hit(int times)
        {
            // The nearest doll is measured from player 0. OrderBy is stable, so when two dolls
            // tie, the one earlier in Dolls is chosen.
            Vector3 from = Players[0].transform.position;
            EnemyAI doll = Dolls.OrderBy(d => Vector3.Distance(d.transform.position, from)).FirstOrDefault();
            if (doll == null)
            {
                output.WriteLine("no doll to hit");
                return;
            }
            // Inactive children are searched too. If the doll has no EnemyAICollisionDetect, [0]
            // throws IndexOutOfRangeException, which Run reports as "cannot read".
            EnemyAICollisionDetect collider = doll.GetComponentsInChildren<EnemyAICollisionDetect>(true)[0];
            for (int i = 0; i < times; i++)
            {
                // Each swing uses force 1, with the direction running from player 0 toward the
                // doll.
                collider.Hit(1, (doll.transform.position - from).normalized, Players[0], true);
            }
            output.WriteLine($"player 0 hits doll {Dolls.IndexOf(doll)} {times} time(s)");
        }

        public void Status()
        {
            foreach (EnemyAI enemy in Dolls)
            {
                var doll = (OGWoodenDollAI)enemy;
                // The head is found by name among the transforms under the doll's "Model" child.
                // First throws if there is no HeadPivot.
                Transform head = doll.transform.Find("Model").GetComponentsInChildren<Transform>(true)
                    .First(t => t.name == "HeadPivot");
                // Multiplying by the inverse of the body's rotation gives the head's rotation
                // relative to the body. Its angles come in 0..360, and DeltaAngle turns them into
                // -180..180, so 350 prints as -10.
                Vector3 look = (Quaternion.Inverse(doll.transform.rotation) * head.rotation).eulerAngles;
                AudioSource[] sources = doll.GetComponentsInChildren<AudioSource>(true);
                // Clips are grouped by name, so two "Step" starts and one "Alert" print as "Step
                // x2, Alert".
                string clips = string.Join(", ", sources.SelectMany(s => s.StartedClips).GroupBy(c => c.name)
                    .Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key));
                // The lists are cleared after printing, so each Status shows only the clips
                // started since the previous one.
                foreach (AudioSource source in sources)
                {
                    source.StartedClips.Clear();
                }
                output.WriteLine($"doll {Dolls.IndexOf(doll)}: {doll.enemyBehaviourStates[doll.currentBehaviourStateIndex].name}"
                    + $" at {Format(doll.transform.position)} facing {doll.transform.eulerAngles.y:0} hp {doll.enemyHP}"
                    + $" head yaw {Mathf.DeltaAngle(0f, look.y):0} pitch {Mathf.DeltaAngle(0f, look.x):0}"
                    + $" scan \"{doll.scanNode.headerText}\" \"{doll.scanNode.subText}\" id {doll.scanNode.creatureScanID}"
                    + $" clips [{clips}]");
            }
            // Slots that were never placed are neither controlled nor dead, so they are not
            // listed.
            foreach (PlayerControllerB player in Players.Where(p => p.isPlayerControlled || p.isPlayerDead))
            {
                // "held" marks a player whose inAnimationWithEnemy is set.
                output.WriteLine($"player {player.playerClientId}: at {Format(player.transform.position)} hp {player.health}"
                    + (player.isPlayerDead ? " dead" : " alive") + (player.inAnimationWithEnemy != null ? " held" : ""));
            }
        }

        // The round ends: every doll is despawned.
        public void End()
        {
            output.WriteLine("the round ends");
            // The loop walks a copy, so despawning cannot change the list being iterated even if
            // it removes dolls from SpawnedEnemies.
            List<EnemyAI> dolls = Dolls.ToList();
            for (int i = 0; i < dolls.Count; i++)
            {
                output.WriteLine($"doll {i} despawned");
                dolls[i].NetworkObject.Despawn();
            }
            // Status afterwards lists only the dolls still in the list, plus the players.
            Status();
        }

        /// <summary>
        /// Values are shown to one decimal in the invariant culture, e.g. (0.0, 0.0, -20.0).
        /// </summary>
        private static string Format(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);
    }
}
