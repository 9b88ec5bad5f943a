/*
 * Two components start the dance from gameplay. DistractionGrenadeItem hooks the ItemGrenade's
 * detonation in Start. While the grenade is active, it shortens the fuse segments each frame and
 * moves a flickering spark. On detonation it plays a camera shake, confetti and a pop before
 * collecting targets. DistractoBullet collects targets once in Start, around a bullet's hit point.
 * Both collect only on the master client or in single player, as enemy indices and player
 * PhotonView ids, and call DanceNet.Broadcast only when at least one target was found.
 */
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace DistractionGrenade;

/// <summary>
/// The grenade's brain: when it detonates, collect everything within the radius and hand it to
/// DanceNet. The host does the collecting.
/// </summary>
public class DistractionGrenadeItem : MonoBehaviour
{
    private ItemGrenade grenade;
    private Transform fuse;       // the fuse holder
    private Transform spark;      // the burning tip
    private Transform[] segments;
    /// <summary>
    /// Each base is the Start position minus half a 12 mm segment (0.006) along the segment's up
    /// axis, because a full segment is centred on its own length.
    /// </summary>
    private Vector3[] segmentStarts;   // each segment's base, where Start found it at full length
    private float burnTimer;
    /// <summary>
    /// isActive from the previous frame, used to spot the frame in which the grenade becomes
    /// active.
    /// </summary>
    private bool wasActive;

    private void Start()
    {
        grenade = GetComponent<ItemGrenade>();
        // Returning here skips the fuse lookup, so fuse stays null and Update does nothing.
        if (grenade == null) { Plugin.Log.LogError("DistractionGrenadeItem is on an object without ItemGrenade."); return; }
        grenade.onDetonate.AddListener(Explosion);

        // Replace the tick sound with the fuse hiss.
        Sound tick = grenade.soundTick;
        if (Plugin.HissClip != null && tick != null)
        {
            // The hiss becomes the tick Sound's only clip. It plays at the configured volume, at a
            // fixed pitch with a little random variation, from the clip's start.
            tick.Sounds = new[] { Plugin.HissClip };
            tick.Volume = Plugin.HissVolume.Value;
            tick.VolumeRandom = 0f;
            tick.Pitch = 1f;
            tick.PitchRandom = 0.05f;
            tick.StartTimeOverride = 0f;
        }

        // Only a direct child named Fuse is searched. Segment order is child order, and the order
        // matters: Update burns the highest index first, so the child order decides which end
        // burns away first.
        fuse = transform.Find("Fuse");
        if (fuse != null)
        {
            var list = new List<Transform>();
            foreach (Transform child in fuse)
            {
                if (child.name == "Spark") spark = child;
                else if (child.name.StartsWith("Seg ")) list.Add(child);
            }
            segments = list.ToArray();
            segmentStarts = System.Array.ConvertAll(segments, s => s.localPosition - s.localRotation * Vector3.up * 0.006f);
        }
    }

