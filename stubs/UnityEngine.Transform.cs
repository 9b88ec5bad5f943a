// Stand-in for the Unity engine (UnityEngine): the transform hierarchy. Not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

// ---- transforms ------------------------------------------------------------------------------
//
// Only the local pose is stored; world values are worked out up the parent chain, and setting a
// world value converts it into the parent's space.

public class Transform : Component, IEnumerable
{
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    internal Transform par;
    internal readonly List<Transform> kids = new List<Transform>();

    internal Transform() { }

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
    public Vector3 localScale { get => ls; set => ls = value; }

    public Vector3 position
    {
        get => par is null ? lp : par.TransformPoint(lp);
        set => lp = par is null ? value : par.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => par is null ? lr : par.rotation * lr;
        set => lr = Quaternion.Normalize(par is null ? value : Quaternion.Inverse(par.rotation) * value);
    }

    // As in Unity, only exact when no parent is both rotated and non-uniformly scaled.
    public Vector3 lossyScale => par is null ? ls : Vector3.Scale(par.lossyScale, ls);

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    // ---- hierarchy ----

    public Transform parent { get => par; set => SetParent(value, true); }

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.par is not null) t = t.par;
            return t;
        }
    }

    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    public int GetSiblingIndex() => par is null ? 0 : par.kids.IndexOf(this);

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        if (Object.IsNull(p)) p = null;
        if (ReferenceEquals(p, par)) return;
        if (p is not null && p.IsChildOf(this))
        {
            Console.Error.WriteLine($"Cannot parent {name} under its own child {p.name}.");
            return;
        }
        bool wasActive = gameObject.activeInHierarchy;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        par?.kids.Remove(this);
        par = p;
        p?.kids.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
            ls = p is null ? scale : Divide(scale, p.lossyScale);
        }
        // Moving under an inactive parent (or out from one) switches the behaviours below.
        if (wasActive != gameObject.activeInHierarchy) Engine.RefreshTree(gameObject);
    }

    internal void Detach()
    {
        par?.kids.Remove(this);
        par = null;
    }

    // Looks among direct children; "a/b" walks down a path, as Unity's Find does.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            Transform next = null;
            foreach (Transform k in t.kids) if (k.name == part) { next = k; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }

    public bool IsChildOf(Transform ancestor)
    {
        for (Transform t = this; t is not null; t = t.par) if (ReferenceEquals(t, ancestor)) return true;
        return false;
    }

    // A copy, so children can be moved or destroyed while looping.
    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

    // ---- space conversions ----

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = lp + lr * Vector3.Scale(ls, p);
        return par is null ? v : par.TransformPoint(v);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = par is null ? p : par.InverseTransformPoint(p);
        return Divide(Quaternion.Inverse(lr) * (v - lp), ls);
    }

    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 m = Matrix4x4.TRS(lp, lr, ls);
            return par is null ? m : par.localToWorldMatrix * m;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    // A zero scale axis maps to zero rather than infinity.
    private static Vector3 Divide(Vector3 a, Vector3 b) =>
        new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

    // The world AABB of a local box (used for renderer and collider bounds).
    internal Bounds WorldBounds(Vector3 center, Vector3 size)
    {
        Vector3 e = size * 0.5f;
        var b = new Bounds(TransformPoint(center - e), Vector3.zero);
        for (int i = 1; i < 8; i++)
            b.Encapsulate(TransformPoint(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
        return b;
    }
}
