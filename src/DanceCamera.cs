using UnityEngine;

namespace DistractionGrenade;

// ---- the local camera during a dance --------------------------------------------------------
//
// The local player's view stays where it looked when the dance began. The game's own camera code
// keeps turning the view with the mouse, so the lock writes the rotation back after everyone
// else's LateUpdate, every frame, until the dance's time on the shared clock has passed.

[DefaultExecutionOrder(30000)]
public class DanceCamera : MonoBehaviour
{
    private Quaternion locked;
    private float duration;
    private double start;

    public static void Begin(float duration, double start)
    {
        Camera camera = Camera.main;
        if (camera == null) return;

        // A repeat call refreshes the timing and keeps the view of the first lock, as
        // DanceDriver.Begin keeps its pose.
        var hold = camera.GetComponent<DanceCamera>();
        if (hold == null)
        {
            hold = camera.gameObject.AddComponent<DanceCamera>();
            hold.locked = camera.transform.rotation;
        }
        hold.duration = duration;
        hold.start = start;
    }

    private void LateUpdate()
    {
        if (DanceNet.Now - start >= duration) { Destroy(this); return; }
        transform.rotation = locked;
    }
}
