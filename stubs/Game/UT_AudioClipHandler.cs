// Stand-in for the game: named sound groups of an object ("group:sound"); playing is only recorded, no sound output.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UT_AudioClipHandler : MonoBehaviour
{
    [Serializable]
    public class AudioSet
    {
        public string name = "";
        public List<AudioClip> clips = new List<AudioClip>();
    }

    [Serializable]
    public class AudioGroup
    {
        public string name = "";
        public List<AudioSet> sets = new List<AudioSet>();
        [NonSerialized] internal UT_AudioClipHandler owner;

        public void PlayAudioSetAtPoint(string setName, Vector3 point) { owner?.Played(name + ":" + setName, point); }
        public void PlayAudioSetAtPoint(ReadOnlySpan<char> setName, Vector3 point) { PlayAudioSetAtPoint(setName.ToString(), point); }
        public void PlayAudioSet(string setName) { owner?.Played(name + ":" + setName, owner.transform.position); }
    }

    public List<AudioGroup> groups = new List<AudioGroup>();
    public string lastPlayed = "";

    public static event Action<UT_AudioClipHandler, string> onPlayed;

    // "group:sound" (or just "sound").
    public void PlaySound(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        Played(id, transform.position);
    }

    public void StopSound(string id) { }

    public AudioGroup GetGroup(string name)
    {
        if (groups == null) groups = new List<AudioGroup>();
        foreach (var g in groups) if (g != null && g.name == name) { g.owner = this; return g; }
        var made = new AudioGroup { name = name, owner = this };
        groups.Add(made);
        return made;
    }

    internal void Played(string id, Vector3 at)
    {
        lastPlayed = id;
        onPlayed?.Invoke(this, id);
    }
}
