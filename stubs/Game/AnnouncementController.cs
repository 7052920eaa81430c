// Stand-in for the game: the public-address system and its speakers.
using System.Collections.Generic;
using UnityEngine;

public class AnnouncementController : MonoBehaviour
{
    public static AnnouncementController instance;
    public List<AnnouncementSource> announcers = new List<AnnouncementSource>();
    private static readonly List<AnnouncementSource> pending = new List<AnnouncementSource>();

    private void Awake()
    {
        instance = this;
        foreach (var a in pending) if (a != null && !announcers.Contains(a)) announcers.Add(a);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    internal static void Register(AnnouncementSource a)
    {
        if (!pending.Contains(a)) pending.Add(a);
        if (instance != null && !instance.announcers.Contains(a)) instance.announcers.Add(a);
    }

    internal static void Unregister(AnnouncementSource a)
    {
        pending.Remove(a);
        if (instance != null) instance.announcers.Remove(a);
    }
}
