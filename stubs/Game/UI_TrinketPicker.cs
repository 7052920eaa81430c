// Stand-in for the game: the trinket picker of the gamemode screen (lists the trinkets to take).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UI_TrinketPicker : MonoBehaviour
{
    public List<Trinket> available = new List<Trinket>();

    public void Start() { ReloadTrinkets(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadTrinkets()
    {
        available = Resources.FindObjectsOfTypeAll<Trinket>().Where(t => t != null && !t.comingSoon).ToList();
        PopulateTrinkets();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateTrinkets() { }
}
