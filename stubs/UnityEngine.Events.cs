// Stand-in for the Unity engine (UnityEngine.Events): events with runtime listeners. Not the engine itself.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

[Serializable]
public class UnityEvent
{
    // Runtime listeners are not serialized in Unity, so a cloned event starts without them.
    [NonSerialized] private List<UnityAction> calls = new List<UnityAction>();

    public void AddListener(UnityAction call) => (calls ??= new List<UnityAction>()).Add(call);

    public void Invoke()
    {
        if (calls == null) return;
        foreach (UnityAction call in calls.ToArray()) call();
    }
}
