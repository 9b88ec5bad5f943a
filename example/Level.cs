using System.IO;
using BepInEx;
using DistractionGrenade;
using Photon.Pun;
using UnityEngine;

namespace Example;

// ---- the host's part ------------------------------------------------------------------------
//
// What the loader and the game do around the plug-in, and no more: load it, hold a small level
// (monsters, the local player and the game's directors), spawn its items and run frames. The
// tests build their levels from the same pieces.

public static class Level
{
    /// <summary>
    /// Starts a fresh game and loads the plug-in as the loader does: a manager object given the
    /// Plugin component, with the settings under BepInEx/config in <paramref name="folder"/>.
    /// </summary>
    public static Plugin Load(string folder, bool multiplayer = false)
    {
        Engine.Reset();
        PhotonNetwork.Disconnect();
        // A room of two, with this client the master; the other client only watches.
        if (multiplayer) PhotonNetwork.JoinRoom(1, 1, 1000.0);
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");

        var game = new GameObject("Game Director");
        game.AddComponent<EnemyDirector>();
        game.AddComponent<GameDirector>();
        game.AddComponent<AudioManager>();
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public static void Run(float seconds, float step = 1f / 30f)
    {
        for (float t = 0f; t < seconds - step / 2f; t += step) Engine.Frame(step);
    }

    // ---- monsters -----------------------------------------------------------------------------

    /// <summary>
    /// A spawned monster as the game holds one: the EnemyParent, its controller, a rigidbody and
    /// an animated model with a named rig (spine, head, two-bone arms and legs) and a hurt collider.
    /// </summary>
    public static Enemy Monster(string name, Vector3 at, bool stunnable = true)
    {
        var top = new GameObject("Enemy - " + name + "(Clone)");
        top.transform.position = at;
        var parent = top.AddComponent<EnemyParent>();
        parent.enemyName = name;

        Transform controller = Node("Controller", top.transform, Vector3.zero);
        var enemy = controller.gameObject.AddComponent<Enemy>();
        enemy.EnemyParent = parent;
        parent.Enemy = enemy;
        if (stunnable)
        {
            enemy.HasStateStunned = true;
            enemy.StateStunned = controller.gameObject.AddComponent<EnemyStateStunned>();
        }
        enemy.HasNavMeshAgent = true;
        enemy.NavMeshAgent = controller.gameObject.AddComponent<EnemyNavMeshAgent>();

        Transform body = Node("Body", top.transform, new Vector3(0f, 1f, 0f));
        var rb = body.gameObject.AddComponent<EnemyRigidbody>();
        rb.enemy = enemy;
        rb.rb = body.gameObject.AddComponent<Rigidbody>();
        body.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.4f);
        enemy.HasRigidbody = true;
        enemy.Rigidbody = rb;
        enemy.CenterTransform = body;
        Node("Hurt Collider", body, Vector3.zero).gameObject.AddComponent<HurtCollider>();

        Transform visuals = Node("Visuals", top.transform, Vector3.zero);
        visuals.gameObject.AddComponent<Animator>();
        Transform hips = Limb("Hips", Node("Rig", visuals, Vector3.zero), new Vector3(0f, 1f, 0f), new Vector3(0f, 0.25f, 0f));
        Transform spine = Limb("Spine", hips, new Vector3(0f, 0.25f, 0f), new Vector3(0f, 0.3f, 0f));
        Limb("Head", spine, new Vector3(0f, 0.35f, 0f), new Vector3(0f, 0.25f, 0f));
        foreach (int s in new[] { -1, 1 })
        {
            string side = s < 0 ? "_L" : "_R";
            Transform arm = Limb("Arm" + side, spine, new Vector3(0.2f * s, 0.25f, 0f), new Vector3(0.3f * s, 0f, 0f));
            Transform forearm = Limb("Forearm" + side, arm, new Vector3(0.3f * s, 0f, 0f), new Vector3(0.28f * s, 0f, 0f));
            Node("Hand" + side, forearm, new Vector3(0.28f * s, 0f, 0f));
            Transform leg = Limb("Leg" + side, hips, new Vector3(0.12f * s, -0.05f, 0f), new Vector3(0f, -0.45f, 0f));
            Transform shin = Limb("Shin" + side, leg, new Vector3(0f, -0.45f, 0f), new Vector3(0f, -0.45f, 0f));
            Node("Foot" + side, shin, new Vector3(0f, -0.45f, 0.05f));
        }

        EnemyDirector.instance.enemiesSpawned.Add(parent);
        return enemy;
    }

