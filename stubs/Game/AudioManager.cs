// Stand-in for the game: its sound player; no sound output, the last request is kept.
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    public static AudioClip lastClip;
    public static Vector3 lastPosition;

    public static void PlaySound(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f, float spatialBlend = 1f,
        bool loop = false, float minDistance = 1f, AudioMixerGroup mixerGroup = null, string id = "")
    {
        lastClip = clip;
        lastPosition = position;
    }
}
