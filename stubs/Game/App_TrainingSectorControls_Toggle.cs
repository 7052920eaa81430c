// Stand-in for the game: one drill setting's tick box on the training console's app.
using UnityEngine;

public class App_TrainingSectorControls_Toggle : MonoBehaviour
{
    public string settingID = "";
}
