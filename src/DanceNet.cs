using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace DistractionGrenade;

// ---- the dance as a shared event --------------------------------------------------------------
//
// A detonation or hit is turned into a Photon event so every client sees the same dance. The
// master client additionally holds the enemies in place; every client animates the bodies,
// anchored on the event's timestamp.
//
// Enemies are resolved by their enemy index, players by PhotonView id.

internal static class DanceNet
{
    private const byte EventCode = 173;
    private static bool hooked;

    public static void Init()
    {
        // Subscribing a second time would run every dance event twice on this client.
        if (hooked) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        hooked = true;
    }

    /// <summary>Photon time when connected, Unity time otherwise.</summary>
    public static double Now => PhotonNetwork.IsConnected ? PhotonNetwork.Time : Time.timeAsDouble;

    public static void Broadcast(float duration, int[] enemyIndices, int[] playerViewIds)
    {
        // Taken once here and sent along, so every client counts the same duration from the same
        // moment.
        double start = Now;                       // shared anchor for everyone's dance clock
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsConnected)
        {
            var data = new object[] { duration, start, enemyIndices, playerViewIds };
            // Receivers.All delivers the event back to the sender, so the host applies it through
            // OnEvent like everyone else.
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.All };   // sender applies locally too
            PhotonNetwork.RaiseEvent(EventCode, data, opts, SendOptions.SendReliable);
        }
        else
            Apply(duration, start, enemyIndices, playerViewIds);   // single-player: just do it
    }

    private static void OnEvent(EventData data)
    {
        if (data.Code != EventCode) return;
        var masterClient = PhotonNetwork.MasterClient;                // only the host decides who dances
        // Events from anyone but the current master are dropped, so Broadcast must only be called
        // on the master or its own event is ignored too.
        if (masterClient == null || data.Sender != masterClient.ActorNumber) return;
        if (data.CustomData is not object[] d || d.Length < 4) return;
        // A payload with the wrong types throws on these casts; it is logged and the event is
        // skipped.
        try { Apply((float)d[0], (double)d[1], (int[])d[2], (int[])d[3]); }
        catch (System.Exception e) { Plugin.Log.LogError($"Bad dance event: {e}"); }
    }

    private static void Apply(float duration, double start, int[] enemyIndices, int[] playerViewIds)
    {
        // Every client animates the bodies, but only the master holds enemies in place.
        bool master = SemiFunc.IsMasterClientOrSingleplayer();

        foreach (int i in enemyIndices)
        {
            var enemy = SemiFunc.EnemyGetFromIndex(i);
            if (enemy == null) continue;

            if (master) HoldEnemy(enemy, duration);
            DanceDriver.Begin(FindVisualRoot(enemy).gameObject, duration, start, enemy, null);
        }

        foreach (int viewId in playerViewIds)
        {
            var avatar = SemiFunc.PlayerAvatarGetFromPhotonID(viewId);
            if (avatar == null) continue;

            // Input, speed, grabbing and camera are locked only for the local player; other
            // avatars are only animated.
            if (avatar.isLocal && PlayerController.instance != null)
            {
                PlayerController.instance.InputDisable(duration);
                PlayerController.instance.OverrideSpeed(0f, duration, -1f);
                if (avatar.physGrabber != null) avatar.physGrabber.OverrideGrabDisable(duration);
                DanceCamera.Begin(duration, start);
            }

            DanceDriver.Begin(
                avatar.playerAvatarVisuals != null ? avatar.playerAvatarVisuals.gameObject : avatar.gameObject,
                duration, start, null, avatar);
        }
    }

    // ---- picking the body to animate ---------------------------------------------------------
    //
    // Walk down from the enemy's root into the child that holds at least 3/4 of the visible meshes,
    // stopping at the rigidbody or at any animated transform below the root.

    private static Transform FindVisualRoot(Enemy enemy)
    {
        Transform root = enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.transform.root;
        Transform pelvis = enemy.HasRigidbody && enemy.Rigidbody != null ? enemy.Rigidbody.transform : null;

        // An override can name the body root directly.
        var ov = EnemyOverrides.For(enemy);
        if (ov?.Root != null)
        {
            var named = EnemyOverrides.FindNamed(root, ov.Root);
            if (named != null) return named;
            Plugin.Log.LogWarning(
                $"[Dance] Override root \"{ov.Root}\" not found on {EnemyOverrides.Key(enemy)}, using auto-detection.");
        }

        var meshesUnder = new Dictionary<Transform, int>();
        // Passing false skips inactive renderers. Each counted mesh adds one to its own transform
        // and every ancestor up to the root.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
        {
            if (!r.enabled || (r is not SkinnedMeshRenderer && r is not MeshRenderer)) continue;
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                meshesUnder.TryGetValue(t, out int n);
                meshesUnder[t] = n + 1;
                if (t == root) break;
            }
        }

        // With no counted meshes, the rigidbody's transform is used, or the root if there is none.
        if (!meshesUnder.TryGetValue(root, out int total) || total == 0)
            return pelvis != null ? pelvis : root;

        Transform current = root;
        // The root is always descended into, even when it carries an Animator or Animation.
        while (current != pelvis && (current == root || (!current.TryGetComponent<Animator>(out _) && !current.TryGetComponent<Animation>(out _))))
        {
            Transform heaviest = null;
            int heaviestCount = 0;
            foreach (Transform child in current)
                if (meshesUnder.TryGetValue(child, out int n) && n > heaviestCount) { heaviestCount = n; heaviest = child; }

            // For example, with 8 meshes under current, a child holding 6 passes (24 < 24 is
            // false) and one holding 5 stops the walk (20 < 24).
            if (heaviest == null || heaviestCount * 4 < meshesUnder[current] * 3) break;   // a child must own 3/4 of this
            current = heaviest;
        }
        return current;
    }

    /// <summary>
    /// Stuns the enemy when it has a stun state; otherwise freezes it and stops its navigation.
    /// </summary>
    private static void HoldEnemy(Enemy enemy, float duration)
    {
        // When the stun state is used, the freeze and the navigation stop are skipped.
        if (enemy.HasStateStunned && enemy.StateStunned != null) { enemy.StateStunned.Set(duration); return; }

        enemy.Freeze(duration);
        if (enemy.HasNavMeshAgent && enemy.NavMeshAgent != null) enemy.NavMeshAgent.Stop(duration);
    }
}
