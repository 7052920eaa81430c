/*
 * Component that links a spawned bloodbug object to its BloodbugMother and holds a baby flag.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using WKMapLoader;

namespace QuameNix;

internal class BloodbugChild : MonoBehaviour
{
    public const string Id = "arenamini_bloodbug_mother_baby";
    public BloodbugMother mother;
    public bool baby;
}
