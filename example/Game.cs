// The start's world: the game's part, played on the stand-ins in stubs/, with the plug-in loaded from the
// game folder's BepInEx/plugins as BepInEx would load it. Run(line) carries out one typed command.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using PaperPals;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Game
    {
        /// <summary>
        /// Given to UnityEngine.Random.InitState before anything draws a number, so the same
        /// command script picks the same nodes, angles and enemy types on every run.
        /// </summary>
        public const int Seed = 1234;
        /// <summary>The interior lies far below the moon's surface, as in the game.</summary>
        public const float InsideY = -200f;
        /// <summary>
        /// Height of the camera above the player's feet; the camera is a child of the player, so it
        /// follows every move that the player command makes.
        /// </summary>
        public const float EyeHeight = 2.2f;

        /// <summary>
        /// The same objects are reachable as StartOfRound.Instance and RoundManager.Instance, which
        /// their Awake sets when they are added.
        /// </summary>
        public readonly StartOfRound Round;
        public readonly RoundManager Manager;
        public readonly PlayerControllerB Player;
        public readonly LungProp Apparatus;

        public Game(string folder)
        {
            // A relative folder is resolved against the working directory first, so the plugin and
            // config paths set below are absolute.
            folder = Path.GetFullPath(folder);
            Paths.GameRootPath = folder;
            Paths.PluginPath = Path.Combine(folder, "BepInEx", "plugins");
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            UnityEngine.Random.InitState(Seed);
            // Started before anything else: NetworkObject.Spawn reads NetworkManager.Singleton,
            // and IsOwner stays false until a host exists.
            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();

            // Nine inside nodes on a 15-unit grid at InsideY; x and z each take 0, 15 and 30, so
            // the corners are (0, -200, 0) and (30, -200, 30). They must exist before any enemy
            // starts, because SetEnemyOutside collects nodes by tag.
            for (int x = 0; x < 3; x++)
                for (int z = 0; z < 3; z++)
                    Point("AINode", new Vector3(x * 15f, InsideY, z * 15f)).tag = "AINode";
            // Four outside nodes, two on each side of x = 0; SpawnOutside draws one of them at
            // random.
            foreach (var p in new[] { new Vector3(-20f, 0f, 10f), new Vector3(20f, 0f, 10f), new Vector3(-20f, 0f, 30f), new Vector3(20f, 0f, 30f) })
                Point("OutsideAINode", p).tag = "OutsideAINode";
            // Both doors keep entranceId 0, which FindMainEntranceScript looks for, and
            // isEntranceToBuilding tells them apart; each entrance point lies 2 units further
            // along z than its door.
            Door(false, new Vector3(0f, InsideY, -10f), new Vector3(0f, InsideY, -8f));
            Door(true, Vector3.zero, new Vector3(0f, 0f, 2f));

            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round.collidersAndRoomMaskAndDefault = 1;   // the Default layer, where walls stand
            // Landing spot, ship middle and elevator share one transform, 40 units along z from
            // the outside door.
            Round.shipLandingPosition = Round.middleOfShipNode = Round.elevatorTransform = Point("Ship", new Vector3(0f, 0f, 40f)).transform;
            Round.insideShipPositions = new[] { Point("ShipSpot", new Vector3(-2f, 0f, 40f)).transform, Point("ShipSpot", new Vector3(2f, 0f, 40f)).transform };
            // A trigger box 10 by 3 by 6 centred 1.5 up, so it spans x -5 to 5, y 0 to 3 and z 37
            // to 43 around both ship spots; because it is a trigger, Physics.Linecast ignores it
            // unless asked to collide with triggers.
            var room = Point("ShipRoom", new Vector3(0f, 1.5f, 40f)).AddComponent<BoxCollider>();
            room.size = new Vector3(10f, 3f, 6f);
            room.isTrigger = true;
            Round.shipInnerRoomBounds = room;

            // The player starts inside at z = -5, between the inside door (z = -10) and the node
            // grid, and is flagged inside to match.
            Player = Point("Player", new Vector3(0f, InsideY, -5f)).AddComponent<PlayerControllerB>();
            Player.isPlayerControlled = Player.isInsideFactory = true;
            // isGrounded is set by hand because nothing in the frame loop ever updates it.
            Player.thisController = Player.gameObject.AddComponent<CharacterController>();
            Player.thisController.isGrounded = true;
            // Tagged MainCamera so that Camera.main finds it; with worldPositionStays false, the
            // local offset puts it EyeHeight above the player's origin, at (0, -197.8, -5) at
            // first.
            var eye = new GameObject("Camera") { tag = "MainCamera" };
            eye.transform.SetParent(Player.transform, false);
            eye.transform.localPosition = new Vector3(0f, EyeHeight, 0f);
            Player.gameplayCamera = Round.activeCamera = eye.AddComponent<Camera>();
            Round.allPlayerScripts = new[] { Player };
            // The local player is reached through GameNetworkManager.Instance, which this object's
            // Awake sets as it is added.
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Player;
            // The apparatus sits at the far corner of the node grid, (30, -200, 30).
            Apparatus = Point("Apparatus", new Vector3(30f, InsideY, 30f)).AddComponent<LungProp>();

            // Each of the three spawn lists gets a single entry of weight 10, so PickByRarity
            // rolls 0 to 9, subtracts 10 and always returns index 0.
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = MonsterType("Crawler", false), rarity = 10 });
            level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = MonsterType("Forest Keeper", true), rarity = 10 });
            // Made as an outside type and then flagged, so it appears only in the daytime list.
            var daytime = MonsterType("Manticoil", true);
            daytime.isDaytimeEnemy = true;
            level.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = daytime, rarity = 10 });
            Round.levels = new[] { level };
            // The level is handed over at once, because the spawn commands read currentLevel.
            Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            Manager.currentLevel = level;

            // As BepInEx does: the plug-in's DLL is found in its own folder under plugins, and added to an object.
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo { Location = Path.Combine(Paths.PluginPath, "PaperPals", "PaperPals.dll") };
            // Added last, so the scene is complete when the plug-in's Awake runs; AddComponent on
            // an active object runs Awake at once.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// A bare, active, untagged GameObject at a world position, which most scene pieces start
        /// from.
        /// </summary>
        static GameObject Point(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go;
        }

        /// <summary>One side of the main entrance (entranceId 0).</summary>
        static void Door(bool outside, Vector3 position, Vector3 entrancePoint)
        {
            var door = Point(outside ? "EntranceOutside" : "EntranceInside", position).AddComponent<EntranceTeleport>();
            door.isEntranceToBuilding = outside;
            door.entrancePoint = Point("EntrancePoint", entrancePoint).transform;
        }

        /// <summary>
        /// Builds an enemy type whose prefab stays inactive, so its EnemyAI never wakes or starts
        /// and FindObjectsOfType skips it; only copies that Instantiate makes and that are then
        /// activated come alive.
        /// </summary>
        static EnemyType MonsterType(string name, bool outside)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = name;
            type.isOutsideEnemy = outside;
            type.enemyPrefab = new GameObject(name);
            type.enemyPrefab.SetActive(false);
            type.enemyPrefab.AddComponent<NetworkObject>();
            // The prefab's EnemyAI points back at its type; Instantiate keeps that link in the
            // copies, because the type lies outside the copied tree.
            type.enemyPrefab.AddComponent<EnemyAI>().enemyType = type;
            return type;
        }

        /// <summary>
        /// The first pal in spawn order that still exists and is not dead; destroyed entries
        /// compare equal to null and are skipped. Null when there is none.
        /// </summary>
        public PaperPalAI FirstLivingPal => Manager.SpawnedEnemies.OfType<PaperPalAI>().FirstOrDefault(p => p != null && !p.isEnemyDead);

        /// <summary>Carries out one command line ('#' starts a comment); null for an empty line.</summary>
        public string Run(string line)
        {
            // Drops everything from the first '#', then splits on any run of whitespace; "hit 3 #
            // twice" gives ["hit", "3"].
            string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return null;
            // A trailing "outside" is a flag, not an argument: last counts the words before it, so
            // "monster Big Crab 1 2 3 outside" has 7 words and last = 6.
            bool outside = w[w.Length - 1] == "outside";
            int last = w.Length - (outside ? 1 : 0);
            // Reads three numbers starting at word i; a missing word throws
            // IndexOutOfRangeException and a word that is not a number throws FormatException, and
            // Run catches neither.
            Vector3 At(int i) => new Vector3(Number(w[i]), Number(w[i + 1]), Number(w[i + 2]));
            switch (w[0])
            {
                case "land":
                    Round.OnShipLandedMiscEvents();
                    return "The ship has landed.";
                case "spawn":
                    // Spawns at a random inside node; the int overload of Range leaves out its
                    // upper bound, so any index from 0 to 8 can come up.
                    GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
                    Vector3 at = nodes[UnityEngine.Random.Range(0, nodes.Length)].transform.position;
                    // TryGet fails for the default reference that an out-of-range index returns,
                    // because its id is 0 and spawned ids start at 1; that case is reported as a
                    // cancelled spawn.
                    return Manager.SpawnEnemyGameObject(at, UnityEngine.Random.Range(0f, 360f), Manager.PickByRarity(Manager.currentLevel.Enemies)).TryGet(out var spawned)
                        ? "Spawned: " + Status(spawned.GetComponent<EnemyAI>()) : "The spawn was cancelled.";
                case "spawnoutside":
                    // Spawns one enemy from each outside list at random outside nodes; the count
                    // covers every entry of SpawnedEnemies that has not been destroyed, inside,
                    // dead and earlier ones included.
                    Manager.SpawnEnemiesOutside();
                    Manager.SpawnDaytimeEnemiesOutside();
                    return $"{Manager.SpawnedEnemies.Count(e => e != null)} enemies in the round.";
                case "monster":
                    // Placed as the game places it, not through SpawnEnemyGameObject, which OnlyPaperPals would turn into a pal.
                    var type = MonsterType(string.Join(" ", w.Skip(1).Take(last - 4)), outside);
                    // With the example "monster Big Crab 1 2 3 outside", Take(last - 4) takes "Big
                    // Crab" as the name, and At(last - 3) reads words 3 to 5 as the position (1,
                    // 2, 3).
                    var monster = Object.Instantiate(type.enemyPrefab, At(last - 3), Quaternion.identity);
                    monster.SetActive(true);
                    // Spawning on the network and listing in SpawnedEnemies are done by hand,
                    // which lets status and FirstLivingPal see the monster.
                    monster.GetComponent<NetworkObject>().Spawn();
                    Manager.SpawnedEnemies.Add(monster.GetComponent<EnemyAI>());
                    return "Monster: " + Status(monster.GetComponent<EnemyAI>());
                case "player":
                    // player x y z [outside] moves the player and sets the inside flag from the
                    // trailing word; no door is involved.
                    Player.transform.position = At(1);
                    Player.isInsideFactory = !outside;
                    return $"The player stands at {Player.transform.position}, {(outside ? "outside" : "inside")}.";
                case "wall":
                    // wall x y z sx sy sz places a solid box on layer 0, the one bit set in
                    // collidersAndRoomMaskAndDefault, so it can block Physics.Linecast.
                    var wall = Point("Wall", At(1)).AddComponent<BoxCollider>();
                    wall.size = At(4);
                    return $"A wall stands at {wall.transform.position}.";
                case "wait":
                    // Runs round(s / 0.05) frames: "wait 1" gives 20 frames and moves Time.time on
                    // by 1 s.
                    Frame.Run(Number(w[1]));
                    return $"Time is {Time.time:0.0} s.";
                case "pull":
                    Apparatus.EquipItem();
                    return "The apparatus is pulled.";
                case "status":
                    // One line per enemy that has not been destroyed, in spawn order; an empty
                    // string when there are none.
                    return string.Join("\n", Manager.SpawnedEnemies.Where(e => e != null).Select(Status));
            }
            // The four remaining commands all act on the first living pal and share the lookup
            // below.
            if (!new[] { "hit", "monsterhit", "worm", "kill" }.Contains(w[0])) return "Unknown command: " + w[0];
            PaperPalAI pal = FirstLivingPal;
            if (pal == null) return "No living pal.";
            // The part a shovel would strike; hits and the worm's collision go through it rather
            // than through the AI directly.
            var body = pal.GetComponentInChildren<EnemyAICollisionDetect>();
            if (w[0] == "worm")
            {
                // A throwaway worm makes the same call a collision would, then is destroyed before
                // any frame runs, so its Start and Update never do.
                var worm = new GameObject("SandWorm").AddComponent<SandWormAI>();
                worm.OnCollideWithEnemy(body.GetComponent<Collider>(), pal);
                Object.Destroy(worm.gameObject);
            }
            else if (w[0] == "kill") pal.KillEnemyOnOwnerClient();
            else
                for (int i = w.Length > 1 ? int.Parse(w[1]) : 1; i > 0; i--)
                    body.Hit(1, Vector3.forward, w[0] == "hit" ? Player : null, true);
            return Status(pal);
        }

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads the same whatever the machine's
        /// locale.
        /// </summary>
        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Name, position, behaviour state, HP, outside, dead, the frame its sprite shows and whether its voice plays.</summary>
        public static string Status(EnemyAI e)
        {
            // Sprite and voice are looked for among direct children named Billboard and Voice;
            // when either is missing the ?. chain leaves it null and Status prints "-".
            var sprite = e.transform.Find("Billboard")?.GetComponent<MeshRenderer>()?.sharedMaterial;
            var voice = e.transform.Find("Voice")?.GetComponent<AudioSource>();
            return $"{e.enemyType.enemyName} at {e.transform.position} state={e.currentBehaviourState?.name ?? "-"} hp={e.enemyHP} " +
                $"outside={e.isOutside} dead={e.isEnemyDead} sprite={sprite?.name ?? "-"} voice={(voice != null && voice.isPlaying ? "playing" : "-")}";
        }
    }
}
