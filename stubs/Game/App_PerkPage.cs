// Stand-in for the game: the perk shop app of a computer (cards to pick, a purchase window).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class App_PerkPage : MonoBehaviour
{
    public OS_Window fulfillmentWindow;
    public List<App_PerkPage_Card> cards = new List<App_PerkPage_Card>();
    private App_PerkPage_Card selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectCard(App_PerkPage_Card card) { selected = card; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitCard(App_PerkPage_Card card) { selected = card; PurchaseSelected(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PurchaseSelected()
    {
        if (selected == null) return;
        StandardPurchaseSequence();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StandardPurchaseSequence()
    {
        var os = GetComponentInParent<OS_Manager>();
        if (os != null && fulfillmentWindow != null) os.CreateAppWindow(fulfillmentWindow, "perk-purchase");
        if (selected != null && selected.perk != null) ENT_Player.GetPlayer()?.AddPerk(selected.perk, 1, true);
        PurchaseRefresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnstablePurchaseSequence() => StandardPurchaseSequence();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PurchaseRefresh() { selected = null; }
}
