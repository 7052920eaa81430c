// Stand-in for the game: sets animator parameters from event strings such as "Open:true".
using UnityEngine;

public class UT_SimpleAnimatorController : MonoBehaviour
{
    public Animator animator;

    public void SetAnimatorBool(string nameAndValue)
    {
        if (string.IsNullOrEmpty(nameAndValue)) return;
        var parts = nameAndValue.Split(':');
        bool value = parts.Length < 2 || parts[1].Trim().ToLowerInvariant() == "true";
        var a = animator != null ? animator : GetComponentInChildren<Animator>();
        if (a != null) a.SetBool(parts[0].Trim(), value);
    }

    public void SetAnimatorTrigger(string name)
    {
        var a = animator != null ? animator : GetComponentInChildren<Animator>();
        if (a != null && !string.IsNullOrEmpty(name)) a.SetTrigger(name);
    }
}
