/*
 * Makes a model dance for a set time by driving its bones from a baked clip instead of its own
 * animation. Begin and Setup run discovery once per dance. Discovery sorts the hierarchy's
 * transforms into body parts by name and by skinned-mesh bind poses, then finds each limb's end
 * point and IK joint. Setup also starts looped 3D music, freezes the enemy's rigidbody and turns
 * off its hurt colliders. Each LateUpdate recaptures the base pose, may reset to a rest pose, aims
 * the limbs along clip tracks, moves the torso and keeps the lowest foot on the floor. Once the
 * elapsed time on DanceNet.Now passes the duration, End restores everything and removes the
 * component.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DistractionGrenade {
    /// <summary>
    /// A high execution order makes Unity run this LateUpdate after scripts with lower orders. Pose
    /// changes those scripts make in the frame are therefore already in the transforms when Capture
    /// reads the base.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class DanceDriver : MonoBehaviour {
        /// <summary>
        /// paw(?!n) rejects "pawn" and (?&lt;!s)wing rejects "swing". "arm" also matches
        /// "armature", which DiscoverBones and GeometricPass exclude by name before this test is
        /// used.
        /// </summary>
        private static readonly Regex ArmRx   = new Regex(@"arm|hand|shoulder|elbow|wrist|finger|claw|paw(?!n)|(?<!s)wing", RegexOptions.IgnoreCase);
        /// <summary>
        /// hip only counts when followed by a dot or underscore, so "hip_L" is a leg while "Hips"
        /// falls through to SpineRx.
        /// </summary>
        private static readonly Regex LegRx   = new Regex(@"leg|foot|feet|thigh|knee|shin|calf|toe|ankle|hip\.|hip_", RegexOptions.IgnoreCase);
        /// <summary>
        /// DiscoverBones tests this last, after the arm, leg and head patterns, so a name with both
        /// a limb word and a spine word becomes the limb.
        /// </summary>
        private static readonly Regex SpineRx = new Regex(@"spine|pelvis|hips|torso|chest|body|belly|waist", RegexOptions.IgnoreCase);
        /// <summary>
        /// Used only to turn front or fore legs into arms when a model has no arm bones.
        /// </summary>
        private static readonly Regex FrontRx = new Regex(@"front|fore", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches held props. Transforms under a matching node, up to the limb, are ignored when
        /// measuring limb ends and mesh corners. "bat\b" needs a non-word character or the end
        /// after it, so "battery" does not match.
        /// </summary>
        private static readonly Regex HeldRx  = new Regex(@"gun|weapon|rifle|shotgun|pistol|knife|axe|sword|scythe|hammer|spear|staff|club|bat\b|wand|lantern|torch|flashlight|shield", RegexOptions.IgnoreCase);
        private static readonly Regex HeadRx  = new Regex(@"head|neck|skull|jaw|face", RegexOptions.IgnoreCase);
        // word-boundary matching: "left" matches with underscore/dot separators and boundaries,
        // "flowers" and "elfy" do not contain the whole word
        private static readonly Regex LeftRx  = new Regex(@"(^|[^a-z])(l|left|lft)([^a-z]|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// As with LeftRx, the token must stand between non-letters or string ends. "Arm.R" and
        /// "hand_r_01" match, but "ArmR" does not, because [^a-z] under IgnoreCase also rejects the
        /// capital M. Such names fall back to position in Side.
        /// </summary>
        private static readonly Regex RightRx = new Regex(@"(^|[^a-z])(r|right|rgt)([^a-z]|$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// "ik" and "fx" count only as whole tokens, while target, pole, aim and look match
        /// anywhere. During classification a name that also matches the arm or leg pattern is kept,
        /// but the end-point searches reject every SkipRx match.
        /// </summary>
        private static readonly Regex SkipRx  = new Regex(@"(^|[^a-z])(ik|fx)([^a-z]|$)|target|pole|aim|look", RegexOptions.IgnoreCase);
        /// <summary>
        /// Any name matching this is never classified, never used as a limb end or mesh corner, and
        /// never collected for the prefab rest pose.
        /// </summary>
        private static readonly Regex HardSkipRx = new Regex(@"camera|light|particle|trail|collider|trigger|audio|sound|beam|orb|spawn|debug|vacuum|teleport|effect|spark|smoke|dust|reference|marker", RegexOptions.IgnoreCase);

        /// <summary>
        /// One-shot flag for the debug movement report, which fires once after 2.5 s of dancing.
        /// </summary>
        private bool reportedMovers;

        /// <summary>
        /// None marks a bone recorded only for its bind pose: it is reset to that pose but never
        /// aimed, turned or moved by the clip.
        /// </summary>
        internal enum Part { None, ArmL, ArmR, LegL, LegR, Spine, Head }

        /// <summary>
        /// Per-transform record tying together its classification, its limb end and IK joint, its
        /// bind pose, and the base and last-written pose pair that Capture uses to separate outside
        /// animation from the dance's own writes.
        /// </summary>
        private class Bone {
            public Transform t;
            public Transform end;      // end point found for the limb
            public Transform endT;     // where end-effector positions are measured
            /// <summary>
            /// A point in endT's local space: zero when the end is a transform, one of its mesh's
            /// bounds corners otherwise. EndPos turns it into world space.
            /// </summary>
            public Vector3 endLocal;
            public Bone joint;         // an intermediate joint in the tip's chain for two-bone IK
            public bool planted;       // planted foot: translate instead of bending
            /// <summary>
            /// Set only when GeometricPass got a finite, non-mirrored bind matrix for this bone.
            /// </summary>
            public bool hasBind;
            /// <summary>
            /// Local to the parent. For bones whose parent is not bound, LateUpdate recomputes it
            /// each frame from bindWorld.
            /// </summary>
            public Vector3 bindPos;
            public Quaternion bindRot;
            public Transform bindMeshRoot; // mesh root the bind matrix was captured under
            /// <summary>
            /// The inverse bind pose: the bone's matrix in the mesh's space at bind time.
            /// </summary>
            public Matrix4x4 bindWorld;
            public Part part;
            public int depth;          // nesting depth within its part; only the shallowest is driven
            /// <summary>
            /// The pose each frame starts from, taken by Capture. End and RestoreBase put it back.
            /// </summary>
            public Quaternion baseRot;
            /// <summary>
            /// What the dance last left in localRotation. A different value next frame means
            /// something else moved the bone and becomes the new base.
            /// </summary>
            public Quaternion lastWritten;
            public Vector3 basePos;
            public Vector3 lastWrittenPos;
            /// <summary>
            /// Positions are captured and written only when true: spine bones, planted legs, bones
            /// with a bind pose and the fallback body. Other bones only rotate.
            /// </summary>
            public bool hasPos;
            public bool initialised;
        }

        /// <summary>
        /// After discovery this list is sorted by hierarchy depth, so in LateUpdate a parent is
        /// posed before its children, whose world-space aiming reads the parent's new pose.
        /// </summary>
        private readonly List<Bone> bones = new List<Bone>();
        private Transform root;
        /// <summary>
        /// Set only when discovery found no limb at all. LateUpdate gives it the turning, rocking
        /// and bobbing motion.
        /// </summary>
        private Bone fallbackBody;
        /// <summary>
        /// NaN until the first frame under frozen physics, which stores the floor that later frames
        /// keep.
        /// </summary>
        private float heldFloor = float.NaN;

        /// <summary>
        /// Filled only with debug logging on: every transform's local position at discovery,
        /// compared by the movement report.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> startLocalPos = new Dictionary<Transform, Vector3>();
        private float duration;
        private double startTime;
        private Enemy enemy;
        private PlayerAvatar player;
        private AudioSource music;
        /// <summary>
        /// Replaced by the dance clip's length in SetupAudio. The clip frames span half of it.
        /// </summary>
        private float loopLength = 3.713f;
        /// <summary>
        /// Visible model height clamped to 0.3–6. It scales the minimum limb reach, the torso
        /// translation, the floor cap and the reset check's distance.
        /// </summary>
        private float scale = 1f;
        /// <summary>
        /// Each hurt collider paired with its playerLogic value from before the dance, so Rearm can
        /// put it back exactly.
        /// </summary>
        private readonly List<KeyValuePair<HurtCollider, bool>> disarmed = new List<KeyValuePair<HurtCollider, bool>>();
        private bool active;
        /// <summary>
        /// Bones with a usable bind pose. At zero, and with the setting on, the prefab rest pose is
        /// collected instead.
        /// </summary>
        private int bindCount;
        /// <summary>
        /// The rest-pose sanity check runs once per dance. A failure clears resetAllowed, and later
        /// frames keep the animated pose.
        /// </summary>
        private bool resetChecked;
        private bool resetAllowed = true;
        /// <summary>
        /// Visible bounds at discovery, the reference for the reset check's height ratio and drift.
        /// </summary>
        private Bounds restBounds;
        private Rigidbody frozenBody;
        /// <summary>
        /// The rigidbody's isKinematic value before the freeze, put back by ThawPhysics.
        /// </summary>
        private bool bodyWasKinematic;
        /// <summary>
        /// -1 makes HoldEachFrame apply the hold on the next frame regardless of throttling.
        /// </summary>
        private double lastHold = -1;

        // Prefab rest pose: the prefab's local rotation for each node of the spine and head
        // chains and for aiming nodes, with the rotation the node had when the dance started.
        private class RestNode {
            public Transform t;
            public Vector3 pos;
            public Vector3 startPos;
            /// <summary>
            /// The prefab's local rotation for this node, applied each frame while resets are
            /// allowed.
            /// </summary>
            public Quaternion rot;
            /// <summary>
            /// The node's rotation when collected, restored when the reset is rejected and again at
            /// End.
            /// </summary>
            public Quaternion startRot;
        }
        private readonly List<RestNode> prefabRest = new List<RestNode>();
        /// <summary>
        /// FindPrefabRoot caches a hit here, and prefabRootLooked stops a failed search from being
        /// repeated.
        /// </summary>
        private Transform prefabRootCached;
        private bool prefabRootLooked;

        /// <summary>
        /// A piece that copies its anchor's world pose at the offset it had at discovery. basePos
        /// and baseRot return it to its own local pose at End.
        /// </summary>
        private class Attachment {
            public Transform piece;
            public Transform anchor;
            public Vector3 localPos;
            public Quaternion localRot;
            public Vector3 basePos;
            public Quaternion baseRot;
        }
        private readonly List<Attachment> attachments = new List<Attachment>();

        /// <summary>
        /// Reuses a driver already on the target, so a second throw at the same object calls Setup
        /// again instead of stacking drivers. A null target gives null.
        /// </summary>
        public static DanceDriver Begin(GameObject target, float duration, double startTime, Enemy enemy, PlayerAvatar player) {
            if (target == null) {
                return null;
            }
            DanceDriver driver = target.GetComponent<DanceDriver>();
            if (driver == null) {
                driver = target.AddComponent<DanceDriver>();
            }
            driver.Setup(duration, startTime, enemy, player);
            return driver;
        }

        private void Setup(float duration, double startTime, Enemy enemy, PlayerAvatar player) {
            // Duration and start time are replaced on every call, so a repeat throw restarts the
            // timer of the running dance; the hold is refreshed on the next frame to match.
            this.duration = duration;
            this.startTime = startTime;
            this.lastHold = -1;
            this.enemy = enemy;
            this.player = player;
            this.root = this.transform;

            // Discovery and every side effect run only on the first call. A repeat refreshes
            // timing and the enemy and player references but keeps the bones found the first time.
            if (!active) {
                DiscoverBones();
                SetupAudio();
                FreezePhysics();
                Disarm();
                // Added once per dance and given this driver. End destroys it.
                if (GetComponent<DanceEarlyReset>() == null) {
                    gameObject.AddComponent<DanceEarlyReset>().driver = this;
                }
                // LateUpdate does nothing until this is set, and End clears it before restoring
                // the pose.
                active = true;
            } else if (music != null && !music.isPlaying) {
                // a repeat throw on the same pose resumes the music
                music.Play();
            }
        }

        // Groups the model into body parts by bone name, then by the skinned meshes' bind poses.
        private void DiscoverBones() {
            // Bone records and the fallback body start over. The loops below only add to bones,
            // apart from re-rooting, so earlier entries win over later ones.
            bones.Clear();
            fallbackBody = null;

            // The height used for scaling comes from the visible renderers only: particle
            // effects, trails and lines are left out.
            Bounds modelBounds = new Bounds(root.position, Vector3.one * 0.5f);
            bool anyRenderer = false;
            foreach (Renderer ren in root.GetComponentsInChildren<Renderer>()) {
                if (ren is ParticleSystemRenderer || ren is TrailRenderer || ren is LineRenderer) {
                    continue;
                }
                if (!ren.enabled) {
                    continue;
                }
                if (!anyRenderer) {
                    modelBounds = ren.bounds;
                    anyRenderer = true;
                } else {
                    modelBounds.Encapsulate(ren.bounds);
                }
            }
            // Only the height counts. A 1.8 m model gives 1.8, a 0.1 m prop is raised to 0.3 and a
            // 10 m giant is capped at 6.
            scale = Mathf.Clamp(modelBounds.size.y, 0.3f, 6f);
            restBounds = modelBounds;

            // May be null, and then only the name and bind-pose rules below decide.
            EnemyOverrides.Override ov = EnemyOverrides.For(enemy);

            // Inactive transforms are included, so hidden parts can still be classified.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
                if (t == root || Already(t)) {
                    continue;
                }
                // Transforms carrying a Rigidbody or Joint are left to physics and never driven.
                if (t.GetComponent<Rigidbody>() != null || t.GetComponent<Joint>() != null) {
                    continue;
                }
                string n = t.name;

                Part p;
                if (ov != null) {
                    // An override can drop a transform or force its part. A forced part skips
                    // every name filter below, including the armature and player filters.
                    if (ov.Skips(t, root)) {
                        continue;
                    }
                    Part forced = ov.Forced(n);
                    if (forced != Part.None) {
                        Add(t, forced, -1);
                        continue;
                    }
                }

                // "armature" is a rig container, never a limb, even though the letters contain "arm"
                if (n.IndexOf("armature", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    continue;
                }
                // "grabber" rigs hold the weapon and are reseated every frame
                if (n.IndexOf("grabber", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    continue;
                }
                // on a player only the "ANIM " rig is driven, and not its SCALE parts
                if (player != null && !(n.StartsWith("ANIM ", System.StringComparison.Ordinal) && n.IndexOf("SCALE", System.StringComparison.OrdinalIgnoreCase) < 0)) {
                    continue;
                }
                if (HardSkipRx.IsMatch(n)) {
                    continue;
                }
                // "Hand_IK" contains the whole token "IK" but also "hand", so it is kept.
                // "IK_target" has no limb word and is skipped.
                if (SkipRx.IsMatch(n) && !ArmRx.IsMatch(n) && !LegRx.IsMatch(n)) {
                    continue;
                }

                p = Part.None;
                // Order decides overlaps: arm before leg before head before spine, so
                // "Shoulder_Body" is an arm and "Neck_Spine" is a head.
                if (ArmRx.IsMatch(n)) {
                    // A node such as "Arms" with both "Arm_L" and "Arm_R" below it is a shared
                    // parent, and driving it would swing both sides as one.
                    if (HoldsBothSides(t, ArmRx)) {
                        continue;
                    }
                    // Side returns true for left.
                    p = Side(t, n) ? Part.ArmL : Part.ArmR;
                } else if (LegRx.IsMatch(n)) {
                    if (HoldsBothSides(t, LegRx)) {
                        continue;
                    }
                    p = Side(t, n) ? Part.LegL : Part.LegR;
                } else if (HeadRx.IsMatch(n)) {
                    p = Part.Head;
                } else if (SpineRx.IsMatch(n)) {
                    p = Part.Spine;
                }
                if (p != Part.None) {
                    Add(t, p, -1);
                }
            }

            // Without any arm, legs marked "front"/"fore" are driven as arms.
            bool anyArm = false, anyFront = false;
            // Legs count only through the front/fore test.
            foreach (Bone b in bones) {
                if (b.part == Part.ArmL || b.part == Part.ArmR) {
                    anyArm = true;
                } else if (b.part == Part.LegL || b.part == Part.LegR) {
                    if (FrontRx.IsMatch(b.t.name)) {
                        anyFront = true;
                    }
                }
            }
            // A quadruped with "FrontLeg_L", "BackLeg_L" and no arm gets its front legs driven on
            // the arm tracks, and its back legs stay legs.
            if (!anyArm && anyFront) {
                foreach (Bone b in bones) {
                    if (b.part == Part.LegL || b.part == Part.LegR) {
                        if (FrontRx.IsMatch(b.t.name)) {
                            b.part = b.part == Part.LegL ? Part.ArmL : Part.ArmR;
                        }
                    }
                }
            }

            // GeometricPass only adds transforms not yet classified, so name rules take priority.
            // It still records bind poses for every bound bone, named ones included.
            GeometricPass();
            // Runs before depths are computed, so once a limb's top bone is removed, the kept bone
            // beneath it gets depth 0 and becomes the driven one.
            RerootDetachedLimbs();

            // depth within part
            foreach (Bone b in bones) {
                // Bones added with a depth already set keep it. The rest count their ancestors of
                // the same part up to the root. UpperArm_L > LowerArm_L > Hand_L gives 0, 1 and 2,
                // and unclassified transforms in between do not count.
                if (b.depth >= 0) {
                    continue;
                }
                int d = 0;
                for (Transform p = b.t.parent; p != null && p != root; p = p.parent) {
                    Bone other = Find(p);
                    if (other != null && other.part == b.part) {
                        d++;
                    }
                }
                b.depth = d;
            }
            // End effectors, plus a joint bone in between for two-bone IK. The end of a limb is
            // the point farthest from its root among its child transforms and mesh bounds
            // corners; bones under a held prop are skipped. A path through a joint bone counts
            // by its two segments, and of equal reaches the more balanced one wins.
            foreach (Bone b in bones) {
                // Only the driven top bone of each limb gets an end point.
                if (b.depth != 0 || !IsLimb(b.part)) {
                    continue;
                }
                Vector3 rootPos = b.t.position;
                List<Bone> joints = new List<Bone>();
                foreach (Bone c in bones) {
                    // Joint candidates are deeper bones of the same limb. HasMeshOutside keeps
                    // only those whose subtree leaves some of the limb's mesh outside, or limbs
                    // with no mesh at all, so a candidate holding every mesh of the limb is never
                    // a joint.
                    if (c != b && c.part == b.part && c.t.IsChildOf(b.t) && HasMeshOutside(b.t, c.t)) {
                        joints.Add(c);
                    }
                }
                // Ends closer than 2% of the model height never qualify: 0.036 m for a 1.8 m
                // model.
                float best = 0.02f * scale;
                float bestBalance = float.MaxValue;
                // Local function that updates best, bestBalance and the bone's end and joint
                // through the closure, for straight reach first and then for each joint path.
                void Consider(Transform endT, Vector3 endLocal) {
                    Vector3 p = endT.TransformPoint(endLocal);
                    float reach = Vector3.Distance(p, rootPos);
                    // Straight reach must beat the best by 0.0001 m, so near ties keep the point
                    // found first, and a new winner clears the joint.
                    if (reach > best + 0.0001f) {
                        best = reach;
                        bestBalance = float.MaxValue;
                        b.endT = endT;
                        b.endLocal = endLocal;
                        b.joint = null;
                    }
                    foreach (Bone c in joints) {
                        if (endT == c.t || !endT.IsChildOf(c.t)) {
                            continue;
                        }
                        float seg1 = Vector3.Distance(c.t.position, rootPos);
                        float seg2 = Vector3.Distance(p, c.t.position);
                        float tip = seg1 + seg2;
                        // a joint that leaves either segment under 15% of the chain is no joint
                        if (seg1 < 0.15f * tip || seg2 < 0.15f * tip) {
                            continue;
                        }
                        float balance = Mathf.Abs(seg1 - seg2);
                        // A longer two-segment path always wins. An equal one wins only when more
                        // balanced: segments 0.5 + 0.5 beat 0.3 + 0.7 at the same total of 1.0.
                        if (tip > best + 0.0001f || (Mathf.Abs(tip - best) <= 0.0001f && balance < bestBalance)) {
                            best = tip;
                            bestBalance = balance;
                            b.endT = endT;
                            b.endLocal = endLocal;
                            b.joint = c;
                        }
                    }
                }
                // Cleared before the search so a bone that finds nothing is left with no end
                // instead of an earlier one.
                b.endT = null;
                b.joint = null;
                foreach (Transform t in b.t.GetComponentsInChildren<Transform>(false)) {
                    if (t == b.t || HardSkipRx.IsMatch(t.name) || SkipRx.IsMatch(t.name) || UnderHeld(t, b.t)) {
                        continue;
                    }
                    Consider(t, Vector3.zero);
                }
                foreach (MeshFilter mesh in b.t.GetComponentsInChildren<MeshFilter>(false)) {
                    if (mesh.sharedMesh == null) {
                        continue;
                    }
                    Renderer r = mesh.GetComponent<Renderer>();
                    // Besides skip names and held props, meshes whose transform name contains
                    // "map" are left out of the reach search.
                    if (r == null || !r.enabled || SkipRx.IsMatch(mesh.transform.name) || HardSkipRx.IsMatch(mesh.transform.name) || mesh.transform.name.IndexOf("map", System.StringComparison.OrdinalIgnoreCase) >= 0 || UnderHeld(mesh.transform, b.t)) {
                        continue;
                    }
                    Bounds mb = mesh.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++) {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i runs over the 8
                        // corners of the mesh's local bounds. i = 5 (binary 101) gives +x, −y, +z.
                        Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1));
                        Consider(mesh.transform, corner);
                    }
                }
                // A limb left with no end is not aimed in LateUpdate and plays no part in the
                // floor.
                b.end = b.endT;
                if (b.endT == null) {
                    continue;
                }
                // The joint is the shallowest joint bone on the way to the end that splits the
                // chain into two real segments.
                Vector3 restEnd = EndPos(b);
                Bone shallowest = null;
                int shallowestDepth = int.MaxValue;
                // This pick replaces the joint chosen in Consider: the qualifying joint nearest
                // the hierarchy's top wins, not the most balanced.
                foreach (Bone c in joints) {
                    if (b.endT == c.t || !b.endT.IsChildOf(c.t)) {
                        continue;
                    }
                    float seg1 = Vector3.Distance(c.t.position, rootPos);
                    float seg2 = Vector3.Distance(restEnd, c.t.position);
                    float tip = seg1 + seg2;
                    // Same 15% rule as in Consider. With segments 0.1 and 0.9, 0.1 is under 0.15
                    // of 1.0 and the candidate is dropped.
                    if (seg1 < 0.15f * tip || seg2 < 0.15f * tip) {
                        continue;
                    }
                    int depth = HierarchyDepth(c.t);
                    if (depth < shallowestDepth) {
                        shallowestDepth = depth;
                        shallowest = c;
                    }
                }
                b.joint = shallowest;
                // A leg whose end sits well above its root in the prefab pose is re-measured from
                // its highest point and treated as a planted foot.
                if ((b.part == Part.LegL || b.part == Part.LegR) && b.endT != null) {
                    // PrefabTwin returns the live transform when no prefab asset was found, so the
                    // test then runs on the current pose.
                    Vector3 p0 = PrefabTwin(b.t).position;
                    Vector3 f0 = PrefabTwin(b.endT).TransformPoint(b.endLocal);
                    float leg = Vector3.Distance(f0, p0);
                    // For a leg 1.0 m from root to end, an end more than 0.2 m above the root
                    // counts as raised.
                    if (f0.y > p0.y + 0.2f * leg) {
                        Transform highest = null;
                        float bestHeight = float.NegativeInfinity;
                        // The highest descendant transform in the prefab pose, using the same
                        // exclusions as the reach search.
                        foreach (Transform t in b.t.GetComponentsInChildren<Transform>(false)) {
                            if (t == b.t || HardSkipRx.IsMatch(t.name) || SkipRx.IsMatch(t.name) || UnderHeld(t, b.t)) {
                                continue;
                            }
                            float height = PrefabTwin(t).position.y - p0.y;
                            if (height > bestHeight) {
                                bestHeight = height;
                                highest = t;
                            }
                        }
                        float vertHeight = float.NegativeInfinity;
                        Transform vert = null;
                        Vector3 vertCorner = Vector3.zero;
                        // The highest mesh bounds corner in the prefab pose, found separately so a
                        // tall mesh can beat the transforms.
                        foreach (MeshFilter mesh in b.t.GetComponentsInChildren<MeshFilter>(false)) {
                            if (mesh.sharedMesh == null || UnderHeld(mesh.transform, b.t)) {
                                continue;
                            }
                            Renderer r = mesh.GetComponent<Renderer>();
                            if (r == null || !r.enabled || HardSkipRx.IsMatch(mesh.transform.name) || SkipRx.IsMatch(mesh.transform.name)) {
                                continue;
                            }
                            Bounds mb = mesh.sharedMesh.bounds;
                            Transform tw = PrefabTwin(mesh.transform);
                            for (int i = 0; i < 8; i++) {
                                Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1));
                                float height = tw.TransformPoint(corner).y - p0.y;
                                if (height > vertHeight) {
                                    vertHeight = height;
                                    vert = mesh.transform;
                                    vertCorner = corner;
                                }
                            }
                        }
                        // The transform wins unless a mesh corner is clearly higher. With the
                        // transform 0.5 m up and a corner 0.7 m up, 0.5 ≥ 0.42 and the transform
                        // is used. Either must be over 0.01 m above the root, and if neither is,
                        // the earlier end stays.
                        if (highest != null && (vert == null || bestHeight >= 0.6f * vertHeight) && bestHeight > 0.01f) {
                            b.endT = highest;
                            b.endLocal = Vector3.zero;
                        } else if (vert != null && vertHeight > 0.01f) {
                            b.endT = vert;
                            b.endLocal = vertCorner;
                        }
                        b.end = b.endT;
                        // The leg is planted even when the end was not replaced. The joint is
                        // cleared so no two-bone IK runs, and hasPos lets the root's position be
                        // captured and shifted.
                        b.planted = true;
                        b.joint = null;
                        b.hasPos = true;
                    }
                }
            }

            // Only for enemies, where spine bones may not contain the limbs and head.
            if (enemy != null) {
                PromoteBodyRoot();
            }

            // Parents before children, which LateUpdate's world-space writes rely on.
            bones.Sort((a, b) => HierarchyDepth(a.t).CompareTo(HierarchyDepth(b.t)));

            bool anyLimb = false;
            foreach (Bone b in bones) {
                // Counts every limb bone, not only driven ones, so one limb bone at any depth
                // rules out the fallback body.
                if (b.part == Part.ArmL || b.part == Part.ArmR || b.part == Part.LegL || b.part == Part.LegR) {
                    anyLimb = true;
                }
            }
            if (!anyLimb) {
                // No limbs at all: the body is the child of the root with the most visible
                // meshes, animated subtrees first; failing that the root itself, unless it
                // carries the rigidbody.
                Transform candidate = null;
                int best = 0;
                foreach (Transform c in root) {
                    if (c.GetComponent<Rigidbody>() != null) {
                        continue;
                    }
                    int n = 0;
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>()) {
                        if (r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)) {
                            n++;
                        }
                    }
                    if (n == 0) {
                        continue;
                    }
                    // An animated subtree outweighs a bigger static child.
                    if (c.GetComponentInChildren<Animator>(true) != null
                            || c.GetComponentInChildren<UnityEngine.Animation>(true) != null) {
                        // A child with 3 meshes and an Animator scores 1003 and beats a static
                        // child with 50 meshes.
                        n += 1000;
                    }
                    if (n > best) {
                        best = n;
                        candidate = c;
                    }
                }
                // The root serves only when it has no Rigidbody of its own.
                if (candidate == null && root.GetComponent<Rigidbody>() == null) {
                    candidate = root;
                }
                if (candidate != null) {
                    // hasPos is set so the body's position is captured and bobbed along with its
                    // rotation.
                    fallbackBody = new Bone { t = candidate, part = Part.Spine, depth = 0, hasPos = true };
                    if (Find(candidate) == null) {
                        bones.Add(fallbackBody);
                    }
                }
            }

            // Start positions for the movement report.
            if (Plugin.DebugLogBones.Value) {
                // Every transform's local position now, for the report LateUpdate writes after 2.5
                // s.
                startLocalPos.Clear();
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
                    startLocalPos[t] = t.localPosition;
                }
            }

            // Rest pose from the prefab, when no bind pose was captured.
            prefabRest.Clear();
            // Only when no bind pose was captured, so the prefab rotations and the bind poses
            // never both drive the reset.
            if (enemy != null && Plugin.RigidRestPose.Value && bindCount == 0) {
                CollectPrefabRest();
            }

            // Attachments named by the enemy's override follow their anchor bone at the offset
            // they have now.
            attachments.Clear();
            // A piece that is its anchor, or already sits under it, would move with it anyway and
            // is skipped.
            if (ov != null && ov.Attach.Count > 0) {
                foreach (Transform piece in root.GetComponentsInChildren<Transform>(true)) {
                    string anchorName = ov.AnchorFor(piece.name);
                    if (anchorName == null) {
                        continue;
                    }
                    Transform anchor = EnemyOverrides.FindNamed(root, anchorName);
                    if (anchor == null || anchor == piece || piece.IsChildOf(anchor)) {
                        continue;
                    }
                    // localPos and localRot are the piece's world pose in the anchor's frame now,
                    // which LateUpdate reapplies after the anchor moves.
                    attachments.Add(new Attachment {
                        piece = piece,
                        anchor = anchor,
                        localPos = anchor.InverseTransformPoint(piece.position),
                        localRot = Quaternion.Inverse(anchor.rotation) * piece.rotation,
                        basePos = piece.localPosition,
                        baseRot = piece.localRotation,
                    });
                }
            }

            if (Plugin.DebugLogBones.Value) {
                // Debug label: the enemy's name with its override key, "player", or the root's
                // name.
                string what = enemy != null ? (enemy.EnemyParent?.enemyName ?? enemy.name) : (player != null ? "player" : root.name);
                if (enemy != null) {
                    what += " [" + EnemyOverrides.Key(enemy) + (ov != null ? ", override" : "") + "] root=" + root.name;
                }
                Plugin.Log.LogDebug($"[Dance] {what}: {bones.Count} bones, limbs={anyLimb}, height={scale:F2}");
                foreach (Bone b in bones) {
                    string why = b.depth != 0 || !IsLimb(b.part) ? "" : (b.endT == null ? "  NO END" : "  end=" + b.endT.name + (b.joint != null ? " joint=" + b.joint.t.name : "") + (b.planted ? " PLANTED" : ""));
                    Plugin.Log.LogDebug($"[Dance]   {b.part} d{b.depth}  {Path(b.t)}{why}");
                }
            }
        }

        // Bind-pose pass: bones whose chain leaves the body axis become limbs (arms above the
        // pelvis, legs below), on-axis bones high up become head or spine, and every bound bone
        // records its bind pose for the rest-pose reset.
        private void GeometricPass() {
            // Inactive skinned meshes are included, so a hidden body mesh can still yield bind
            // poses.
            foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (smr.sharedMesh == null || smr.bones == null) {
                    continue;
                }
                // Bind poses map mesh space to bone space. Their inverse is the bone's matrix in
                // mesh space, and column 3 is its position.
                Matrix4x4[] bp = smr.sharedMesh.bindposes;
                Transform[] bt = smr.bones;
                int n = Mathf.Min(bp.Length, bt.Length);
                // Meshes with fewer than 4 bound bones are too small to show a body shape and are
                // skipped.
                if (n < 4) {
                    continue;
                }
                var rest = new Dictionary<Transform, Vector3>();
                var restMat = new Dictionary<Transform, Matrix4x4>();
                float minY = float.PositiveInfinity;
                float maxY = float.NegativeInfinity;
                float sumX = 0f;
                for (int i = 0; i < n; i++) {
                    // A bone bound twice keeps its first bind pose.
                    if (bt[i] == null || rest.ContainsKey(bt[i])) {
                        continue;
                    }
                    Matrix4x4 inv = bp[i].inverse;
                    Vector3 p = inv.GetColumn(3);
                    rest[bt[i]] = p;
                    restMat[bt[i]] = inv;
                    minY = Mathf.Min(minY, p.y);
                    maxY = Mathf.Max(maxY, p.y);
                    sumX += p.x;
                }
                float height = maxY - minY;
                // Fewer than 4 distinct bones, or a flat skeleton with no height, gives nothing to
                // measure.
                if (rest.Count < 4 || height <= 0.001f) {
                    continue;
                }
                // The body axis is the mean x of all bones, and bones within 3% of the height from
                // it count as on-axis: 0.06 for a 2.0 height.
                float axisX = sumX / rest.Count;
                float axisTol = 0.03f * height;

                // The pelvis height: the mean of the on-axis bones, else mid-height.
                float pelvisY = 0f;
                int pelvisCount = 0;
                foreach (KeyValuePair<Transform, Vector3> kv in rest) {
                    if (Mathf.Abs(kv.Value.x - axisX) <= axisTol) {
                        pelvisY += kv.Value.y;
                        pelvisCount++;
                    }
                }
                // With on-axis bones at y 0.9, 1.2 and 1.5 the pelvis is 1.2. With none, it is
                // mid-height.
                float pelvis = pelvisCount > 0 ? pelvisY / pelvisCount : minY + 0.5f * height;

                foreach (KeyValuePair<Transform, Vector3> kv in rest) {
                    Transform t = kv.Key;
                    // Bones already classified, and physics-driven ones, are not reclassified.
                    if (t == root || Already(t) || t.GetComponent<Rigidbody>() != null || t.GetComponent<Joint>() != null) {
                        continue;
                    }
                    if (t.name.IndexOf("armature", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                        continue;
                    }

                    // the topmost off-axis bone of the chain from this bone up
                    Transform top = null;
                    // The walk goes up only while ancestors stay bound and keeps overwriting top,
                    // so top ends as the highest off-axis ancestor.
                    for (Transform p = t; p != null && rest.ContainsKey(p); p = p.parent) {
                        if (Mathf.Abs(rest[p].x - axisX) > axisTol) {
                            top = p;
                        }
                    }
                    Part part;
                    if (top == null) {
                        float y = kv.Value.y;
                        // On-axis bones in the top 20% of the height are head. Any off-axis bone
                        // below makes the bone spine instead, as a chest carrying arms would be.
                        if (y > minY + 0.8f * height) {
                            // with off-axis bones below it, a high bone is the upper spine
                            bool offAxisBelow = false;
                            foreach (Transform sub in t.GetComponentsInChildren<Transform>(true)) {
                                if (sub != t && rest.TryGetValue(sub, out Vector3 sp) && Mathf.Abs(sp.x - axisX) > axisTol) {
                                    offAxisBelow = true;
                                    break;
                                }
                            }
                            part = offAxisBelow ? Part.Spine : Part.Head;
                        } else if (y > minY + 0.25f * height) {
                            part = Part.Spine;
                        } else {
                            continue;
                        }
                    } else {
                        // Side comes from the sign against the axis in the mesh's bind space, and
                        // height against the pelvis picks arm or leg. A top at x −0.3 and y 1.4,
                        // with axis 0 and pelvis 1.2, gives ArmL.
                        bool left = rest[top].x < axisX;
                        part = rest[top].y > pelvis ? (left ? Part.ArmL : Part.ArmR) : (left ? Part.LegL : Part.LegR);
                    }
                    Add(t, part, -1);
                }

                Matrix4x4 meshToWorld = smr.transform.localToWorldMatrix;
                foreach (KeyValuePair<Transform, Matrix4x4> kv in restMat) {
                    Transform t = kv.Key;
                    if (t == root || t.parent == null || t.GetComponent<Rigidbody>() != null || t.GetComponent<Joint>() != null) {
                        continue;
                    }
                    // Bound bones that no rule classified still get a record, with Part None and
                    // depth 0, so they can be reset to their bind pose.
                    Bone bone = Find(t);
                    if (bone == null) {
                        bone = new Bone { t = t, part = Part.None, depth = 0 };
                        bones.Add(bone);
                    }
                    bool parentBound = restMat.TryGetValue(t.parent, out Matrix4x4 parentMat);
                    // With a bound parent, the local pose is the parent's inverse bind times this
                    // one. Otherwise the mesh's current world matrix places the bind in the
                    // parent's current frame.
                    Matrix4x4 local = parentBound ? parentMat.inverse * kv.Value : t.parent.worldToLocalMatrix * meshToWorld * kv.Value;
                    Vector3 pos = local.GetColumn(3);
                    Quaternion rot = local.rotation;
                    // The bind is dropped when it is non-finite, near singular, or mirrored by a
                    // negative determinant, which a position and rotation cannot express.
                    if (!Finite(pos) || !Finite(rot) || Mathf.Abs(local.determinant) < 1e-9f || local.determinant < 0f) {
                        if (Plugin.DebugLogBones.Value) {
                            Plugin.Log.LogWarning($"[Dance] no usable bind pose for {t.name} (det {local.determinant:G3})");
                        }
                    } else {
                        bone.bindPos = pos;
                        bone.bindRot = Quaternion.Normalize(rot);
                        bone.hasBind = true;
                        bone.hasPos = true;
                        // Only bones whose parent is not bound keep the mesh-space matrix, because
                        // their local bind depends on where the parent and mesh are and is
                        // recomputed each frame.
                        if (!parentBound) {
                            bone.bindMeshRoot = smr.transform;
                            bone.bindWorld = kv.Value;
                        }
                        bindCount++;
                    }
                }
            }
        }

        // --- geometry helpers -------------------------------------------------------------------

        private static bool IsLimb(Part p) {
            return p == Part.ArmL || p == Part.ArmR || p == Part.LegL || p == Part.LegR;
        }

        /// <summary>
        /// World position of the limb's end point.
        /// </summary>
        private static Vector3 EndPos(Bone b) {
            return b.endT.TransformPoint(b.endLocal);
        }

        // Where we ask "where is this foot" — the root for planted feet, the tip otherwise.
        private static Vector3 FootPos(Bone b) {
            return b.planted ? b.t.position : EndPos(b);
        }

        // Two-bone IK: places the joint on the pole side so the tip reaches reach * chain length
        // along dir, then turns the joint so the end points at the tip. A chain with a very short
        // segment is simply aimed along dir. blend weighs both rotations.
        private static Vector3 TwoBone(Bone root, Vector3 dir, float reach, Vector3 pole, float blend, Vector3 up, Vector3 fwd) {
            Vector3 a = root.t.position;
            Vector3 b = root.joint.t.position;
            Vector3 c = EndPos(root);
            float l1 = Vector3.Distance(b, a);
            float l2 = Vector3.Distance(c, b);
            float total = l1 + l2;
            // With l1 = 0.02 and l2 = 0.98, 0.02 is under 0.05 of 1.0, so the whole limb is just
            // turned toward dir.
            if (l1 < 0.05f * total || l2 < 0.05f * total) {
                Vector3 aimed = c - a;
                if (aimed.sqrMagnitude > 1e-8f) {
                    root.t.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(aimed.normalized, dir), blend) * root.t.rotation;
                }
                return a + dir * total;
            }
            // The distance is kept strictly between |l1 − l2| and l1 + l2 so the triangle can be
            // solved. With l1 0.5, l2 0.4 and reach 1.2, 1.08 becomes 0.8999.
            float dist = Mathf.Clamp(reach * total, Mathf.Abs(l1 - l2) + 1e-4f, total - 1e-4f);
            Vector3 tip = a + dir * dist;
            // Equals dir normalised, since dist is at least 1e-4.
            Vector3 planeN = (tip - a) / dist;
            // The pole is projected onto the plane across the root-to-tip line. When it is
            // parallel to that line, up and then forward are crossed with it instead.
            Vector3 p = pole - Vector3.Dot(pole, planeN) * planeN;
            if (p.sqrMagnitude < 1e-6f) {
                p = Vector3.Cross(planeN, up);
            }
            if (p.sqrMagnitude < 1e-6f) {
                p = Vector3.Cross(planeN, fwd);
            }
            p.Normalize();
            // Law of cosines for the angle at the root. With l1 = l2 = 0.5 and dist 0.6, cos is
            // 0.6 and sin 0.8, so the joint sits 0.3 along the line and 0.4 toward the pole.
            float cosAngle = Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f);
            float sinAngle = Mathf.Sqrt(1f - cosAngle * cosAngle);
            Vector3 j = a + planeN * (l1 * cosAngle) + p * (l1 * sinAngle);
            // Turns the upper segment from its current direction onto the solved joint position,
            // in world space, before the lower segment is handled.
            Quaternion q = Quaternion.FromToRotation(b - a, j - a);
            root.t.rotation = Quaternion.Slerp(Quaternion.identity, q, blend) * root.t.rotation;
            // the joint moved with the root: turn it so the end points at the tip
            Vector3 bp = root.joint.t.position;
            Quaternion r = Quaternion.FromToRotation(EndPos(root) - bp, tip - bp);
            root.joint.t.rotation = Quaternion.Slerp(Quaternion.identity, r, blend) * root.joint.t.rotation;
            return tip;
        }

        private static bool Finite(Vector3 v) {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        private static bool Finite(Quaternion q) {
            // Rejects NaN components and near-zero length, which would give a useless rotation
            // once normalised.
            return !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w)
                && Mathf.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w) > 1e-6f;
        }

        // The model's own visible bounds, for the bad-pose detector: particle FX, trails and
        // line renderers are excluded for the same reason the starting scale excludes them.
        private Bounds VisibleBounds() {
            // With no qualifying renderer the result is a zero-size box at the root. The reset
            // check then sees a height ratio of 0 and rejects the reset.
            Bounds b = new Bounds(root.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>()) {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !r.enabled) {
                    continue;
                }
                if (!any) {
                    b = r.bounds;
                    any = true;
                } else {
                    b.Encapsulate(r.bounds);
                }
            }
            return b;
        }

        /// <summary>
        /// The number of ancestors: a scene root is 0.
        /// </summary>
        private static int HierarchyDepth(Transform t) {
            int d = 0;
            while (t != null && t.parent != null) {
                d++;
                t = t.parent;
            }
            return d;
        }

        // The descendant farthest from t, skipping helper transforms.
        private static Transform Farthest(Transform t) {
            Transform best = null;
            float bestDist = 0f;
            Vector3 origin = t.position;
            foreach (Transform c in t.GetComponentsInChildren<Transform>(false)) {
                if (c == t || HardSkipRx.IsMatch(c.name) || SkipRx.IsMatch(c.name)) {
                    continue;
                }
                float d = Vector3.Distance(c.position, origin);
                if (d > bestDist) {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// The first classification of a transform wins. Only spine bones start with position
        /// driving.
        /// </summary>
        private void Add(Transform t, Part part, int depth) {
            if (Already(t)) {
                return;
            }
            bones.Add(new Bone { t = t, part = part, depth = depth, hasPos = part == Part.Spine });
        }

        private bool Already(Transform t) {
            return Find(t) != null;
        }

        /// <summary>
        /// Linear scan, so the many Find and Already calls make discovery quadratic in the bone
        /// count.
        /// </summary>
        private Bone Find(Transform t) {
            foreach (Bone b in bones) {
                if (b.t == t) {
                    return b;
                }
            }
            return null;
        }

        // A bone with limbs of both sides below it is a shared parent, not one limb.
        private static bool HoldsBothSides(Transform t, Regex limb) {
            bool left = false;
            bool right = false;
            foreach (Transform c in t.GetComponentsInChildren<Transform>(false)) {
                if (c == t || !limb.IsMatch(c.name)) {
                    continue;
                }
                if (LeftRx.IsMatch(c.name)) {
                    left = true;
                }
                if (RightRx.IsMatch(c.name)) {
                    right = true;
                }
                if (left && right) {
                    return true;
                }
            }
            return false;
        }

        // True for the left side: by name when it says so, else by position in the root's frame.
        private bool Side(Transform t, string name) {
            bool left = LeftRx.IsMatch(name);
            bool right = RightRx.IsMatch(name);
            if (left && !right) {
                return true;
            }
            if (right && !left) {
                return false;
            }
            // Name tokens decide first. A name with both or neither token is placed by position:
            // local x below 0 in the root's frame is left.
            return root.InverseTransformPoint(t.position).x < 0f;
        }

        /// <summary>
        /// At most 12 ancestors are prefixed, which keeps debug lines bounded on deep rigs.
        /// </summary>
        private static string Path(Transform t) {
            string path = t.name;
            int steps = 0;
            while (t.parent != null && steps++ < 12) {
                t = t.parent;
                path = t.name + "/" + path;
            }
            return path;
        }

        // A limb whose first mesh sits far from its root bone is re-rooted: the root bone is
        // dropped when a deeper bone of the same limb has mesh close to it.
        private void RerootDetachedLimbs() {
            // Mesh distances are measured on the prefab twin when one is found, else on the live
            // transform.
            Transform prefabRoot = enemy != null ? FindPrefabRoot() : null;
            Transform InPrefab(Transform t) {
                if (prefabRoot == null) {
                    return t;
                }
                Transform o = Twin(root, t, prefabRoot);
                return o != null ? o : t;
            }
            var tops = new List<Bone>();
            // Tops are limb bones with no ancestor of the same part.
            foreach (Bone b in bones) {
                if (!IsLimb(b.part)) {
                    continue;
                }
                bool sub = false;
                for (Transform p = b.t.parent; p != null && p != root; p = p.parent) {
                    Bone other = Find(p);
                    if (other != null && other.part == b.part) {
                        sub = true;
                        break;
                    }
                }
                if (!sub) {
                    tops.Add(b);
                }
            }
            foreach (Bone top in tops) {
                Transform topNode = InPrefab(top.t);
                List<Vector3> mine = MeshCorners(topNode);
                if (mine.Count == 0) {
                    continue;
                }
                // Reach is the farthest mesh corner under the top, so it spans the whole limb.
                float reach = 0f;
                foreach (Vector3 c in mine) {
                    reach = Mathf.Max(reach, Vector3.Distance(c, topNode.position));
                }
                // The nearest mesh to the top is taken from the shallowest visible mesh node,
                // using only that node's own meshes.
                Transform first = FirstMeshNode(topNode);
                if (first == null) {
                    continue;
                }
                float nearest = float.MaxValue;
                foreach (Vector3 c in MeshCorners(first, true)) {
                    nearest = Mathf.Min(nearest, Vector3.Distance(c, topNode.position));
                }
                // With reach 1.0, a first mesh 0.2 away is attached and the limb is kept. At 0.4
                // (over 0.25) the limb counts as detached from its mesh.
                if (reach < 1e-4f || nearest <= 0.25f * reach) {
                    continue;
                }
                Bone shallower = null;
                int shallowestDepth = int.MaxValue;
                // The replacement is the shallowest deeper bone of the same limb whose own meshes
                // come within 25% of reach of it. Without one, the top stays.
                foreach (Bone cand in bones) {
                    if (cand == top || cand.part != top.part || !cand.t.IsChildOf(top.t)) {
                        continue;
                    }
                    Transform candNode = InPrefab(cand.t);
                    List<Vector3> theirs = MeshCorners(candNode);
                    if (theirs.Count == 0) {
                        continue;
                    }
                    float near = float.MaxValue;
                    foreach (Vector3 c in theirs) {
                        near = Mathf.Min(near, Vector3.Distance(c, candNode.position));
                    }
                    if (near > 0.25f * reach) {
                        continue;
                    }
                    int d = HierarchyDepth(cand.t);
                    if (d < shallowestDepth) {
                        shallowestDepth = d;
                        shallower = cand;
                    }
                }
                if (shallower != null) {
                    // Only the top is removed. Depths computed afterwards make the next bone of
                    // the limb the driven one.
                    bones.Remove(top);
                    if (Plugin.DebugLogBones.Value) {
                        Plugin.Log.LogInfo($"[Dance] limb re-rooted: {top.t.name} is {nearest:F2} m from its mesh, driving {shallower.t.name} instead");
                    }
                }
            }
        }

        // When the head or a limb lies outside every spine bone, the common ancestor of all of
        // them becomes the driven body root and the spine bones below it are no longer driven.
        private void PromoteBodyRoot() {
            var spines = new List<Bone>();
            var followers = new List<Bone>();
            foreach (Bone b in bones) {
                if (b.depth != 0 || b.t == null) {
                    continue;
                }
                if (b.part == Part.Spine) {
                    spines.Add(b);
                } else if (b.part == Part.Head || (IsLimb(b.part) && b.endT != null && b.endT != b.t)) {
                    followers.Add(b);
                }
            }
            if (spines.Count == 0 || followers.Count == 0) {
                return;
            }
            bool outside = false;
            // The spine contains a follower when any spine bone is its ancestor. A single follower
            // outside every spine bone triggers promotion.
            foreach (Bone f in followers) {
                bool within = false;
                foreach (Bone s in spines) {
                    if (f.t.IsChildOf(s.t)) {
                        within = true;
                        break;
                    }
                }
                if (!within) {
                    outside = true;
                    break;
                }
            }
            if (!outside) {
                return;
            }
            // Folds all spines and followers into their deepest shared ancestor.
            Transform promoted = spines[0].t;
            foreach (Bone s in spines) {
                promoted = CommonAncestor(promoted, s.t);
            }
            foreach (Bone f in followers) {
                promoted = CommonAncestor(promoted, f.t);
            }
            // Gives up when the shared ancestor lies outside this model or carries a Rigidbody.
            if (promoted == null || (promoted != root && !promoted.IsChildOf(root)) || promoted.GetComponent<Rigidbody>() != null) {
                return;
            }
            // The old spine bones stay listed at depth 1, so they are still reset to base each
            // frame but receive no torso motion and no floor shift.
            foreach (Bone s in spines) {
                s.depth = 1;
            }
            // An existing record for the ancestor is turned into the driven spine, whatever part
            // it had.
            Bone existing = Find(promoted);
            if (existing != null) {
                existing.part = Part.Spine;
                existing.depth = 0;
                existing.hasPos = true;
            } else {
                bones.Add(new Bone { t = promoted, part = Part.Spine, depth = 0,
                    hasPos = true });
            }
            if (Plugin.DebugLogBones.Value) {
                Plugin.Log.LogDebug($"[Dance] body root promoted to {promoted.name} (limbs or head were outside the spine)");
            }
        }

        // The same transform in the prefab asset, or t itself when there is none.
        private Transform PrefabTwin(Transform t) {
            if (t == null || enemy == null) {
                return t;
            }
            Transform prefabRoot = FindPrefabRoot();
            if (prefabRoot == null) {
                return t;
            }
            Transform twin = Twin(root, t, prefabRoot);
            return twin != null ? twin : t;
        }

        // True when t hangs under a held prop somewhere below limb.
        private static bool UnderHeld(Transform t, Transform limb) {
            // Checks t and its ancestors up to, but not including, limb, so a prop name on the
            // limb bone itself does not count.
            for (Transform p = t; p != null && p != limb; p = p.parent) {
                if (HeldRx.IsMatch(p.name)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The visible, non-skipped mesh node nearest the top of the hierarchy. On equal depth the
        /// first one found is kept.
        /// </summary>
        private static Transform FirstMeshNode(Transform t) {
            Transform best = null;
            int bestDepth = int.MaxValue;
            foreach (MeshFilter m in t.GetComponentsInChildren<MeshFilter>(false)) {
                if (m.sharedMesh == null) {
                    continue;
                }
                Renderer r = m.GetComponent<Renderer>();
                if (r == null || !r.enabled || HardSkipRx.IsMatch(m.transform.name) || SkipRx.IsMatch(m.transform.name) || UnderHeld(m.transform, t)) {
                    continue;
                }
                int d = HierarchyDepth(m.transform);
                if (d < bestDepth) {
                    bestDepth = d;
                    best = m.transform;
                }
            }
            return best;
        }

        // World-space bounds corners of the visible meshes under t (or on t alone).
        private static List<Vector3> MeshCorners(Transform t, bool selfOnly = false) {
            var pts = new List<Vector3>();
            foreach (MeshFilter m in t.GetComponentsInChildren<MeshFilter>(false)) {
                // With selfOnly, only meshes on t itself are measured, not those of its children.
                if (selfOnly && m.transform != t) {
                    continue;
                }
                if (m.sharedMesh == null || UnderHeld(m.transform, t)) {
                    continue;
                }
                Renderer r = m.GetComponent<Renderer>();
                if (r == null || !r.enabled || HardSkipRx.IsMatch(m.transform.name) || SkipRx.IsMatch(m.transform.name)) {
                    continue;
                }
                Bounds b = m.sharedMesh.bounds;
                for (int i = 0; i < 8; i++) {
                    pts.Add(m.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1))));
                }
            }
            return pts;
        }

        // True when the limb has a visible mesh outside the joint's subtree, or no mesh at all.
        private static bool HasMeshOutside(Transform limb, Transform joint) {
            bool any = false;
            // With meshes Upper (outside the joint) and Lower (under it), the answer is true. With
            // only Lower, false. With no mesh at all, true.
            foreach (Renderer r in limb.GetComponentsInChildren<Renderer>(false)) {
                if (!r.enabled || !(r is MeshRenderer || r is SkinnedMeshRenderer)) {
                    continue;
                }
                any = true;
                if (!r.transform.IsChildOf(joint)) {
                    return true;
                }
            }
            return !any;
        }

        /// <summary>
        /// Unity's IsChildOf is true for the transform itself, so a is returned when b is under it.
        /// Separate hierarchies give null.
        /// </summary>
        private static Transform CommonAncestor(Transform a, Transform b) {
            for (Transform p = a; p != null; p = p.parent) {
                if (b.IsChildOf(p)) {
                    return p;
                }
            }
            return null;
        }

        private void SetupAudio() {
            // Without a clip there is no music and loopLength keeps its default.
            if (Plugin.DanceClip == null) {
                return;
            }
            loopLength = Plugin.DanceClip.length;

            music = gameObject.AddComponent<AudioSource>();
            music.clip = Plugin.DanceClip;
            music.loop = true;
            // Fully 3D, with a logarithmic falloff between 2 and 30 units and no Doppler shift.
            music.spatialBlend = 1f;
            music.rolloffMode = AudioRolloffMode.Logarithmic;
            music.minDistance = 2f;
            music.maxDistance = 30f;
            music.dopplerLevel = 0f;
            music.volume = Mathf.Clamp01(Plugin.Volume.Value);
            music.playOnAwake = false;
            if (AudioManager.instance != null) {
                music.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
            // Starts the loop at the point matching the time already elapsed: 10 s into a 4 s loop
            // starts at 2 s. C#'s % keeps a negative sign, which the clamp turns into 0, and the
            // upper bound keeps the time below the clip length.
            float sync = (float)((DanceNet.Now - startTime) % loopLength);
            music.time = Mathf.Clamp(sync, 0f, loopLength - 0.01f);
            music.Play();
        }

        // --- per-frame animation ----------------------------------------------------------------

        private void LateUpdate() {
            if (!active) {
                return;
            }
            double elapsed = DanceNet.Now - startTime;
            // Runs before the end check, so the enemy hold is refreshed on the same timeline as
            // the dance.
            HoldEachFrame(elapsed);
            if (elapsed >= duration) {
                End();
                return;
            }

            // The clip's 55 frames of 21 channels span half a music loop; the offset setting
            // shifts it in quarters of that half.
            float half = loopLength / 2f;
            // The double modulo keeps negative times in range 0 to half. With half 2 s, zero
            // offset and 2.5 s elapsed, 0.5 / 2 × 55 = 13.75, so frames 13 and 14 blend at 0.75.
            // An offset of 1 shifts time by a quarter of half.
            float frame = (float)(((elapsed + Plugin.ClipOffsetBeats.Value * (half / 4f)) % half + half) % half / half) * 55f;
            // The % 55 keeps a frame value rounding up to 55 on the first frame, and wraps i1 from
            // 54 back to 0.
            int i0 = Mathf.FloorToInt(frame) % 55;
            int i1 = (i0 + 1) % 55;
            float t = frame - Mathf.Floor(frame);

            // Intensity up to 2 scales the body channels linearly. Limb blending is capped at 1,
            // so an intensity above 1 adds no extra limb swing.
            float intensity = Mathf.Clamp(Plugin.Intensity.Value, 0f, 2f);
            float weight = Mathf.Clamp01(intensity);

            Vector3 worldUp = Vector3.up;
            // Forward is flattened onto the ground plane. A model facing straight up or down falls
            // back to world forward.
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, worldUp);
            if (fwd.sqrMagnitude < 1e-4f) {
                fwd = Vector3.forward;
            }
            fwd.Normalize();
            // up × forward is the model's right, which becomes the pole for right limbs.
            Vector3 side = Vector3.Cross(worldUp, fwd);

            // Channel o of the current frame, blended with the next frame. Each frame holds 21
            // floats.
            float Ch(int o) {
                return Mathf.Lerp(DanceData.Frames[i0 * 21 + o], DanceData.Frames[i1 * 21 + o], t);
            }

            // A limb track's direction in the body's frame.
            Vector3 Dir(int o) {
                // Three consecutive channels give right, up and forward components. Channels 0–3,
                // 4–7, 8–11 and 12–15 are the right arm, left arm, right leg and left leg, with
                // the fourth of each the amount.
                return (side * Ch(o) + worldUp * Ch(o + 1) + fwd * Ch(o + 2)).normalized;
            }

            Vector3 armR = Dir(0); Vector3 armL = Dir(4);
            Vector3 legR = Dir(8); Vector3 legL = Dir(12);
            float armRAmt = Ch(3);
            float armLAmt = Ch(7);
            float legRAmt = Ch(11);
            float legLAmt = Ch(15);
            float yaw = Ch(16) * intensity;
            float roll = Ch(17) * intensity;
            float lift = Ch(18) * intensity;
            float runYaw = Ch(19) * intensity;
            float nod = Ch(20) * intensity;
            // Torso translations are in model heights: with scale 2 a channel value of 1 moves the
            // body 1.1 m.
            float translateScale = scale * 0.55f;

            // Everything this frame writes is composed from the base pose, never layered on
            // whatever is currently in the transforms.
            foreach (Bone b in bones) {
                if (b.t == null) {
                    continue;
                }
                // Capture runs before the reset so an outside animation's new pose becomes the
                // base, and never this driver's previous output.
                Capture(b);
                b.t.localRotation = b.baseRot;
                if (b.hasPos) {
                    b.t.localPosition = b.basePos;
                }
            }
            // The floor is measured on the base pose, before any reset or dance motion.
            float restFloor = LowestFoot();
            // While physics is frozen the floor measured on the first frame is held.
            if (enemy != null && Plugin.FreezePhysics.Value) {
                if (float.IsNaN(heldFloor)) {
                    heldFloor = restFloor;
                } else {
                    restFloor = heldFloor;
                }
            }
            // Rest pose before the dance: prefab rest rotations and bind poses replace the
            // animated pose.
            bool resetPose = enemy != null && Plugin.ResetEnemyPose.Value && resetAllowed && (bindCount > 0 || prefabRest.Count > 0);
            if (resetPose) {
                foreach (RestNode node in prefabRest) {
                    if (node.t != null) {
                        node.t.localRotation = node.rot;
                    }
                }
                foreach (Bone b in bones) {
                    if (b.t != null && b.hasBind) {
                        // Bones bound relative to the mesh get their local bind recomputed in the
                        // parent's current frame, so a moved mesh or parent does not throw the
                        // bone off.
                        if (b.bindMeshRoot != null && b.t.parent != null) {
                            Matrix4x4 m = b.t.parent.worldToLocalMatrix * b.bindMeshRoot.localToWorldMatrix * b.bindWorld;
                            Vector3 p = m.GetColumn(3);
                            Quaternion q = m.rotation;
                            if (Finite(p) && Finite(q)) {
                                b.bindPos = p;
                                b.bindRot = Quaternion.Normalize(q);
                            }
                        }
                        b.t.localRotation = b.bindRot;
                        b.t.localPosition = b.bindPos;
                    }
                }
            }

            // Paranoia check: if the reset rolled the model tiny or lost it, trust the plain animation.
            if (resetPose && !resetChecked) {
                resetChecked = true;
                Bounds now = VisibleBounds();
                // A 2 m rest height that shrinks to 0.5 m gives 0.25, under 0.33, so the reset is
                // rejected. So is a centre that drifts more than two model heights.
                float heightRatio = now.size.y / Mathf.Max(restBounds.size.y, 0.01f);
                float moved = Vector3.Distance(now.center, restBounds.center);
                bool bad = !Finite(now.center) || !Finite(now.size)
                    || heightRatio > 3f || heightRatio < 0.33f || moved > 2f * scale;
                string who = enemy.EnemyParent != null ? enemy.EnemyParent.enemyName : enemy.name;
                if (bad) {
                    resetAllowed = false;
                    Plugin.Log.LogWarning($"[Dance] {who}: rest pose reset rejected (height x{heightRatio:F2}, moved {moved:F2} m, {bindCount} bind bones, {prefabRest.Count} prefab nodes). Dancing on the animated pose instead.");
                    // Undoes this frame's reset at once: prefab nodes go back to their starting
                    // rotations and bones to their base.
                    foreach (RestNode node in prefabRest) {
                        if (node.t != null) {
                            node.t.localRotation = node.startRot;
                        }
                    }
                    foreach (Bone b in bones) {
                        if (b.t != null) {
                            b.t.localRotation = b.baseRot;
                            if (b.hasPos) {
                                b.t.localPosition = b.basePos;
                            }
                        }
                    }
                } else if (Plugin.DebugLogBones.Value) {
                    Plugin.Log.LogDebug($"[Dance] {who}: rest pose reset ok (height x{heightRatio:F2}, moved {moved:F2} m, {bindCount} bind bones, {prefabRest.Count} prefab nodes).");
                }
            }

            foreach (Bone b in bones) {
                if (b.t == null) {
                    continue;
                }
                bool arm = b.part == Part.ArmL || b.part == Part.ArmR;
                bool leg = b.part == Part.LegL || b.part == Part.LegR;

                if (arm || leg) {
                    // Each limb aims along its own side's track.
                    Vector3 targetDir = b.part == Part.ArmR ? armR : b.part == Part.ArmL ? armL : b.part == Part.LegR ? legR : legL;
                    float amt = b.part == Part.ArmR ? armRAmt : b.part == Part.ArmL ? armLAmt : b.part == Part.LegR ? legRAmt : legLAmt;
                    // Only the top limb bone with an end point is posed. Deeper limb bones keep
                    // their base rotation and follow their parent.
                    if (b.depth == 0 && b.endT != null) {
                        Vector3 pole = (b.part == Part.ArmR || b.part == Part.LegR) ? side : -side;
                        // The bend hint for arms points back, outward and slightly down. For legs
                        // it points forward.
                        Vector3 down = arm ? -fwd * 0.7f + pole * 0.5f - worldUp * 0.2f : fwd;
                        if (b.planted) {
                            // Planted foot: swing the limb against the target, then shift it
                            // back so the foot stays where it was.
                            Vector3 foot = EndPos(b);
                            Vector3 legRoot = b.t.position;
                            float legLength = Vector3.Distance(foot, legRoot);
                            // target is the foot pushed along the track by amt leg lengths.
                            // Turning root-to-foot onto the direction from target to the foot,
                            // then moving the root so the foot returns, shifts the root toward the
                            // track while the foot stays put.
                            Vector3 target = foot + targetDir * amt * legLength;
                            Vector3 rootToFoot = foot - legRoot;
                            Vector3 targetToFoot = foot - target;
                            if (rootToFoot.sqrMagnitude > 1e-8f && targetToFoot.sqrMagnitude > 1e-8f) {
                                Quaternion q = Quaternion.FromToRotation(rootToFoot, targetToFoot);
                                b.t.rotation = Quaternion.Slerp(Quaternion.identity, q, weight) * b.t.rotation;
                            }
                            // The whole limb is moved so the end point returns to where it was.
                            // With amt 0 the target equals the foot and nothing turns.
                            b.t.position += foot - EndPos(b);
                        } else if (b.joint != null) {
                            // amt is a fraction of the chain length: 0.8 puts the tip 80% of the
                            // way out along the track.
                            TwoBone(b, targetDir, amt, down, weight, worldUp, fwd);
                        } else {
                            Vector3 endPos = EndPos(b);
                            Vector3 toEnd = endPos - b.t.position;
                            if (toEnd.sqrMagnitude > 1e-8f) {
                                // Without a joint the whole limb turns so that root-to-end points
                                // along the track.
                                Quaternion turn = Quaternion.FromToRotation(toEnd.normalized, targetDir);
                                b.t.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight) * b.t.rotation;
                            }
                        }
                    }
                } else if (b.part == Part.Spine) {
                    if (b == fallbackBody) {
                        // A limbless body turns, rocks and bobs in place.
                        b.t.rotation = Quaternion.AngleAxis(yaw * 1.5f, worldUp) * Quaternion.AngleAxis(-roll * 60f, fwd) * b.t.rotation;
                        b.t.position += worldUp * lift * translateScale;
                    } else if (b.depth == 0) {
                        // The torso turns about world up, sways sideways and lifts.
                        b.t.rotation = Quaternion.AngleAxis(yaw, worldUp) * b.t.rotation;
                        // Roll sways the torso sideways rather than tilting it.
                        b.t.position += side * roll * translateScale + worldUp * lift * translateScale;
                    }
                } else if (b.part == Part.Head && b.depth == 0) {
                    // The head nods about forward and turns by half of runYaw about the side axis.
                    b.t.rotation = Quaternion.AngleAxis(nod, fwd) * Quaternion.AngleAxis(-runYaw * 0.5f, side) * b.t.rotation;
                }

                // Stored so next frame's Capture can tell this write from outside changes.
                b.lastWritten = b.t.localRotation;
                if (b.hasPos) {
                    b.lastWrittenPos = b.t.localPosition;
                }
            }

            // The spine is shifted so the lowest foot stays at the rest floor, within a cap
            // scaled by the model's height.
            float danceFloor = LowestFoot();
            if (!float.IsNaN(restFloor) && !float.IsNaN(danceFloor)) {
                // With the rest floor at 0, a danced floor at −0.2 and scale 1, the spine rises
                // 0.2. Any shift is capped at 0.6 model heights.
                float delta = Mathf.Clamp(restFloor - danceFloor, -0.6f * scale, 0.6f * scale);
                if (Mathf.Abs(delta) < 5f * scale) {
                    foreach (Bone b in bones) {
                        if (b.t != null && b.part == Part.Spine && b.depth == 0) {
                            b.t.position += worldUp * delta;
                            // Updated after the shift so Capture does not take the lifted position
                            // as a new base.
                            b.lastWrittenPos = b.t.localPosition;
                        }
                    }
                }
            }

            // Logs once, after 2.5 s, every transform that moved more than 0.01 m from its
            // discovery position.
            if (Plugin.DebugLogBones.Value && !reportedMovers && elapsed > 2.5) {
                reportedMovers = true;
                Plugin.Log.LogDebug($"[Dance] floors: held {restFloor:F3}, dance {danceFloor:F3}, lift {restFloor - danceFloor:F3} (scale {scale:F2})");
                foreach (KeyValuePair<Transform, Vector3> kv in startLocalPos) {
                    if (kv.Key == null) {
                        continue;
                    }
                    float moved = Vector3.Distance(kv.Key.localPosition, kv.Value);
                    if (moved > 0.01f) {
                        Plugin.Log.LogDebug($"[Dance] moved {moved:F3} m: {Path(kv.Key)} (bone part: {Find(kv.Key)?.part.ToString() ?? "none"})");
                    }
                }
            }

            // Attached pieces travel with their anchor bones, through the captured rest offsets
            foreach (Attachment a in attachments) {
                if (a.piece == null || a.anchor == null) {
                    continue;
                }
                // Applied last, so pieces follow the anchors' final pose for the frame, floor
                // shift included.
                a.piece.position = a.anchor.TransformPoint(a.localPos);
                a.piece.rotation = a.anchor.rotation * a.localRot;
            }
        }

        private float LowestFoot() {
            float y = float.NaN;
            foreach (Bone b in bones) {
                // Only driven legs with an end count. Planted feet are measured at their root.
                // Returns NaN when there is none, which disables the floor shift.
                if (b.endT == null || b.depth != 0) {
                    continue;
                }
                if (b.part == Part.LegL || b.part == Part.LegR) {
                    float fy = FootPos(b).y;
                    if (float.IsNaN(y) || fy < y) {
                        y = fy;
                    }
                }
            }
            return y;
        }

        // Smoothly steps through four keys, one per unit of t, wrapping back to the first.
        private static float Key(float t, float k0, float k1, float k2, float k3) {
            int i = Mathf.FloorToInt(t) & 3;
            float s = Mathf.SmoothStep(0f, 1f, t - Mathf.Floor(t));
            return Mathf.Lerp(new[] { k0, k1, k2, k3 }[i], new[] { k1, k2, k3, k0 }[i], s);
        }

        // A smooth bump around centre on a 4-unit cycle: 1 at the peak, 0 from 0.5 away.
        private static float Pulse(float t, float centre) {
            float d = Mathf.Abs(Mathf.Repeat(t - centre + 2f, 4f) - 2f);
            return 1f - Mathf.SmoothStep(0f, 0.5f, d);
        }

        // A rotation by degrees about a world axis, expressed in the parent's local frame.
        private static Quaternion AxisRot(Transform t, Vector3 worldAxis, float degrees) {
            if (Mathf.Approximately(degrees, 0f)) {
                return Quaternion.identity;
            }
            Transform p = t.parent;
            Vector3 localAxis = p != null
                ? p.InverseTransformDirection(worldAxis)
                : worldAxis;
            return Quaternion.AngleAxis(degrees, localAxis);
        }

        // Captures the base pose: the base is the last value our writes did not account for
        // (clip playback, Animator, Animation), never this frame's composed pose.
        private static void Capture(Bone bone) {
            Quaternion now = bone.t.localRotation;
            // Quaternion == in Unity allows a tiny difference, so an exact copy of the last write
            // keeps the base. Positions must differ by more than 1e-4 m to replace it.
            if (!bone.initialised || now != bone.lastWritten) {
                bone.baseRot = now;
            }
            if (bone.hasPos) {
                Vector3 nowP = bone.t.localPosition;
                if (!bone.initialised || (nowP - bone.lastWrittenPos).sqrMagnitude > 1e-8f) {
                    bone.basePos = nowP;
                }
            }
            bone.initialised = true;
        }

        private void End() {
            // Cleared first so no later LateUpdate runs on the half-restored state.
            active = false;
            foreach (Bone b in bones) {
                // Bones never captured have no base to restore and are left alone.
                if (b.t != null && b.initialised) {
                    b.t.localRotation = b.baseRot;
                    if (b.hasPos) {
                        b.t.localPosition = b.basePos;
                    }
                }
            }
            foreach (Attachment a in attachments) {
                if (a.piece != null) {
                    a.piece.localPosition = a.basePos;
                    a.piece.localRotation = a.baseRot;
                }
            }
            // Prefab nodes that are also bones were already restored from their base above.
            foreach (RestNode node in prefabRest) {
                if (node.t != null && Find(node.t) == null) {
                    node.t.localRotation = node.startRot;
                }
            }
            DanceEarlyReset reset = GetComponent<DanceEarlyReset>();
            if (reset != null) {
                Destroy(reset);
            }
            // Rearm and ThawPhysics clear their own state, so the calls OnDestroy repeats after
            // Destroy(this) change nothing.
            Rearm();
            ThawPhysics();
            if (music != null) {
                music.Stop();
                Destroy(music);
            }
            Destroy(this);
        }

        private void OnDisable() {
            // Only stops playback. A repeat Setup call restarts the music when it is not playing.
            if (music != null) {
                music.Stop();
            }
        }

        private void OnDestroy() {
            // Covers removal without End: hurt colliders and the rigidbody get their previous
            // state back.
            Rearm();
            ThawPhysics();
            if (music != null) {
                Destroy(music);
            }
        }

        private void FreezePhysics() {
            if (enemy == null || !Plugin.FreezePhysics.Value) {
                return;
            }
            // Non-enemies, a disabled setting, or no rigidbody mean nothing is frozen and
            // frozenBody stays null.
            if (!enemy.HasRigidbody || enemy.Rigidbody == null || enemy.Rigidbody.rb == null) {
                return;
            }

            frozenBody = enemy.Rigidbody.rb;
            bodyWasKinematic = frozenBody.isKinematic;
            // A body that was already kinematic is left alone and stays kinematic after the thaw.
            if (!bodyWasKinematic) {
                frozenBody.linearVelocity = Vector3.zero;
                frozenBody.angularVelocity = Vector3.zero;
                frozenBody.isKinematic = true;
            }
        }

        // The enemy's hurt colliders stop harming players for the dance.
        private void Disarm() {
            disarmed.Clear();
            if (enemy == null) {
                return;
            }
            // Searches from the enemy's parent object, or failing that the scene root, inactive
            // children included, so every hurt collider of the enemy is caught.
            Transform top = enemy.EnemyParent != null ? enemy.EnemyParent.transform : enemy.transform.root;
            foreach (HurtCollider hc in top.GetComponentsInChildren<HurtCollider>(true)) {
                disarmed.Add(new KeyValuePair<HurtCollider, bool>(hc, hc.playerLogic));
                hc.playerLogic = false;
            }
        }

        private void Rearm() {
            foreach (KeyValuePair<HurtCollider, bool> kv in disarmed) {
                if (kv.Key != null) {
                    // Colliders destroyed during the dance are skipped.
                    kv.Key.playerLogic = kv.Value;
                }
            }
            disarmed.Clear();
        }

        private void HoldEachFrame(double elapsed) {
            // Only the host or a single-player game holds the enemy. Other clients just animate.
            if (enemy == null || !SemiFunc.IsMasterClientOrSingleplayer()) {
                return;
            }
            // Refreshed at most every 0.5 s of dance time, and at once after Setup sets lastHold
            // to −1.
            if (elapsed - lastHold < 0.5 && lastHold >= 0) {
                return;
            }
            lastHold = elapsed;

            // The remaining time plus half a second: 7.5 s at 3 s into a 10 s dance, so the hold
            // outlasts the gap to the next refresh.
            float hold = (float)(duration - elapsed) + 0.5f;
            if (hold <= 0f) {
                return;
            }
            // A stun-capable enemy is stunned, with its timer raised if it is shorter than the
            // hold. Others are frozen through Freeze.
            if (enemy.HasStateStunned && enemy.StateStunned != null) {
                enemy.StateStunned.Set(hold);
                if (enemy.StateStunned.stunTimer < hold) {
                    enemy.StateStunned.stunTimer = hold;
                }
            } else {
                enemy.Freeze(hold);
            }
            if (enemy.HasNavMeshAgent && enemy.NavMeshAgent != null) {
                enemy.NavMeshAgent.Stop(0.2f);
            }
        }

        private void ThawPhysics() {
            if (frozenBody != null) {
                // Clearing the reference makes a second call do nothing.
                frozenBody.isKinematic = bodyWasKinematic;
                frozenBody = null;
            }
        }

        // Puts back the base pose where the transforms still hold what the dance wrote, so the
        // game's own logic reads at-rest data.
        internal void RestoreBase() {
            foreach (Bone b in bones) {
                if (b.t == null || !b.initialised) {
                    continue;
                }
                // Only values still equal to what the dance wrote are replaced, so changes made
                // since by other code are kept.
                if (b.t.localRotation == b.lastWritten) {
                    b.t.localRotation = b.baseRot;
                }
                if (b.hasPos && b.t.localPosition == b.lastWrittenPos) {
                    b.t.localPosition = b.basePos;
                }
            }
        }

        // --- Prefab rest pose ---------------------------------------------------------------

        // The prefab asset for this enemy: an EnemyParent outside any scene whose name is the
        // enemy's key, mapped down to the twin of this model root.
        private Transform FindPrefabRoot() {
            if (prefabRootCached != null) {
                return prefabRootCached;
            }
            if (prefabRootLooked) {
                return null;
            }
            prefabRootLooked = true;

            Transform modelRoot = enemy.EnemyParent != null
                ? enemy.EnemyParent.transform
                : enemy.transform.root;
            string key = EnemyOverrides.Key(enemy);

            GameObject match = null;
            // FindObjectsOfTypeAll also returns loaded assets. A prefab asset has no valid scene,
            // so scene instances are passed over.
            foreach (EnemyParent enemyParent in Resources.FindObjectsOfTypeAll<EnemyParent>()) {
                if (enemyParent == null) {
                    continue;
                }
                if (!enemyParent.gameObject.scene.IsValid()) {
                    string assetName = enemyParent.gameObject.name;
                    // The asset name must equal the key or "Enemy - " followed by the key. The
                    // first match wins.
                    if (assetName == key || assetName == "Enemy - " + key) {
                        match = enemyParent.gameObject;
                        break;
                    }
                }
            }

            if (match == null) {
                if (Plugin.DebugLogBones.Value) {
                    Plugin.Log.LogDebug($"[Dance] no prefab asset found for {key}; measuring on the live pose.");
                }
                return null;
            }
            // Maps this driver's root from the live enemy hierarchy to the same node inside the
            // asset.
            prefabRootCached = Twin(modelRoot, root, match.transform);
            return prefabRootCached;
        }

        // Follows t's path below top into the tree under otherTop; siblings are matched by index
        // and name, falling back to name alone.
        private static Transform Twin(Transform top, Transform t, Transform otherTop) {
            var chain = new List<Transform>();
            for (Transform n = t; n != null && n != top; n = n.parent) {
                chain.Add(n);
            }
            Transform cur = otherTop;
            // A t outside top produces a chain that ends at a scene root, and null is returned. t
            // equal to top gives an empty chain and otherTop itself.
            if (chain.Count > 0 && chain[chain.Count - 1].parent != top) {
                return null;
            }
            chain.Reverse();
            foreach (Transform seg in chain) {
                int si = seg.GetSiblingIndex();
                // "Body" at index 2 is taken from index 2 of the twin when that child has the same
                // name. Otherwise the first sibling named "Body" is used.
                Transform next = si < cur.childCount && cur.GetChild(si).name == seg.name
                    ? cur.GetChild(si) : null;
                if (next == null) {
                    foreach (Transform sib in cur) {
                        if (sib.name == seg.name) {
                            next = sib;
                            break;
                        }
                    }
                }
                if (next == null) {
                    return null;
                }
                cur = next;
            }
            return cur;
        }

        // Collects the prefab's rotations for every node on the spine and head chains and for
        // every "code" or "aim" node.
        private void CollectPrefabRest() {
            Transform top = FindPrefabRoot();
            if (top == null) {
                return;
            }
            GameObject asset = top.root.gameObject;

            // Every ancestor of a spine or head bone up to the root, the bone included, has its
            // rotation replaced, so the whole trunk returns to the prefab pose.
            var protect = new HashSet<Transform>();
            foreach (Bone b in bones) {
                if (b.t == null || !(b.part == Part.Spine || b.part == Part.Head)) {
                    continue;
                }
                for (Transform p = b.t; p != null && p != root; p = p.parent) {
                    protect.Add(p);
                }
            }
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) {
                if (t == root || HardSkipRx.IsMatch(t.name) || t.GetComponent<Rigidbody>() != null
                    || t.GetComponent<Joint>() != null) {
                    continue;
                }
                // Names containing "code" or "aim" are collected too, whatever part they belong
                // to.
                bool aiming = t.name.IndexOf("code", System.StringComparison.OrdinalIgnoreCase) >= 0 || t.name.IndexOf("aim", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (protect.Contains(t) || aiming) {
                    Transform twin = Twin(root, t, top);
                    if (twin != null) {
                        // The live transform's rotation is stored as startRot, for restoring when
                        // the reset is rejected and at End.
                        prefabRest.Add(new RestNode { t = t, pos = t.localPosition, rot = twin.localRotation, startPos = t.localPosition, startRot = t.localRotation });
                    }
                }
            }
            if (Plugin.DebugLogBones.Value) {
                Plugin.Log.LogDebug($"[Dance] prefab rest pose: {prefabRest.Count} nodes from \"{asset.name}\".");
            }
        }
    }
}
