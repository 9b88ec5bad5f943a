// Stand-in for the Unity engine (UnityEngine.Audio): mixer groups. Not the engine itself.
namespace UnityEngine.Audio;

// A public constructor, unlike Unity's, so a host or test can make one.
public class AudioMixerGroup : Object { }
