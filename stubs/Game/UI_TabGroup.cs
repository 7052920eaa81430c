// Stand-in for the game: a group of tabs on a window (raises an event when the tab changes).
using UnityEngine;
using UnityEngine.Events;

public class UI_TabGroup : MonoBehaviour
{
    public UnityEvent<int> EventOnChangeTab = new UnityEvent<int>();
    public int currentTab;

    public void ChangeTab(int tab)
    {
        currentTab = tab;
        EventOnChangeTab?.Invoke(tab);
    }
}
