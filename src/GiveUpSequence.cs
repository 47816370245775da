/*
 * Stages a "give up" ending in which each chosen player's avatar raises a copied shotgun model to
 * its own head and fires on a schedule. GiveUpSequence picks the players and shot times from a
 * seed, and sends that seed to the other clients through Photon custom events so that OnEvent can
 * replay the same schedule there. EnsureRegistered has to have run before those events arrive.
 * Each GiveUpGun object builds its model, places it every frame, points the arms just before
 * rendering, fires, and kills only the local player. On the master client or in singleplayer,
 * firing also spawns a HeadLauncher that pushes the dead player's head away. The static gun list
 * is filled once by FindGuns and shared by every sequence.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LostCause
{
    // Slutet när någon ger upp: alla i besättningen riktar i tur och ordning varsitt
    // hagelgevär mot sitt huvud och skjuter. Allt visuellt ligger i GiveUpGun.
    internal static class GiveUpSequence
    {
        /// <summary>
        /// How long before its shot a gun appears; Start, StartSingle and GiveUpGun all count from it.
        /// </summary>
        internal const float TurnSeconds = 2.6f;
        /// <summary>
        /// Custom event code for one player giving up alone; its payload is an int array of the
        /// avatar's PhotonView ID and the seed, which OnEvent checks for.
        /// </summary>
        private const byte EventSelfDestruct = 164;
        /// <summary>
        /// Custom event code for the crew give-up, carrying the seed for Start.
        /// </summary>
        private const byte EventGiveUp = 165;

        /// <summary>
        /// Set to true on the first search that finds a StatsManager, even if it finds no guns, and
        /// nothing here resets it, so the list is built at most once.
        /// </summary>
        private static bool searched;
        /// <summary>
        /// Guards against subscribing OnEvent twice, which would start every received sequence
        /// twice.
        /// </summary>
        private static bool eventsRegistered;
        /// <summary>
        /// Prefab components shared by all sequences and used only as templates. A seed picks the
        /// same gun on two clients only when their lists hold the same entries in the same order.
        /// </summary>
        private static readonly List<ItemGun> guns = new List<ItemGun>();

        // Startar slutscenen för alla levande.
        // Returnerar tidpunkten då sista skottet går.
        internal static float Start(int seed)
        {
            // Must come before any draw from the seeded generator, because whether a gun index is
            // drawn depends on the list being non-empty.
            FindGuns();
            // Only living, enabled avatars take part; dead or disabled ones get no gun.
            var players = new List<PlayerAvatar>();
            foreach (var p in GameDirector.instance.PlayerList)
                if (p != null && !p.deadSet && !p.isDisabled) players.Add(p);

            // Ordningen lottas lika av alla klienter: sortera först, sedan blanda med samma
            // slump överallt.
            players.Sort((a, b) => Actor(a).CompareTo(Actor(b)));
            // Every client sorts by actor number and then seeds the same generator, so the same
            // seed yields the same order everywhere.
            var rand = new System.Random(seed);
            // Fisher–Yates shuffle: each position from the end swaps with a random index at or
            // below it. With three players, i=2 draws j in 0..2 and then i=1 draws j in 0..1.
            for (int i = players.Count - 1; i > 0; i--)
            {
                // Next(i + 1) is exclusive at the top, so j ranges over 0..i and an element may
                // stay in place.
                int j = rand.Next(i + 1);
                (players[i], players[j]) = (players[j], players[i]);
            }

            // A gun appears TurnSeconds before its shot, so the first gun shows up 1.5 s from now.
            // At Time.time 100 it appears at 101.5 and fires at 104.1.
            var nextShot = Time.time + 1.5f + TurnSeconds;
            // If no player qualifies, the loop never runs and the returned time is simply the
            // first slot.
            var lastShot = nextShot;
            foreach (var player in players)
            {
                // When guns exist, this consumes one draw, which shifts every later draw. Clients
                // that disagree on whether any gun exists therefore get different gaps.
                var gun = guns.Count > 0 ? guns[rand.Next(guns.Count)] : null;
                var go = new GameObject("LostCause Gun");
                // The extra Next() draw keeps the generator's sequence the same for the following
                // shot gaps.
                go.AddComponent<GiveUpGun>().Init(player, gun, nextShot, rand.Next());
                lastShot = nextShot;
                // Gaps between consecutive shots are 3.6 s plus up to 2 s, for example 3.6 + 0.5 ×
                // 2 = 4.6 s when NextDouble returns 0.5.
                nextShot += 3.6f + (float)rand.NextDouble() * 2f;
            }
            // This is the last player's shot time, measured on this client's clock.
            return lastShot;
        }

        // Registrerar eventhanteraren en gång, så snart nätverksklienten finns.
        internal static void EnsureRegistered()
        {
            // If the networking client is not there yet, nothing is flagged, so a later call can
            // still register.
            if (eventsRegistered || PhotonNetwork.NetworkingClient == null) return;
            // EventReceived delivers every Photon event, so OnEvent must filter by code itself.
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            eventsRegistered = true;
        }

        // Den lokala spelaren ger upp ensam; övriga klienter får ett event.
        internal static void SelfDestructLocal()
        {
            // Only the local avatar can self-destruct from here, and only while it is alive and
            // enabled.
            var player = PlayerAvatar.instance;
            if (player == null || player.deadSet || player.isDisabled) return;
            // UnityEngine's integer Range excludes its maximum, so the seed falls between 1 and
            // int.MaxValue - 1.
            var seed = Random.Range(1, int.MaxValue);
            // Others excludes the sender, which runs StartSingle itself just below rather than
            // through its own event.
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(EventSelfDestruct, new[] { player.photonView.ViewID, seed },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // Runs in singleplayer too, because the local start does not depend on sending.
            StartSingle(player, seed);
        }

        // Hela besättningen ger upp; övriga klienter får samma frö i ett event.
        internal static void GiveUpLocal()
        {
            // The seed is sent as a single boxed int, which matches the "is int" test in OnEvent.
            var seed = Random.Range(1, int.MaxValue);
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(EventGiveUp, seed,
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // Calls Start only after sending, so the returned last-shot time is discarded here.
            Start(seed);
        }

        /// <summary>
        /// This method does not check whether the player is alive; both callers do that first.
        /// </summary>
        private static void StartSingle(PlayerAvatar player, int seed)
        {
            // Uses its own generator, so a self-destruct does not disturb a crew sequence's draws.
            FindGuns();
            var rand = new System.Random(seed);
            var gun = guns.Count > 0 ? guns[rand.Next(guns.Count)] : null;
            var go = new GameObject("LostCause Gun");
            // The gun appears 0.5 s from now and fires TurnSeconds later.
            go.AddComponent<GiveUpGun>().Init(player, gun, Time.time + 0.5f + TurnSeconds, rand.Next());
        }

        /// <summary>
        /// A crew event restarts the full sequence; a self-destruct event is replayed only for the
        /// avatar it names.
        /// </summary>
        private static void OnEvent(EventData e)
        {
            if (e.Code == EventGiveUp && e.CustomData is int crewSeed) { Start(crewSeed); return; }
            // A wrong code, a wrong payload type or a wrong length is ignored silently.
            if (e.Code != EventSelfDestruct || !(e.CustomData is int[] d) || d.Length != 2) return;
            // If the view no longer exists on this client, the lookup returns nothing and the
            // event is dropped.
            var view = PhotonView.Find(d[0]);
            var player = view != null ? view.GetComponent<PlayerAvatar>() : null;
            // Avatars already marked dead are skipped.
            if (player != null && !player.deadSet) StartSingle(player, d[1]);
        }

        /// <summary>
        /// Avatars without an owner count as actor 0 and sort first.
        /// </summary>
        private static int Actor(PlayerAvatar player) => player.photonView.Owner?.ActorNumber ?? 0;

        // Samlar alla hagelgevär (namnet innehåller "shotgun") som har en mynning.
        private static void FindGuns()
        {
            // A missing StatsManager leaves searched false, so a later sequence retries the
            // search.
            if (searched || StatsManager.instance == null) return;
            searched = true;
            foreach (var item in StatsManager.instance.itemDictionary.Values)
            {
                // Entries with no prefab reference or an invalid one are skipped before loading.
                if (item == null || item.prefab == null || !item.prefab.IsValid()) continue;
                var name = item.itemName ?? "";
                // A case-insensitive substring match, so any item name containing that word
                // qualifies.
                if (name.IndexOf("shotgun", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                var prefab = item.prefab.Prefab;
                var gun = prefab != null ? prefab.GetComponent<ItemGun>() : null;
                // A muzzle is required because BuildModel and Shoot position everything from it.
                if (gun != null && gun.gunMuzzle != null)
                {
                    guns.Add(gun);
                    Plugin.Log.LogInfo($"Vapen för slutscenen: {name}");
                }
            }
            // With an empty list, GiveUpGun gets a null prefab, builds no model and still fires
            // and kills at its time.
            if (guns.Count == 0)
                Plugin.Log.LogWarning("Hittade inga vapen för slutscenen; spelarna dör utan vapen.");
        }
    }

    // Skjuter iväg spelarens huvud när det har lossnat efter döden.
    internal sealed class HeadLauncher : MonoBehaviour
    {
        /// <summary>
        /// Seconds after Init after which the launcher gives up without pushing, and likewise if
        /// the head goes missing.
        /// </summary>
        private const float Timeout = 5f;
        private PlayerAvatar player;
        private Vector3 direction;
        private float started;
        /// <summary>
        /// Records that the head's trigger timer was seen still running, so the launch waits for
        /// that timer to run out.
        /// </summary>
        private bool sawTrigger;

        /// <summary>
        /// The direction is expected to be normalized or close to it, because jitter is added
        /// before normalizing.
        /// </summary>
        internal void Init(PlayerAvatar target, Vector3 away)
        {
            player = target;
            direction = away;
            started = Time.time;
        }

        private void Update()
        {
            var head = player != null ? player.playerDeathHead : null;
            if (head == null || Time.time - started > Timeout)
            {
                Destroy(gameObject);
                return;
            }
            // Nothing happens until the head's trigger flag is set.
            if (!head.triggered) return;
            // While the timer is still positive, the launcher waits and remembers that it saw it.
            if (head.triggeredTimer > 0f) { sawTrigger = true; return; }
            // If no running timer was ever seen, the push still waits until 1.5 s after Init.
            if (!sawTrigger && Time.time - started < 1.5f) return;

            var rb = head.physGrabObject != null ? head.physGrabObject.rb : null;
            if (rb != null)
            {
                Vector3 jitter = Random.insideUnitSphere * 0.25f;
                // VelocityChange ignores mass, so the head gets HeadLaunchSpeed along the
                // direction, which the jitter of radius up to 0.25 tilts slightly.
                rb.AddForce((direction + jitter).normalized * Plugin.HeadLaunchSpeed.Value, ForceMode.VelocityChange);
                rb.AddTorque(Random.onUnitSphere * 30f, ForceMode.VelocityChange);
                Plugin.Log.LogInfo($"Huvudet skjuts iväg ({player.playerName}).");
            }
            // One push per launcher: the object is destroyed after launching even when no
            // rigidbody was found.
            Destroy(gameObject);
        }
    }

    // Det egna vapnet: en kopia av gevärets modell, pipan riktad mot huvudet, och vid rätt
    // tidpunkt ett skott med mynningsflamma, skottljud och skakning.
    internal sealed class GiveUpGun : MonoBehaviour
    {
        /// <summary>
        /// Seconds the raise takes from the starting pose to the firing pose.
        /// </summary>
        private const float RaiseSeconds = 0.7f;   // nacken → huvudet
        /// <summary>
        /// Seconds after the shot before the whole object is destroyed.
        /// </summary>
        private const float AfterShotSeconds = 1.2f;
        /// <summary>
        /// With TurnSeconds at 2.6, the chat line goes out 0.6 s after the gun appears.
        /// </summary>
        private const float SpeakBeforeShot = 2f;  // "Goodbye World" i chatten före skottet

        private PlayerAvatar player;
        private ItemGun gunPrefab;
        /// <summary>
        /// Absolute game time of the shot; Init derives started from it.
        /// </summary>
        private float shootAt;
        private float started;
        private bool shot;
        private bool spoke;
        private Transform model;                   // pivot med redan justerad skala
        private Vector3 muzzleLocalPosition;       // i prefabbens koordinater
        private Quaternion muzzleLocalRotation;
        private bool loggedPlacement;

        /// <summary>
        /// Pose targets: Place writes them during LateUpdate, and ApplyPose reads them in the
        /// before-render callback of the same frame.
        /// </summary>
        private Transform leftArm, rightArm, headPitch;
        private Renderer leftArmMesh, rightArmMesh;
        private Transform leftArmSpring, rightArmSpring;
        private Vector3 leftGrip, rightGrip;
        private float headTilt;
        private bool posed;

        /// <summary>
        /// True only for the avatar owned by this client, which alone gets input lock, camera, chat
        /// and death.
        /// </summary>
        private bool IsLocal => player == PlayerAvatar.instance;

        /// <summary>
        /// First person means this client's own avatar with the third-person option off.
        /// </summary>
        private bool FirstPerson => IsLocal && !Plugin.ThirdPerson.Value;

        internal void Init(PlayerAvatar target, ItemGun gun, float shotTime, int seed)
        {
            player = target;
            gunPrefab = gun;
            shootAt = shotTime;
            // The gun appears TurnSeconds before its shot, for example a shot at 104.1 gives
            // started 101.5.
            started = shotTime - GiveUpSequence.TurnSeconds;
            // The model stays hidden until LateUpdate reaches started, so it does not show at the
            // origin before its first placement.
            if (gunPrefab != null) { BuildModel(); model.gameObject.SetActive(false); }
        }

        // Kopierar gevärets aktiva, synliga delar till ett eget träd med egna
        // MeshFilter/MeshRenderer utan skuggor. Pivoten skalas så att gevärets längsta sida
        // blir Plugin.GunLength meter.
        private void BuildModel()
        {
            // Only meshes and materials are copied; no scripts, colliders or physics from the
            // prefab come along.
            var source = gunPrefab.transform;
            model = new GameObject("Model").transform;
            model.SetParent(transform, false);

            var kept = new List<string>();
            var skipped = new List<string>();
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                if (renderer is MeshRenderer)
                    mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                else if (renderer is SkinnedMeshRenderer skinned)
                    mesh = skinned.sharedMesh;

                // Parts without a mesh, parts with a disabled renderer and parts under an inactive
                // object in the prefab are left out.
                if (mesh == null || !renderer.enabled || !ActiveInPrefab(renderer.transform, source))
                {
                    skipped.Add(renderer.name);
                    continue;
                }

                kept.Add(renderer.name);
                var part = new GameObject(renderer.name);
                part.transform.SetParent(model, false);
                // Each part keeps its pose relative to the prefab root, so the copy looks the same
                // under the model pivot.
                part.transform.localPosition = source.InverseTransformPoint(renderer.transform.position);
                part.transform.localRotation = Quaternion.Inverse(source.rotation) * renderer.transform.rotation;
                // Component-wise division of world scales, which matches the local scale when
                // rotations do not mix axes.
                part.transform.localScale = Divide(renderer.transform.lossyScale, source.lossyScale);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var copy = part.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            Plugin.Log.LogInfo($"Vapenmodell {source.name}: kopierade [{string.Join(", ", kept)}], hoppade över [{string.Join(", ", skipped)}].");

            var target = Plugin.GunLength.Value;
            var longest = LongestSide(model, out var center);
            // For example, a longest side of 0.8 with GunLength 0.6 gives a uniform scale of 0.75;
            // sizes under 0.001 keep scale 1.
            model.localScale = Vector3.one * (longest > 0.001f ? target / longest : 1f);
            Plugin.Log.LogInfo($"Vapenmodell {source.name}: originalstorlek {longest:0.00}, skalad till {target} m.");

            // Pipans öppning i gevärets egna (oskalade) koordinater.
            muzzleLocalPosition = source.InverseTransformPoint(gunPrefab.gunMuzzle.position);
            // The muzzle rotation is also kept so that the flash in Shoot faces the muzzle's own
            // way.
            muzzleLocalRotation = Quaternion.Inverse(source.rotation) * gunPrefab.gunMuzzle.rotation;

            // Pipans riktning: från modellens mitt mot mynningen.
            var toward = muzzleLocalPosition - center;
            // The up hint changes when the barrel lies within about 26° of vertical (|dot| > 0.9),
            // where up would be nearly parallel. The muzzle rotation serves as a fallback if the
            // center and the muzzle coincide.
            barrelLocalRotation = toward.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(toward.normalized,
                    Mathf.Abs(Vector3.Dot(toward.normalized, Vector3.up)) > 0.9f ? Vector3.forward : Vector3.up)
                : muzzleLocalRotation;
        }

        // Riktningen som pipan ska följa (lokala axlar i den oskalade modellen).
        private Quaternion barrelLocalRotation = Quaternion.identity;

        /// <summary>
        /// The order matters: camera and input first, nothing else before started, then placement
        /// before Shoot, so the shot uses this frame's pose.
        /// </summary>
        private void LateUpdate()
        {
            if (player == null) { Destroy(gameObject); return; }
            // A 0.1 s input lock renewed every frame keeps the local player from moving until the
            // shot.
            if (IsLocal && !shot) PlayerController.instance.InputDisable(0.1f);
            // The camera stays overridden until 0.6 s after the shot, or until the player is
            // marked dead.
            if (IsLocal && Plugin.ThirdPerson.Value && !player.deadSet && Time.time < shootAt + 0.6f)
                ThirdPersonCamera();
            if (Time.time < started) return;
            // The flashlight stays hidden while the gun is shown, and OnDestroy restores it.
            if (player.flashlightController != null) player.flashlightController.hideFlashlight = true;
            if (model != null && !model.gameObject.activeSelf) model.gameObject.SetActive(true);
            if (IsLocal && !spoke && Time.time >= shootAt - SpeakBeforeShot)
            {
                spoke = true;
                player.ChatMessageSend("Goodbye World", "en-US");
            }
            // Place runs after the shot as well, so the recoil plays out until the object is
            // destroyed.
            Place();
            if (!shot && Time.time >= shootAt) Shoot();
            if (shot && Time.time >= shootAt + AfterShotSeconds) Destroy(gameObject);
        }

        // Vapnet höjs från bröstet mot hakan med pipan mot huvudet. I förstaperson utgår
        // läget från kameran, annars från käken och kroppens riktning.
        private void Place()
        {
            // Eyes, right and forward come from the camera in first person, otherwise from the
            // avatar's vision point (or 1.4 m above its feet) and body direction.
            Vector3 eyes, right, forward;
            if (FirstPerson && Camera.main != null)
            {
                var cam = Camera.main.transform;
                eyes = cam.position;
                right = cam.right;
                forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            }
            else
            {
                var head = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform : null;
                eyes = head != null ? head.position : player.transform.position + Vector3.up * 1.4f;
                forward = BodyForward();
                right = Vector3.Cross(Vector3.up, forward);
            }

            // Quadratic ease-out: linear progress 0.5 becomes 1 - 0.5² = 0.75, so the gun moves
            // fast at first and settles gently.
            var raise = Mathf.Clamp01((Time.time - started) / RaiseSeconds);
            raise = 1f - (1f - raise) * (1f - raise);
            // Goes from 0 when the gun appears to 1 at the shot; 1.3 s before the shot it is 1 -
            // 1.3/2.6 = 0.5.
            var dread = Mathf.Clamp01(1f - (shootAt - Time.time) / GiveUpSequence.TurnSeconds);
            // Perlin noise minus 0.5 gives about ±0.5, scaled by an amplitude from 0.006 to 0.021
            // m, so the trembling grows as the shot nears and stops once it is fired.
            var shake = shot ? Vector3.zero
                : new Vector3(Mathf.PerlinNoise(Time.time * 9f, 0.3f) - 0.5f,
                    Mathf.PerlinNoise(0.7f, Time.time * 9f) - 0.5f, 0f)
                  * (0.006f + 0.015f * dread);

            var length = Plugin.GunLength.Value;
            var jaw = player.playerAvatarVisuals != null ? player.playerAvatarVisuals.attachPointJawBottom : null;
            // The jaw anchor is used only when others see the avatar; in first person the point is
            // set from the camera.
            var fireFrom = jaw != null && !FirstPerson
                ? jaw.position + forward * Plugin.GunForward.Value - Vector3.up * 0.06f
                : eyes - Vector3.up * 0.2f + forward * (Plugin.GunForward.Value + 0.05f);
            // Up and toward the player (0.8 up, 0.6 back), so the barrel swings from level toward
            // the chin.
            var targetDown = (Vector3.up * 0.8f - forward * 0.6f).normalized;
            var direction = Vector3.Slerp(forward, targetDown, raise).normalized;
            // The start pose sits half a metre below the eyes and a gun length plus 0.15 m ahead,
            // and the raise blends it to the firing point.
            var position = Vector3.Lerp(eyes - Vector3.up * 0.5f + forward * (0.15f + length),
                                        fireFrom, raise) + right * shake.x + Vector3.up * shake.y;

            // Rekylen: pipan vrids framåt och vapnet förs fram och något uppåt.
            var recoil = shot ? Mathf.Clamp01((Time.time - shootAt) / 0.15f) : 0f;
            // At full recoil the barrel turns halfway toward a direction tipped forward, and the
            // gun moves 0.12 m forward and 0.04 m up.
            direction = Vector3.Slerp(direction, (direction + forward * 1.5f).normalized, recoil * 0.5f);
            position += (forward * 0.12f + Vector3.up * 0.04f) * recoil;

            // Vänster hand på pumphuset, höger längre bak vid greppet.
            leftGrip = position - direction * (length * 0.35f);
            rightGrip = position - direction * (length * 0.7f);

            // The head tilts from 0 at 1 s before the shot to 40° at 0.4 s before, and keeps its
            // last value once the shot is fired.
            headTilt = shot ? headTilt : Mathf.Clamp01((Time.time - (shootAt - 1f)) / 0.6f) * 40f;
            // Arm and head posing stop 0.3 s after the shot.
            posed = !shot || Time.time < shootAt + 0.3f;

            // Without a model only the position is tracked, and Shoot fires from there.
            if (model == null) { transform.position = position; return; }
            // Turns the model so that its barrel axis follows direction, with up set opposite the
            // body's forward.
            var rotation = Quaternion.LookRotation(direction, -forward) * Quaternion.Inverse(barrelLocalRotation);
            transform.rotation = rotation;
            // Places the root so that the scaled muzzle point lands exactly on position.
            transform.position = position - rotation * Vector3.Scale(muzzleLocalPosition, model.localScale);
            if (raise >= 1f) LogPlacement(eyes, fireFrom, forward);
        }

        // Kroppens riktning i horisontalplanet; den visuella modellens om den finns.
        private Vector3 BodyForward()
        {
            // The visual model's facing is preferred because it can differ from the root
            // transform's.
            Vector3 f = Vector3.ProjectOnPlane((player.playerAvatarVisuals != null
                ? player.playerAvatarVisuals.transform : player.transform).forward, Vector3.up);
            // A forward that is nearly vertical falls back to world forward, so the cross product
            // in Place never degenerates.
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        // Loggas en gång per vapen, när det hålls på plats: spelarens, huvudets och
        // vapnets lägen.
        private void LogPlacement(Vector3 head, Vector3 chin, Vector3 forward)
        {
            // Logs once per gun, on the first frame the raise is complete.
            if (loggedPlacement || model == null) return;
            loggedPlacement = true;
            // The bounds start at the root position and then take in every copied renderer.
            var bounds = new Bounds(transform.position, Vector3.zero);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(renderer.bounds);
            var visualTransform = player.playerAvatarVisuals != null ? player.playerAvatarVisuals.transform : null;
            Plugin.Log.LogInfo($"Placering {player.playerName}: spelare {player.transform.position} fram {player.transform.forward}, " +
                $"visuell fram {(visualTransform != null ? (object)visualTransform.forward : "-")}, huvud {head}, käke {chin}, " +
                $"använd fram {forward}, vapnets mitt {bounds.center} storlek {bounds.size}, skala {model.localScale.x:0.000}, " +
                $"tredjeperson {Plugin.ThirdPerson.Value}, lokal {IsLocal}.");
        }

        // Armarna pekas efter animatorn, strax före renderingen.
        private void OnEnable() => Application.onBeforeRender += ApplyPose;

        /// <summary>
        /// Must undo the subscription from enabling, or the static event would keep calling into a
        /// destroyed component.
        /// </summary>
        private void OnDisable() => Application.onBeforeRender -= ApplyPose;

        /// <summary>
        /// Clears the flashlight override on every exit path, including when the gun never fired.
        /// </summary>
        private void OnDestroy()
        {
            if (player != null && player.flashlightController != null) player.flashlightController.hideFlashlight = false;
        }

        // Armarna hittas på namnet; höger arm tas från PlayerAvatarRightArm om den finns.
        private void FindPoseTransforms()
        {
            // Without visuals, nothing is found and ApplyPose retries this lookup every frame.
            var visuals = player.playerAvatarVisuals;
            if (visuals == null) return;
            foreach (var t in visuals.GetComponentsInChildren<Transform>(true))
            {
                // For the left arm the last matching transform wins; for the right the first one
                // does, unless the dedicated right-arm transform below replaces it.
                if (t.name == "ANIM ARM L") leftArm = t;
                else if (t.name == "ANIM ARM R" && rightArm == null) rightArm = t;
            }
            if (visuals.playerAvatarRightArm != null && visuals.playerAvatarRightArm.rightArmTransform != null)
                rightArm = visuals.playerAvatarRightArm.rightArmTransform;
            // The head's pitch transform, onto which ApplyPose multiplies the tilt.
            headPitch = visuals.headUpTransform;
            leftArmMesh = ArmMesh(leftArm, "mesh_arm_l");
            rightArmMesh = ArmMesh(rightArm, "mesh_arm_r");
            leftArmSpring = SpringPart(leftArmMesh, leftArm);
            rightArmSpring = SpringPart(rightArmMesh, rightArm);
            Plugin.Log.LogInfo($"Armar {player.playerName}: vänster {leftArm?.name}/{leftArmSpring?.name}/{leftArmMesh?.name}, höger {rightArm?.name}/{rightArmSpring?.name}/{rightArmMesh?.name}.");
        }

        // Den fjäderdel ("Player Spring Impulse") som bär armens mesh, annars armens rot.
        private static Transform SpringPart(Renderer mesh, Transform armRoot)
        {
            // Walks up from the mesh and stops before the arm root; the first ancestor with that
            // name prefix is returned, otherwise the root.
            if (mesh == null) return armRoot;
            for (var t = mesh.transform; t != null && t != armRoot; t = t.parent)
                if (t.name.StartsWith("Player Spring Impulse")) return t;
            return armRoot;
        }

        /// <summary>
        /// Skips posing before the gun appears, after posed turns false, once the player is dead,
        /// and while the model is missing or hidden.
        /// </summary>
        private void ApplyPose()
        {
            if (player == null || !posed || Time.time < started || player.deadSet) return;
            if (model == null || !model.gameObject.activeSelf) return;
            // The lookup runs only while all three transforms are unset.
            if (headPitch == null && leftArm == null && rightArm == null) FindPoseTransforms();
            PointArm(leftArm, leftArmSpring, leftArmMesh, leftGrip);
            PointArm(rightArm, rightArmSpring, rightArmMesh, rightGrip);
            // The tilt is multiplied onto whatever local rotation the head holds at that moment.
            if (headPitch != null && headTilt > 0f)
                headPitch.localRotation *= Quaternion.Euler(headTilt, 0f, 0f);
        }

        // Vrider armens fjäderdel (med mesh under) runt skuldran så att mesh:ens centrum pekar
        // från axeln mot greppet.
        private static void PointArm(Transform shoulder, Transform part, Renderer mesh, Vector3 grip)
        {
            // Any missing piece leaves that arm as the animation set it.
            if (shoulder == null || part == null || mesh == null) return;
            var axis = shoulder.position;
            // The current direction from the shoulder to the mesh center is turned onto the
            // direction from the shoulder to the grip.
            var from = mesh.bounds.center - axis;
            var to = grip - axis;
            // Near-zero vectors are skipped, because their normalized direction would be
            // meaningless.
            if (from.sqrMagnitude < 0.0001f || to.sqrMagnitude < 0.0001f) return;
            var turn = Quaternion.FromToRotation(from.normalized, to.normalized);
            // Rotates the part about the shoulder point, moving its position and turning its
            // rotation alike, so the arm pivots at the shoulder.
            part.SetPositionAndRotation(axis + turn * (part.position - axis), turn * part.rotation);
        }

        /// <summary>
        /// Returns the first renderer under the arm whose name starts with the prefix, inactive
        /// ones included.
        /// </summary>
        private static Renderer ArmMesh(Transform arm, string prefix)
        {
            if (arm == null) return null;
            foreach (var r in arm.GetComponentsInChildren<Renderer>(true))
                if (r.name.StartsWith(prefix)) return r;
            return null;
        }

        // Tredjepersonskameran: framför och lite till höger om spelaren, riktad mot ögonen
        // och dragen närmare om geometrin är i vägen.
        private void ThirdPersonCamera()
        {
            // The eye point uses the same fallback as Place: 1.4 m above the avatar's feet.
            var head = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform : null;
            var eye = head != null ? head.position : player.transform.position + Vector3.up * 1.4f;
            var body = player.transform;
            // The camera sits 1.9 m ahead of the player, 0.8 m to the right and 0.25 m up, looking
            // back at the face.
            var camPosition = eye + body.forward * 1.9f + body.right * 0.8f + Vector3.up * 0.25f;
            var ray = camPosition - eye;
            // A sphere of radius 0.2 is cast from the eye along the Default layer only, ignoring
            // triggers.
            if (Physics.SphereCast(eye, 0.2f, ray.normalized, out var hit, ray.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                camPosition = eye + ray.normalized * Mathf.Max(0.4f, hit.distance - 0.1f);
            // Every override lasts 0.2 s and is renewed each frame, so control returns shortly
            // after these calls stop.
            player.playerAvatarVisuals.ShowSelfOverride(0.2f);
            CameraPosition.instance?.OverridePosition(camPosition, 0.2f);
            CameraAim.Instance?.AimTargetSet(eye, 0.2f, 20f, player.gameObject, 90);
            PlayerController.instance.OverrideDisableTurn(0.2f, false);
        }

        private void Shoot()
        {
            // Set first, so LateUpdate cannot fire a second time.
            shot = true;
            // The same muzzle formula as in Place, giving the world point where the scaled muzzle
            // sits.
            var muzzle = model != null ? transform.position + transform.rotation * Vector3.Scale(muzzleLocalPosition, model.localScale) : transform.position;
            var rotation = transform.rotation * muzzleLocalRotation;
            if (gunPrefab != null)
            {
                if (gunPrefab.muzzleFlashPrefab != null)
                {
                    // The flash is parented to this object, so it is destroyed along with the gun.
                    var flash = Instantiate(gunPrefab.muzzleFlashPrefab, muzzle, rotation, transform);
                    flash.GetComponent<ItemGunMuzzleFlash>()?.ActivateAllEffects();
                }
                gunPrefab.soundShoot?.Play(muzzle); gunPrefab.soundShootGlobal?.Play(muzzle);
            }
            // Both camera shakes are distance-based from the muzzle point.
            SemiFunc.CameraShakeImpactDistance(muzzle, 6f, 0.15f, 3f, 16f);
            SemiFunc.CameraShakeDistance(muzzle, 0.3f, 0.2f, 3f, 16f);
            // Den lokala spelaren dör.
            if (IsLocal && !player.deadSet && !player.isDisabled)
            {
                Plugin.Log.LogInfo("Besättningen gav upp.");
                player.PlayerDeath(-1);
            }

            // Huvudet skjuts iväg hos masterklienten (eller singelspelaren).
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                var forward = BodyForward();
                // Up and slightly backward: normalizing (up - 0.55 forward) gives about 0.876 up
                // and 0.482 back.
                var away = (Vector3.up - forward * 0.55f).normalized;
                new GameObject("LostCause Head Launch").AddComponent<HeadLauncher>().Init(player, away);
            }
        }

        /// <summary>
        /// Walks from t up to root and checks activeSelf on each object, root included. If root is
        /// not an ancestor, the walk goes to the top.
        /// </summary>
        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            for (var p = t; p != null; p = p.parent)
            {
                if (!p.gameObject.activeSelf) return false;
                if (p == root) break;
            }
            return true;
        }

        // Längsta sidan i alla delars rotade hörn, och modellens mitt i modellens koordinater.
        private static float LongestSide(Transform model, out Vector3 center)
        {
            // Each part's mesh bounds are transformed by that part's local TRS into model space,
            // corner by corner.
            Bounds b = default;
            bool found = false;
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = f.sharedMesh.bounds;
                var m = Matrix4x4.TRS(f.transform.localPosition, f.transform.localRotation, f.transform.localScale);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i = 0..7 visits all
                    // eight corners of the box.
                    var corner = m.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (found) b.Encapsulate(corner); else { b = new Bounds(corner, Vector3.zero); found = true; }
                }
            }
            // With no parts, the center stays zero and the length is 0, so BuildModel keeps a
            // scale of 1.
            center = b.center;
            return found ? Mathf.Max(b.size.x, b.size.y, b.size.z) : 0f;
        }

        /// <summary>
        /// Component-wise division with no zero check on the divisor.
        /// </summary>
        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }
}
