// Stand-in for the game: one perk card on the perk shop app.
using System.Runtime.CompilerServices;
using UnityEngine;

public class App_PerkPage_Card : MonoBehaviour
{
    public Perk perk;
    public App_PerkPage page;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick() { Select(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Select() { (page ?? GetComponentInParent<App_PerkPage>())?.SelectCard(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Submit() { (page ?? GetComponentInParent<App_PerkPage>())?.SubmitCard(this); }
}
