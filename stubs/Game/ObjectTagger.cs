// Stand-in for the game: the tags an object carries ("player", "denizen", "explosive", ...).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTag(string tag)
    {
        if (tag == null || tags == null) return false;
        foreach (var t in tags) if (string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public bool HasTagInList(string[] list)
    {
        if (list == null) return false;
        foreach (var t in list) if (HasTag(t)) return true;
        return false;
    }

    public bool HasTagInList(List<string> list) => list != null && HasTagInList(list.ToArray());

    public void AddTag(string tag)
    {
        if (tags == null) tags = new List<string>();
        if (tag != null && !HasTag(tag)) tags.Add(tag);
    }

    public void RemoveTag(string tag)
    {
        if (tags == null || tag == null) return;
        tags.RemoveAll(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
    }
}
