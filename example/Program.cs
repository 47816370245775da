/*
 * Runs the plugin outside the game. It builds players, item prefabs and camera objects, and loads
 * the plugin class. It then presses one of the plugin's keys or feeds a network event to the
 * client, and steps frames until the plugin's gun and head-launch objects are gone. Build must run
 * before LoadPlugin, because the plugin's first Update happens inside LoadPlugin and the scene
 * singletons, Photon flags and client must already exist by then. Exit code 2 means bad arguments.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LostCause.Example
{
    // Spelar värdens roll som spelet och BepInEx: bygger en scen, laddar pluginet, trycker en
    // tangent eller lämnar ett event från en annan klient och stegar bildrutor tills scenen är slut.
    internal static class Program
    {
        private const string Usage = "crew PLAYERS [ITEMS] | solo PLAYERS [ITEMS] | event CODE PAYLOAD PLAYERS [ITEMS]";

        private static int Main(string[] args)
        {
            // Parsing of the arguments and the 0.00 formats in the output then use a dot as
            // decimal separator on any machine.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            // In event mode CODE and PAYLOAD come before PLAYERS, so the player list is at index 3
            // and otherwise at index 1; for example "event 5 1,2 A,B" reads its players from
            // "A,B".
            var first = args.Length > 0 && args[0] == "event" ? 3 : 1;
            // Rejects an unknown mode and a missing PLAYERS argument; ITEMS is optional.
            if (args.Length <= first || !new[] { "crew", "solo", "event" }.Contains(args[0]))
            {
                Console.Error.WriteLine("Användning: " + Usage);
                return 2;
            }
            var players = Scene.Build(args[first].Split(','), (args.Length > first + 1 ? args[first + 1] : "Shotgun,Handgun").Split(','));
            var plugin = Scene.LoadPlugin();
            // The crew mode presses the plugin's GiveUpKey and the solo mode its SelfDestructKey.
            // The key comes from the plugin's setting, so a changed config changes the key
            // pressed. The key is down only during the first frame of Run.
            if (args[0] == "event")
            {
                // A single number is sent as a plain int and several as an int array: "7" gives 7,
                // "1,2" gives {1, 2}; a non-number throws FormatException.
                var payload = args[2].Split(',').Select(int.Parse).ToArray();
                PhotonNetwork.NetworkingClient.OnEvent(new EventData
                    { Code = byte.Parse(args[1]), CustomData = payload.Length == 1 ? payload[0] : payload });
            }
            else Input.Press(Scene.Key(plugin, args[0] == "crew" ? "GiveUpKey" : "SelfDestructKey"));
            Scene.Run(players);
            return 0;
        }
    }

    internal static class Scene
    {
        private const float FrameSeconds = 1f / 30f;

        // Spelarna i given ordning som aktör 1, 2, 3…; "NAMN:dead" är redan död och "NAMN:me" är
        // den egna spelaren (annars den första). Med fler än en spelare är klienten i ett rum.
        internal static PlayerAvatar[] Build(string[] players, string[] items)
        {
            var director = new GameObject("GameDirector").AddComponent<GameDirector>();
            // Player i becomes actor i + 1 and is dead only if the entry ends in ":dead", so
            // "B:dead:me" is the own player named B but alive.
            var avatars = players.Select((p, i) => Player(p.Split(':')[0], i + 1, p.EndsWith(":dead"))).ToArray();
            director.PlayerList.AddRange(avatars);
            // With no ":me" entry FindIndex gives -1, which Math.Max turns into 0, the first
            // player; with several, the first marked one wins.
            var me = avatars[Math.Max(0, Array.FindIndex(players, p => p.EndsWith(":me")))];
            PlayerAvatar.instance = me;
            var stats = new GameObject("StatsManager").AddComponent<StatsManager>();
            foreach (var name in items)
                stats.itemDictionary[name] = new Item { itemName = name, prefab = new PrefabRef { Prefab = Gun(name) } };
            // The only camera sits at the own player's vision target, 1.6 m up, so it gives the
            // own player's view.
            Child(me.PlayerVisionTarget.transform, "Main Camera", Vector3.zero).gameObject.AddComponent<Camera>();
            new GameObject("PlayerController").AddComponent<PlayerController>();
            new GameObject("CameraPosition").AddComponent<CameraPosition>();
            new GameObject("CameraAim").AddComponent<CameraAim>();
            PhotonNetwork.NetworkingClient = new LoadBalancingClient();
            // A single player means no room, so the code sees single-player; two or more players
            // make it multiplayer.
            PhotonNetwork.InRoom = avatars.Length > 1;
            // Master client only when the own player is actor 1: in "A,B:me" B is actor 2 and not
            // master.
            PhotonNetwork.IsMasterClient = me.photonView.Owner.ActorNumber == 1;
            foreach (var a in avatars) Console.WriteLine($"{a.playerName}: ViewID {a.photonView.ViewID}");
            return avatars;
        }

        // Som BepInEx: klassen med [BepInPlugin] läggs på ett eget objekt, och en bildruta går.
        internal static Type LoadPlugin()
        {
            var type = Assembly.Load("LostCause").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // Adding the component runs the plugin's Awake, which binds its settings; the step
            // below then runs its first Update.
            new GameObject("BepInEx_Manager").AddComponent(type);
            Engine.Step(FrameSeconds);
            return type;
        }

        // Tangenten som pluginet har bundit, med användarens inställning.
        internal static KeyCode Key(Type plugin, string setting) =>
            ((ConfigEntry<KeyboardShortcut>)plugin.GetField(setting, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Value.MainKey;

        // 30 bildrutor i sekunden tills inget vapen och ingen huvudutskjutning finns kvar.
        internal static void Run(PlayerAvatar[] players)
        {
            // At least one frame runs. The loop stops once neither object is found active, or once
            // Time.time reaches 300 s; Time.time also counts the load frame. If nothing created
            // either object, the run ends after one frame.
            do Engine.Step(FrameSeconds);
            while ((GameObject.Find("LostCause Gun") != null || GameObject.Find("LostCause Head Launch") != null) && Time.time < 300);
            Console.WriteLine($"Klart vid {Time.time:0.00} s.");
            foreach (var p in players)
                Console.WriteLine($"{p.playerName}: {(p.deadSet ? "död" : "lever")}, huvudets fart {p.playerDeathHead.physGrabObject.rb.velocity.magnitude:0.00} m/s");
        }

        private static PlayerAvatar Player(string name, int actor, bool dead)
        {
            var root = new GameObject(name).transform;
            // Actor n stands at x = 2n, so players are 2 m apart; actor 3 is at x = 6.
            root.position = new Vector3(actor * 2f, 0, 0);
            var avatar = root.gameObject.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.deadSet = dead;
            avatar.photonView = root.gameObject.AddComponent<PhotonView>();
            avatar.photonView.ViewID = actor * 1000 + 1;
            avatar.photonView.Owner = new Player(actor);
            var visuals = avatar.playerAvatarVisuals = Child(root, "Visuals", Vector3.zero).gameObject.AddComponent<PlayerAvatarVisuals>();
            visuals.attachPointJawBottom = Child(visuals.transform, "Jaw", new Vector3(0, 1.45f, 0.08f));
            visuals.headUpTransform = Child(visuals.transform, "Head", new Vector3(0, 1.55f, 0));
            Arm(visuals.transform, "ANIM ARM L", "mesh_arm_l", -0.25f);
            Arm(visuals.transform, "ANIM ARM R", "mesh_arm_r", 0.25f);
            avatar.PlayerVisionTarget = Child(root, "Vision Target", new Vector3(0, 1.6f, 0)).gameObject.AddComponent<PlayerVisionTarget>();
            avatar.PlayerVisionTarget.VisionTransform = avatar.PlayerVisionTarget.transform;
            var head = Child(root, "Death Head", new Vector3(0, 1.6f, 0)).gameObject;
            avatar.playerDeathHead = head.AddComponent<PlayerDeathHead>();
            avatar.playerDeathHead.physGrabObject = head.AddComponent<PhysGrabObject>();
            avatar.playerDeathHead.physGrabObject.rb = head.AddComponent<Rigidbody>();
            avatar.flashlightController = Child(root, "Flashlight", new Vector3(0, 1.5f, 0.1f)).gameObject.AddComponent<FlashlightController>();
            return avatar;
        }

        /// <summary>
        /// Each arm is visuals / ANIM ARM / Player Spring Impulse / mesh. The mesh box is centred
        /// 0.3 m below the pivot at 1.35 m and is 0.6 m tall, so it spans y 0.75 to 1.35 m.
        /// </summary>
        private static void Arm(Transform visuals, string name, string mesh, float x) =>
            Mesh(Child(Child(Child(visuals, name, new Vector3(x, 1.35f, 0)), "Player Spring Impulse", Vector3.zero), mesh, Vector3.zero),
                new Vector3(0, -0.3f, 0), new Vector3(0.1f, 0.6f, 0.1f));

        // Föremålets prefab: ItemGun med mynning, mynningsflamma och skottljud, en kolv och en
        // pipa (0,8 m tillsammans), och en inaktiv rem och ett dolt sikte som inte ska kopieras.
        private static GameObject Gun(string name)
        {
            var root = new GameObject(name).transform;
            var gun = root.gameObject.AddComponent<ItemGun>();
            gun.gunMuzzle = Child(root, "Muzzle", new Vector3(0, 0.04f, 0.4f));
            gun.muzzleFlashPrefab = new GameObject("Muzzle Flash");
            gun.muzzleFlashPrefab.AddComponent<ItemGunMuzzleFlash>();
            gun.soundShoot = new Sound();
            gun.soundShootGlobal = new Sound();
            // The stock spans z -0.4 to 0.1 and the barrel 0.0 to 0.4, together -0.4 to 0.4, the
            // gun's 0.8 m; the muzzle sits at the barrel's front end.
            Mesh(Child(root, "Stock", new Vector3(0, 0, -0.15f)), Vector3.zero, new Vector3(0.08f, 0.16f, 0.5f));
            Mesh(Child(root, "Barrel", new Vector3(0, 0.04f, 0.2f)), Vector3.zero, new Vector3(0.05f, 0.05f, 0.4f));
            // Strap and sight are 2 m long, so counting either would make the longest side 2 m
            // instead of 0.8 m. One is excluded by an inactive object, the other by a disabled
            // renderer.
            Mesh(Child(root, "Strap", new Vector3(0, -0.1f, 0)), Vector3.zero, new Vector3(0.02f, 0.02f, 2f)).gameObject.SetActive(false);
            Mesh(Child(root, "Sight", new Vector3(0, 0.1f, 0)), Vector3.zero, new Vector3(0.02f, 0.02f, 2f)).enabled = false;
            return root.gameObject;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        private static MeshRenderer Mesh(Transform part, Vector3 center, Vector3 size)
        {
            part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(center, size) };
            return part.gameObject.AddComponent<MeshRenderer>();
        }
    }
}
