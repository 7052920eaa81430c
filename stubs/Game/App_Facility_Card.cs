// Stand-in for the game: one upgrade card on a facility app (buy with roaches).
using System.Runtime.CompilerServices;
using UnityEngine;

public class App_Facility_Card : MonoBehaviour
{
    public GameObject purchasedObject;
    private FacilityUpgrade upgrade;
    private StatManager.SaveData.Facility facility;
    private App_FacilitySlotHolder slotHolder;
    private bool locked;

    public void Setup(FacilityUpgrade up, StatManager.SaveData.Facility record, App_FacilitySlotHolder holder, bool isLocked)
    {
        upgrade = up;
        facility = record;
        slotHolder = holder;
        locked = isLocked;
        name = "Card_" + (up != null ? up.id : "none");
        if (purchasedObject != null) purchasedObject.SetActive(record?.GetUpgrade(up?.id)?.owned == true);
    }

    public FacilityUpgrade GetUpgrade() => upgrade;
    public bool IsLocked() => locked;

    /// <summary>A click on the card: buys the upgrade if it is unlocked, unowned and affordable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PurchaseUpgrade()
    {
        if (upgrade == null || facility == null || locked) return;
        if (facility.GetUpgrade(upgrade.id)?.owned == true) return;
        if (CL_GameManager.GetRoaches() < upgrade.cost) { CommandConsole.Log("Not enough roaches."); return; }
        CL_GameManager.AddRoaches(-upgrade.cost);
        facility.GetOrCreateUpgrade(upgrade.id).owned = true;
        Facility.onPurchaseUpgrade?.Invoke();
        if (slotHolder != null) slotHolder.OnPurchaseUpgrade(this);
        if (purchasedObject != null) purchasedObject.SetActive(true);
    }
}
