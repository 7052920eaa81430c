// Stand-in for the game: a thing that takes damage, and the damage record passed around.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Only the nested damage record and damage effect are given here. An effect with no requiredTags
/// matches any tag list, even a null one.
/// </summary>
public class Damageable : MonoBehaviour
{
    public class DamageInfo
    {
        public float amount;
        public string type = "";
        public Vector3 position;
        public GameEntity sourceEntity;
        public GameObject sourceObject;
        public List<string> tags = new List<string>();

        public bool HasTag(string tag) => tags != null && tags.Contains(tag);
        public bool HasTagInList(List<string> list)
        {
            if (list == null || tags == null) return false;
            foreach (var t in list) if (tags.Contains(t)) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DamageInfo CreateDamageInfo(float amount, string type)
            => new DamageInfo { amount = amount, type = type ?? "" };

        public static DamageInfo CreateDamageInfo(float amount, string type, List<string> tags, GameEntity source = null)
        {
            var d = CreateDamageInfo(amount, type);
            d.tags = tags != null ? new List<string>(tags) : new List<string>();
            d.sourceEntity = source;
            return d;
        }
    }

    public class DamageEffect
    {
        public string id;
        public List<string> requiredTags = new List<string>();
        public float damageMultiplier = 1f;
        public UnityEvent damageEvent = new UnityEvent();
        public bool HasTag(List<string> tags)
        {
            if (requiredTags == null || requiredTags.Count == 0) return true;
            if (tags == null) return false;
            foreach (var t in requiredTags) if (tags.Contains(t)) return true;
            return false;
        }
    }
}
