// Stand-in for the game: a facility's upgrade app (pages of cards, sector and global tabs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class App_FacilitySlotHolder : MonoBehaviour
{
    [Serializable]
    public class SlotSystem { public int width = 4; public int height = 3; }

    public class UpgradePage { public List<App_Facility_Card> upgradeCards = new List<App_Facility_Card>(); }

    public string facilityID = "";
    public Facility globalFacility;
    public GameObject facilityCardAsset;
    public SlotSystem slotSystem = new SlotSystem();
    public TMP_Text titleText;
    public Transform cardParent;
    public List<UpgradePage> sectorPages = new List<UpgradePage>();
    public List<UpgradePage> globalPages = new List<UpgradePage>();
    public List<UpgradePage> shownPages;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        bool competitive = CheckCompetitive();
        var sector = CL_AssetManager.GetFacilityAsset(facilityID);
        sectorPages = Pages(sector, competitive);
        globalPages = Pages(globalFacility, competitive);
        foreach (var b in GetComponentsInChildren<Button>(true))
        {
            if (b.name == "Sector Tab") b.onClick.AddListener(() => SetPage(sectorPages, titleText, sector != null ? sector.id : "Sector"));
            if (b.name == "Global Tab") b.onClick.AddListener(() => SetPage(globalPages, titleText, globalFacility != null ? globalFacility.id : "Global"));
        }
        SetPage(globalPages, titleText, globalFacility != null ? globalFacility.id : "Global");
    }

    List<UpgradePage> Pages(Facility f, bool competitive)
    {
        var pages = new List<UpgradePage>();
        if (f == null) return pages;
        var record = StatManager.saveData?.GetFacility(f.id) ?? new StatManager.SaveData.Facility { id = f.id };
        int per = Mathf.Max(1, slotSystem.width * slotSystem.height);
        var page = new UpgradePage();
        pages.Add(page);
        foreach (var up in f.GetUpgrades().Where(u => u != null))
        {
            if (page.upgradeCards.Count >= per) { page = new UpgradePage(); pages.Add(page); }
            var go = facilityCardAsset != null ? Instantiate(facilityCardAsset, cardParent != null ? cardParent : transform) : new GameObject("Card");
            if (facilityCardAsset == null) go.transform.SetParent(cardParent != null ? cardParent : transform, false);
            go.SetActive(false);
            var card = go.GetComponent<App_Facility_Card>() ?? go.AddComponent<App_Facility_Card>();
            bool locked = competitive || (up.prerequisiteUpgrade != null && record.GetUpgrade(up.prerequisiteUpgrade.id)?.owned != true);
            card.Setup(up, record, this, locked);
            page.upgradeCards.Add(card);
        }
        return pages;
    }

    /// <summary>True when the mode forbids upgrades (a competitive run): the cards are locked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCompetitive() => CL_GameManager.gamemode != null && CL_GameManager.gamemode.modeTags.Contains("competitive");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPage(List<UpgradePage> pageList, TMP_Text titleObject, string title)
    {
        foreach (var c in sectorPages.Concat(globalPages).SelectMany(p => p.upgradeCards)) if (c != null) c.gameObject.SetActive(false);
        shownPages = pageList;
        if (titleObject != null) titleObject.text = title;
        if (pageList != null && pageList.Count > 0)
            foreach (var c in pageList[0].upgradeCards) if (c != null) c.gameObject.SetActive(true);
    }

    public void OnPurchaseUpgrade(App_Facility_Card card)
    {
        foreach (var p in sectorPages.Concat(globalPages))
            foreach (var c in p.upgradeCards)
            {
                if (c == null || c == card) continue;
                var up = c.GetUpgrade();
                if (up?.prerequisiteUpgrade != null && up.prerequisiteUpgrade == card.GetUpgrade() && c.IsLocked())
                    c.Setup(up, StatManager.saveData?.GetFacility(FacilityOf(up)) ?? null, this, false);
            }
    }

    string FacilityOf(FacilityUpgrade up)
    {
        var sector = CL_AssetManager.GetFacilityAsset(facilityID);
        return sector != null && sector.GetUpgrades().Contains(up) ? sector.id : globalFacility != null ? globalFacility.id : "";
    }
}