    private void Update()
    {
        // The fuse burns down over the grenade's tick time while it is active.
        if (grenade == null || fuse == null) return;
        bool burning = grenade.isActive;
        // Resetting on the rising edge restarts a full-length burn each time the grenade is armed.
        if (burning && !wasActive) burnTimer = 0f;
        wasActive = burning;

        if (burning) burnTimer += Time.deltaTime;

        const float totalLength = 0.012f * 6;                 // six 12mm segments
        // Max(0.1) avoids dividing by a zero tick time. With tickTime 3 and burnTimer 1.5,
        // remaining is 0.5 and unburnt 0.036, so segments 0 to 2 stay full and 3 to 5 are hidden.
        // The fuse shortens from its highest-index segment.
        float remaining = burning ? Mathf.Clamp01(1f - burnTimer / Mathf.Max(0.1f, grenade.tickTime)) : 1f;
        float unburnt = totalLength * remaining;

        // Ends as the tip of the last alive segment. Alive segments run from index 0 upward, so
        // that tip is the end of the remaining stub. It stays at zero when no segment is left.
        Vector3 stubPos = Vector3.zero;
        for (int i = 0; i < segments.Length; i++)
        {
            Transform seg = segments[i];
            float segStart = i * 0.012f;
            // With unburnt at 0.03, segment 2 (start 0.024) keeps 0.006 and segment 3 (start
            // 0.036) keeps 0.
            float segUnburnt = Mathf.Clamp(unburnt - segStart, 0f, 0.012f);
            bool alive = segUnburnt > 0.0005f;
            if (seg.gameObject.activeSelf != alive) seg.gameObject.SetActive(alive);

            Vector3 fuseDir = seg.localRotation * Vector3.up;
            // A burning segment was last placed by half its unburnt length, so its base is taken
            // from Start rather than from where it stands now.
            Vector3 stubLocalStart = segmentStarts[i];
            if (alive)
            {
                // The y scale is half the unburnt length and the centre sits halfway along it. The
                // base therefore stays at segmentStarts[i] while the far end recedes.
                seg.localScale = new Vector3(seg.localScale.x, segUnburnt * 0.5f, seg.localScale.z);
                seg.localPosition = stubLocalStart + fuseDir * (segUnburnt * 0.5f);
                stubPos = stubLocalStart + fuseDir * segUnburnt;
            }
        }

        if (spark != null)
        {
            // The spark shows only while the fuse burns, and it then rides the stub tip.
            if (spark.gameObject.activeSelf != burning) spark.gameObject.SetActive(burning);
            if (burning)
            {
                spark.localPosition = stubPos;
                // PerlinNoise returns roughly 0 to 1, so flicker runs from about 0.75 to 1.0. That
                // gives a spark scale of 0.012 to 0.016 and a light intensity of 1.875 to 2.5.
                float flicker = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 23f, 0.37f);
                spark.localScale = Vector3.one * (0.016f * flicker);
                var light = spark.GetComponent<Light>();
                if (light != null) light.intensity = 2.5f * flicker;
            }
        }
    }

    public void Explosion()
    {
        // The shake, confetti and pop come before the host check, so they play on every client
        // that runs this method.
        Vector3 origin = transform.position;

        if (GameDirector.instance != null)
            GameDirector.instance.CameraShake.ShakeDistance(4f, 3f, 8f, origin, 0.2f);

        if (GrenadeLook.ConfettiTemplate != null)
        {
            var confetti = Object.Instantiate(GrenadeLook.ConfettiTemplate, origin, Quaternion.identity);
            confetti.name = "Distraction Confetti";
            // The confetti is removed after 7 seconds and the pop object after the clip length
            // plus half a second.
            Destroy(confetti, 7f);
        }

        if (Plugin.PopClip != null)
        {
            var popObject = new GameObject("Distraction Pop") { transform = { position = origin } };
            var pop = popObject.AddComponent<AudioSource>();
            pop.clip = Plugin.PopClip;
            // Fully 3D with linear falloff from 2 to 30 metres. It reuses the hiss volume setting.
            pop.spatialBlend = 1f;
            pop.minDistance = 2f;
            pop.maxDistance = 30f;
            pop.rolloffMode = AudioRolloffMode.Linear;
            pop.volume = Plugin.HissVolume.Value;
            pop.pitch = Random.Range(0.95f, 1.05f);
            if (AudioManager.instance != null) pop.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            pop.Play();
            Destroy(popObject, Plugin.PopClip.length + 0.5f);
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;   // the host decides who is hit

        float radius = Plugin.Radius.Value;
        float duration = Plugin.Duration.Value;

        var enemyIndices = new List<int>();
        if (Plugin.AffectEnemies.Value && EnemyDirector.instance != null)
            foreach (var parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent == null || !parent.Spawned || parent.Enemy == null) continue;
                Enemy e = parent.Enemy;
                // Distance is measured from CenterTransform when it is set. An enemy exactly at
                // the radius still counts, because only a distance greater than the radius is
                // skipped.
                if (Vector3.Distance((e.CenterTransform != null ? e.CenterTransform : e.transform).position, origin) > radius) continue;

                int index = SemiFunc.EnemyGetIndex(e);
                // Only non-negative indices are sent; receivers look enemies up by this index.
                if (index >= 0) enemyIndices.Add(index);
            }

        var playerIds = new List<int>();
        if (Plugin.AffectPlayers.Value)
            foreach (var avatar in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, origin, false, default))
            {
                if (avatar == null || avatar.isDisabled || avatar.deadSet) continue;
                playerIds.Add(avatar.photonView.ViewID);
            }

        if (enemyIndices.Count == 0 && playerIds.Count == 0)
        {
            Plugin.Log.LogDebug("Distraction Grenade went off with nobody in range.");
            return;
        }
        Plugin.Log.LogDebug($"Distraction Grenade: {enemyIndices.Count} monsters, {playerIds.Count} players.");
        DanceNet.Broadcast(duration, enemyIndices.ToArray(), playerIds.ToArray());
    }
}

