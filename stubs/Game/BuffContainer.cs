// Stand-in for the game: a named set of player buffs (e.g. "addSlow"), optionally fading over time.
using System;
using System.Collections.Generic;

[Serializable]
public class BuffContainer
{
    [Serializable]
    public class Buff
    {
        public string id = "";
        public float maxAmount = 1f;
        public float amount = 1f;
    }

    public string id = "";
    public string desc = "";
    public bool loseOverTime;
    public float loseRate = 1f;
    public List<Buff> buffs = new List<Buff>();

    public float GetBuff(string buffId)
    {
        float total = 0f;
        if (buffs != null) foreach (var b in buffs) if (b != null && b.id == buffId) total += b.amount;
        return total;
    }
}
