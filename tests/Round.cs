using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using DistractionGrenade;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The engine, the network and the plug-in's settings are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// ---- a fresh round for every test -----------------------------------------------------------
//
// The plug-in is loaded as the loader does, with its settings in a folder of the test's own, and
// whatever it logs is kept for the test to read.

public abstract class Round : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("dance-").FullName;
    protected readonly List<string> Warnings = new();

    protected Round(bool multiplayer = false)
    {
        Level.Load(Folder, multiplayer);
        Plugin.Log.LogEvent += (_, e) => { if (e.Level <= LogLevel.Warning) Warnings.Add(e.Data.ToString()); };
    }

    public void Dispose()
    {
        Engine.Reset();
        PhotonNetwork.Disconnect();
        Directory.Delete(Folder, true);
    }

    // A bone of a monster or player, found by name anywhere below its top object.
    protected static Transform Bone(Component owner, string name)
    {
        foreach (Transform t in owner.transform.root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        throw new ArgumentException("no bone " + name);
    }

    protected static bool Dances(Component owner) => owner.transform.root.GetComponentInChildren<DanceDriver>(true) != null;
}
