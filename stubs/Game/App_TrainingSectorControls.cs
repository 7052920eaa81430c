// Stand-in for the game: the training console's settings app (tick boxes for its drills).
using UnityEngine;

public class App_TrainingSectorControls : MonoBehaviour
{
}
