using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DistractionGrenade;

// ---- hand-written fixes for monsters the auto-detection gets wrong --------------------------------
//
// Some rigs fool the name and bind-pose guessing in DanceDriver. EnemyOverrides.txt, shipped beside
// the plug-in, lets a user name the body root, hide nodes from the bone search, force a bone's part
// and pin loose pieces to a bone, per monster. The format is described in README.

internal static class EnemyOverrides
{
    private static Dictionary<string, Override> entries = new Dictionary<string, Override>();

    public static Override For(Enemy enemy)
    {
        // Players have no enemy; they never have an override.
        if (enemy == null) return null;
        return entries.TryGetValue(Key(enemy), out var ov) ? ov : null;
    }

    public static string Key(Enemy enemy)
    {
        string name = enemy.EnemyParent != null ? enemy.EnemyParent.gameObject.name : enemy.transform.root.gameObject.name;
        // Spawned monsters are clones; the prefab asset may carry the "Enemy - " prefix or not, so
        // the key drops both and FindPrefabRoot tries either form.
        name = name.Replace("(Clone)", "").Trim();
        return name.StartsWith("Enemy - ", StringComparison.Ordinal) ? name.Substring(8).Trim() : name;
    }

    public static Transform FindNamed(Transform root, string name)
    {
        if (root == null || name == null) return null;
        // Breadth-first, so a node near the top wins over a deeper one of the same name (rigs often
        // repeat names inside attached props). Transform.Find would skip deeper nodes entirely.
        var queue = new Queue<Transform>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
        }
        return null;
    }

    // ---- reading the file ----------------------------------------------------------------------

    public static void Load(string path)
    {
        // A fresh table each time, so a reload drops entries that were removed from the file.
        entries = new Dictionary<string, Override>();
        if (!File.Exists(path))
        {
            Plugin.Log.LogInfo($"No {Path.GetFileName(path)}; no enemy overrides.");
            return;
        }

        string[] lines;
        // A file that cannot be read must not stop the plug-in from loading.
        try { lines = File.ReadAllLines(path); }
        catch (Exception e) { Plugin.Log.LogWarning($"Cannot read {path}: {e.Message}"); return; }

        string file = Path.GetFileName(path);
        Override current = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') continue;

            string problem;
            if (line[0] == '[')
            {
                string key = line.EndsWith("]") ? line.Substring(1, line.Length - 2).Trim() : "";
                problem = key.Length == 0 ? "expected [Key]" : null;
                // After a bad header its settings are refused rather than added to the monster above.
                if (problem != null) current = null;
                // A second section for the same key adds to the first.
                else if (!entries.TryGetValue(key, out current)) entries[key] = current = new Override();
            }
            else
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) problem = "expected setting = value";
                else if (current == null) problem = "setting outside a [Key] section";
                else problem = current.Read(line.Substring(0, eq).Trim().ToLowerInvariant(), line.Substring(eq + 1).Trim());
            }
            if (problem != null) Plugin.Log.LogWarning($"{file} line {i + 1}: {problem}; line skipped: {line}");
        }
        Plugin.Log.LogInfo($"Enemy overrides loaded for {entries.Count} monster(s).");
    }

    // ---- one monster's entry -------------------------------------------------------------------

    internal class Override
    {
        private readonly HashSet<string> skip = new HashSet<string>();
        private readonly Dictionary<string, DanceDriver.Part> forced = new Dictionary<string, DanceDriver.Part>();

        public string Root { get; private set; }
        public Dictionary<string, string> Attach { get; } = new Dictionary<string, string>();

        public bool Skips(Transform t, Transform root)
        {
            // A skipped node hides its whole subtree, so an effect rig is named once, not per bone.
            for (Transform p = t; p != null && p != root; p = p.parent)
                if (skip.Contains(p.name)) return true;
            return false;
        }

        public DanceDriver.Part Forced(string boneName) =>
            boneName != null && forced.TryGetValue(boneName, out var part) ? part : DanceDriver.Part.None;

        public string AnchorFor(string pieceName) =>
            pieceName != null && Attach.TryGetValue(pieceName, out var anchor) ? anchor : null;

        // Applies one "setting = value" line; returns what is wrong with it, or null.
        internal string Read(string setting, string value)
        {
            switch (setting)
            {
                case "root":
                    if (value.Length == 0) return "root needs a node name";
                    Root = value;
                    return null;
                case "skip":
                    if (value.Trim(',', ' ').Length == 0) return "skip needs node names";
                    foreach (string s in value.Split(','))
                        if (s.Trim().Length > 0) skip.Add(s.Trim());
                    return null;
                case "force":
                    // The last colon splits, as rig names such as "mixamorig:LeftArm" contain one.
                    int colon = value.LastIndexOf(':');
                    if (colon <= 0) return "expected force = BoneName: Part";
                    string bone = value.Substring(0, colon).Trim(), name = value.Substring(colon + 1).Trim();
                    // Names only: Enum.TryParse would also take numbers and "ArmL, ArmR" as flags.
                    foreach (DanceDriver.Part p in Enum.GetValues(typeof(DanceDriver.Part)))
                        if (p != DanceDriver.Part.None && string.Equals(p.ToString(), name, StringComparison.OrdinalIgnoreCase))
                        {
                            forced[bone] = p;
                            return null;
                        }
                    return $"unknown part \"{name}\" (ArmL, ArmR, LegL, LegR, Spine, Head)";
                case "attach":
                    int arrow = value.IndexOf("->", StringComparison.Ordinal);
                    if (arrow <= 0 || value.Substring(arrow + 2).Trim().Length == 0) return "expected attach = PieceName -> AnchorName";
                    Attach[value.Substring(0, arrow).Trim()] = value.Substring(arrow + 2).Trim();
                    return null;
                default:
                    return $"unknown setting \"{setting}\"";
            }
        }
    }
}
