// Stand-in for the game: one hand's interaction with a thing in the world.
using UnityEngine;

public class Interaction
{
    public ENT_Player.Hand curhand;
    public GameObject interactable;
    public string interactionTag = "";
}