/// <summary>
/// Distracto bullets: everything within a small sphere around the hit point starts dancing.
/// </summary>
public class DistractoBullet : MonoBehaviour
{
    /// <summary>
    /// Reads the hit data once, at Start, so only what ItemGunBullet holds at that moment counts.
    /// </summary>
    private void Start()
    {
        var shot = GetComponent<ItemGunBullet>();
        if (shot == null || !shot.bulletHit) return;          // nothing was hit

        if (!SemiFunc.IsMasterClientOrSingleplayer()) return; // the host decides who is hit

        // A GunDuration of 0 or less falls back to Duration. For example, GunDuration 0 with
        // Duration 8 gives an 8 second dance.
        float duration = Plugin.GunDuration.Value > 0f ? Plugin.GunDuration.Value : Plugin.Duration.Value;
        float radius = Plugin.GunHitRadius.Value;
        Vector3 at = shot.hitPosition;

        var enemyIndices = new List<int>();
        var playerIds = new List<int>();
        // All layers and trigger colliders are tested, so one target can yield several colliders.
        foreach (Collider c in Physics.OverlapSphere(at, radius, ~0, QueryTriggerInteraction.Collide))
        {
            if (Plugin.AffectEnemies.Value)
            {
                Enemy enemy = c.GetComponentInParent<Enemy>();
                if (enemy == null)
                {
                    // A collider that is not under an Enemy is mapped through
                    // EnemyRigidbody.enemy.
                    EnemyRigidbody rb = c.GetComponentInParent<EnemyRigidbody>();
                    if (rb != null) enemy = rb.enemy;
                }
                if (enemy != null && enemy.EnemyParent != null && enemy.EnemyParent.Spawned)
                {
                    int index = SemiFunc.EnemyGetIndex(enemy);
                    // The Contains check keeps each enemy once, even when several of its colliders
                    // are hit.
                    if (index >= 0 && !enemyIndices.Contains(index)) enemyIndices.Add(index);
                    // A collider that resolved to a spawned enemy skips the player checks.
                    continue;
                }
            }

            if (Plugin.AffectPlayers.Value)
            {
                PlayerAvatar avatar = c.GetComponentInParent<PlayerAvatar>();
                if (avatar == null)
                {
                    PlayerTumble tumble = c.GetComponentInParent<PlayerTumble>();
                    if (tumble != null) avatar = tumble.playerAvatar;
                }
                // A collider under a PlayerController is taken to be PlayerAvatar.instance.
                if (avatar == null && c.GetComponentInParent<PlayerController>() != null) avatar = PlayerAvatar.instance;
                if (avatar != null && !avatar.isDisabled && !avatar.deadSet && avatar.photonView != null)
                {
                    int viewId = avatar.photonView.ViewID;
                    if (!playerIds.Contains(viewId)) playerIds.Add(viewId);
                }
            }
        }

        if (enemyIndices.Count == 0 && playerIds.Count == 0) return;
        Plugin.Log.LogDebug($"Distract-o-Gun hit: {enemyIndices.Count} monsters, {playerIds.Count} players.");
        DanceNet.Broadcast(duration, enemyIndices.ToArray(), playerIds.ToArray());
    }
}
