// Ersättning (stand-in) för spelets egna klasser (globalt namnrum), bara det som pluginet anropar.
// Det som en spelare ser och hör skrivs ut som en rad med tiden; spelaren dör och huvudet lossnar
// som i spelet. Anrop som görs varje bildruta skriver inget.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool deadSet, isDisabled;
    public string playerName;
    public PhotonView photonView;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightController flashlightController;

    public void ChatMessageSend(string message, string language) => Debug.Log($"{playerName} i chatten: {message}");

    // Huvudet lossnar och hålls kvar en kort stund innan det kan röras.
    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        playerDeathHead.triggered = true;
        playerDeathHead.triggeredTimer = 0.2f;
        Debug.Log($"{playerName} dör");
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class FlashlightController : MonoBehaviour
{
    public bool hideFlashlight;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform attachPointJawBottom, headUpTransform;
    public PlayerAvatarRightArm playerAvatarRightArm;
    public void ShowSelfOverride(float time) { }
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
}

public class PlayerDeathHead : MonoBehaviour
{
    public bool triggered;
    public float triggeredTimer;
    public PhysGrabObject physGrabObject;
    private void Update() => triggeredTimer = Mathf.Max(0, triggeredTimer - Time.deltaTime);
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public GameObject muzzleFlashPrefab;
    public Sound soundShoot, soundShootGlobal;
}

public class ItemGunMuzzleFlash : MonoBehaviour
{
    public void ActivateAllEffects() => Debug.Log($"Mynningsflamma vid {transform.position}");
}

public class Sound
{
    public void Play(Vector3 position) => Debug.Log($"Skottljud vid {position}");
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    private void Awake() => instance = this;
}

public class Item
{
    public string itemName;
    public PrefabRef prefab;
}

public class PrefabRef
{
    public GameObject Prefab;
    public bool IsValid() => Prefab != null;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static void CameraShakeImpactDistance(Vector3 position, float strength, float time, float distanceMin, float distanceMax) =>
        Debug.Log($"Kameran skakar av stöt vid {position}");
    public static void CameraShakeDistance(Vector3 position, float strength, float time, float distanceMin, float distanceMax) =>
        Debug.Log($"Kameran skakar vid {position}");
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    private void Awake() => instance = this;
    public void InputDisable(float time) { }
    public void OverrideDisableTurn(float time, bool lookAt) { }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    private void Awake() => instance = this;
    public void OverridePosition(Vector3 position, float time) { }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    private void Awake() => Instance = this;
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority) { }
}
