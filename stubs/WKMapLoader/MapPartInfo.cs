// A small working replacement for the map-loader mod: one part of a loaded map, as a tag handler gets it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WKMapLoader
{
    public class MapPartInfo
    {
        /// <summary>The part's object in the scene, under the map's root.</summary>
        public GameObject GameObject { get; internal set; }
        public string Name { get; internal set; }
        public Vector3 Scale { get; internal set; }
        /// <summary>The layer solid map geometry is on (the game's "World" layer).</summary>
        public int SolidLayer { get; internal set; }
        /// <summary>The part's tags with their arguments, in the order the map file gives them.</summary>
        public IReadOnlyDictionary<string, string[]> Tags => tags;

        internal readonly Dictionary<string, string[]> tags = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The arguments of the tag on this part; empty when the part lacks the tag or it has none.</summary>
        public string[] Args(string tag) => tag != null && tags.TryGetValue(tag, out var a) ? (string[])a.Clone() : new string[0];
    }
}
