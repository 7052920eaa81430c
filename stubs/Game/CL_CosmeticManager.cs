// Stand-in for the game: which cosmetic is active for each item.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class CL_CosmeticManager
{
    private static readonly Dictionary<string, Cosmetic_Item> active = new Dictionary<string, Cosmetic_Item>();

    public static void SetActiveItemCosmetic(string itemid, Cosmetic_Item c) { if (itemid != null) active[itemid] = c; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Cosmetic_Item GetActiveItemCosmetic(string itemid)
        => itemid != null && active.TryGetValue(itemid, out var c) ? c : null;
}
