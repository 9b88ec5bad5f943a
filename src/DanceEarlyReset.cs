using UnityEngine;

namespace DistractionGrenade;

/// <summary>
/// Restores the driver's base pose early in the frame; removes itself once the driver is gone.
/// </summary>
[DefaultExecutionOrder(-30000)]
public class DanceEarlyReset : MonoBehaviour
{
    internal DanceDriver driver;

    private void Update()
    {
        // A destroyed driver compares equal to null here, so this component removes itself.
        if (driver == null) { Destroy(this); return; }
        driver.RestoreBase();
    }
}
