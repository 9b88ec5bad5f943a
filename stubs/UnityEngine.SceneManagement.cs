// Stand-in for the Unity engine (UnityEngine.SceneManagement): the one scene. Not the engine itself.
namespace UnityEngine.SceneManagement;

// default(Scene) is the invalid scene of loaded assets.
public struct Scene
{
    private readonly bool valid;

    internal Scene(bool valid, string name)
    {
        this.valid = valid;
        this.name = name;
    }

    public string name { get; }
    public bool IsValid() => valid;
}