    // ---- the local player ---------------------------------------------------------------------

    /// <summary>
    /// The local player: an avatar with its "ANIM " rig under the visuals, the controller, the
    /// grabber and a camera that the mouse keeps turning.
    /// </summary>
    public static PlayerAvatar Player(Vector3 at)
    {
        var go = new GameObject("Player");
        go.SetActive(false);   // woken once its fields are set, as a spawned prefab would be
        go.transform.position = at;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.ViewID = 1001;
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 1.6f, 0.5f);

        Transform visuals = Node("Visuals", go.transform, Vector3.zero);
        avatar.playerAvatarVisuals = visuals.gameObject.AddComponent<PlayerAvatarVisuals>();
        Transform body = Limb("ANIM BODY", visuals, new Vector3(0f, 0.9f, 0f), new Vector3(0f, 0.3f, 0f));
        Limb("ANIM HEAD", body, new Vector3(0f, 0.45f, 0f), new Vector3(0f, 0.2f, 0f));
        Limb("Eye Glow", body, new Vector3(0f, 0.55f, 0.1f), new Vector3(0f, 0f, 0.02f));
        foreach (int s in new[] { -1, 1 })
        {
            string side = s < 0 ? " L" : " R";
            Transform arm = Limb("ANIM ARM" + side, body, new Vector3(0.18f * s, 0.35f, 0f), new Vector3(0f, -0.25f, 0f));
            Node("ANIM HAND" + side, arm, new Vector3(0f, -0.5f, 0f));
            Transform leg = Limb("ANIM LEG" + side, body, new Vector3(0.1f * s, -0.05f, 0f), new Vector3(0f, -0.42f, 0f));
            Node("ANIM FOOT" + side, leg, new Vector3(0f, -0.85f, 0f));
        }

        Transform camera = Node("Camera", go.transform, new Vector3(0f, 1.5f, 0f));
        camera.gameObject.AddComponent<Camera>();
        camera.gameObject.AddComponent<MouseLook>();
        go.SetActive(true);

        new GameObject("Player Controller").AddComponent<PlayerController>();
        return avatar;
    }

    /// <summary>The game's camera code, turned by a mouse that never stops moving.</summary>
    public class MouseLook : MonoBehaviour
    {
        private void LateUpdate() => transform.rotation = Quaternion.AngleAxis(30f * Time.deltaTime, Vector3.up) * transform.rotation;
    }

    // ---- the plug-in's items ------------------------------------------------------------------

    /// <summary>Spawns a grenade from the plug-in's template and pulls its pin.</summary>
    public static ItemGrenade ThrowGrenade(Vector3 at)
    {
        GameObject item = Object.Instantiate(Plugin.GrenadeTemplate, at, Quaternion.identity);
        item.SetActive(true);
        var grenade = item.GetComponent<ItemGrenade>();
        grenade.isActive = true;
        return grenade;
    }

    /// <summary>Fires a shot from a gun held at <paramref name="from"/>; a shot that hit lands on <paramref name="hit"/>.</summary>
    public static void Fire(Vector3 from, Vector3 hit, bool bulletHit = true)
    {
        GameObject gunObject = Object.Instantiate(Plugin.GunTemplate, from, Quaternion.LookRotation(hit - from, Vector3.up));
        gunObject.SetActive(true);
        var gun = gunObject.GetComponent<ItemGun>();
        GameObject shot = Object.Instantiate(gun.bulletPrefab, gun.gunMuzzle.position, gun.gunMuzzle.rotation);
        var bullet = shot.GetComponent<ItemGunBullet>();
        bullet.bulletHit = bulletHit;
        bullet.hitPosition = hit;
        shot.SetActive(true);
    }

    // ---- building blocks ----------------------------------------------------------------------

    public static Transform Node(string name, Transform parent, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    // A bone with a visible part reaching from it along `reach`.
    public static Transform Limb(string name, Transform parent, Vector3 local, Vector3 reach)
    {
        Transform t = Node(name, parent, local);
        var size = new Vector3(Mathf.Max(Mathf.Abs(reach.x), 0.08f), Mathf.Max(Mathf.Abs(reach.y), 0.08f), Mathf.Max(Mathf.Abs(reach.z), 0.08f));
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(reach / 2f, size) };
        t.gameObject.AddComponent<MeshRenderer>();
        return t;
    }
}
