// Stand-in for the game: one public-address speaker in a level.
using UnityEngine;

public class AnnouncementSource : MonoBehaviour
{
    private void OnEnable() { AnnouncementController.Register(this); }
    private void OnDisable() { AnnouncementController.Unregister(this); }
}
