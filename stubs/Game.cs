// Stand-in for the host game's own classes (global namespace): its enemies, players, items and
// directors as plain components that record what they are asked to do. Written from this plug-in's
// calls; not the game itself.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

// ---- helper functions, computed from what is spawned ----

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static int EnemyGetIndex(Enemy enemy)
    {
        if (enemy == null || enemy.EnemyParent == null || EnemyDirector.instance == null) return -1;
        return EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);
    }

    public static Enemy EnemyGetFromIndex(int index)
    {
        var list = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        if (list == null || index < 0 || index >= list.Count || list[index] == null) return null;
        return list[index].Enemy;
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId)
    {
        foreach (var avatar in PlayerAvatar.all)
            if (avatar.photonView != null && avatar.photonView.ViewID == viewId) return avatar;
        return null;
    }

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck, LayerMask layerMask)
    {
        // No walls here, so the raycast check and its mask have nothing to test against.
        var found = new List<PlayerAvatar>();
        foreach (var avatar in PlayerAvatar.all)
            if (Vector3.Distance(avatar.transform.position, position) <= range) found.Add(avatar);
        return found;
    }
}

// ---- enemies ----

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public bool Spawned = true;
    public Enemy Enemy;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public bool HasRigidbody;
    public EnemyRigidbody Rigidbody;
    public bool HasStateStunned;
    public EnemyStateStunned StateStunned;
    public bool HasNavMeshAgent;
    public EnemyNavMeshAgent NavMeshAgent;
    public float FreezeTimer;

    public void Freeze(float time) => FreezeTimer = time;
    private void Update() => FreezeTimer = Mathf.Max(0f, FreezeTimer - Time.deltaTime);
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    public void Set(float time) => stunTimer = Mathf.Max(stunTimer, time);
    private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float StopTimer;

    public void Stop(float time) => StopTimer = time;
    private void Update() => StopTimer = Mathf.Max(0f, StopTimer - Time.deltaTime);
}

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic = true;
}

// ---- players ----

public class PlayerAvatar : MonoBehaviour
{
    // The local player's avatar: set by an avatar that wakes as local, or directly by the host.
    public static PlayerAvatar instance;
    // Every avatar in the scene, for SemiFunc's look-ups.
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();

    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;

    private void Awake()
    {
        all.Add(this);
        if (isLocal) instance = this;
    }

    private void OnDestroy()
    {
        all.Remove(this);
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisableTimer;
    public float OverrideSpeedMultiplier = 1f;
    public float OverrideSpeedTimer;

    public void InputDisable(float time) => InputDisableTimer = time;

    public void OverrideSpeed(float speedMulti, float time, float extra)
    {
        OverrideSpeedMultiplier = speedMulti;
        OverrideSpeedTimer = time;
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    private void Update()
    {
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - Time.deltaTime);
        OverrideSpeedTimer = Mathf.Max(0f, OverrideSpeedTimer - Time.deltaTime);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public float GrabDisableTimer;

    public void OverrideGrabDisable(float time) => GrabDisableTimer = time;
    private void Update() => GrabDisableTimer = Mathf.Max(0f, GrabDisableTimer - Time.deltaTime);
}

// ---- items ----

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 1f;
    public float VolumeRandom;
    public float Pitch = 1f;
    public float PitchRandom;
    public float StartTimeOverride;
}

public class ItemGrenade : MonoBehaviour
{
    public bool isActive;
    public float tickTime = 3f;
    public Sound soundTick = new Sound();
    public UnityEvent onDetonate = new UnityEvent();
    private float tickTimer;

    private void Update()
    {
        // The count starts over each time the grenade is armed.
        if (!isActive) { tickTimer = 0f; return; }
        tickTimer += Time.deltaTime;
        if (tickTimer < tickTime) return;
        // Disarmed before the listeners run, so one of them may arm it again.
        isActive = false;
        tickTimer = 0f;
        onDetonate.Invoke();
    }
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public GameObject bulletPrefab;
}

public class ItemGunBullet : MonoBehaviour
{
    public bool bulletHit;
    public Vector3 hitPosition;
}

// ---- directors ----

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake = new CameraShake();

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

[Serializable]
public class CameraShake
{
    public int ShakeCount;
    public Vector3 LastShakePosition;

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        // This stub only counts the call and keeps the position; the strength, the two distances
        // and the time are ignored, whereas the game's camera shake actually shakes the view.
        ShakeCount++;
        LastShakePosition = position;
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}
