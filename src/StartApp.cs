using TMPro;

namespace QuameNix
{
    // =============================================================
    // Start app: the run's difficulty, stepped with the arrows, what
    // the run starts with, and START, which begins the run.
    // =============================================================
    public class StartApp : PcApp
    {
        int seen = -1;

        protected override string[] TabNames() => new[] { "Run" };
        // Difficulty and picks both move Campaign.Version, so the kit shown follows the other apps.
        protected override bool Stale() => Campaign.Version != seen;

        protected override void Rebuild()
        {
            seen = Campaign.Version;
            var p = pages[0];
            Clear(p);
            Paging(p, 0, 1);

            Label(p, "Difficulty", 0.88f, 1f);
            // The arrows step round: past Hard comes Normal again.
            Box(p, 0.05f, 0.72f, 0.2f, 0.86f, Dark, () => { Campaign.Step(-1); Rebuild(); }, "<");
            Label(p, Campaign.DifficultyName, 0.72f, 0.86f, TextAlignmentOptions.Center, 0.2f, 0.8f).color = Gold;
            Box(p, 0.8f, 0.72f, 0.95f, 0.86f, Dark, () => { Campaign.Step(1); Rebuild(); }, ">");
            Label(p, Campaign.Description, 0.6f, 0.72f);

            Label(p, "You start with:", 0.5f, 0.6f, TextAlignmentOptions.Left, 0.05f, 0.95f);
            Label(p, string.Join("\n", Campaign.Items), 0.2f, 0.5f, TextAlignmentOptions.Left, 0.1f, 0.95f);

            Box(p, 0.3f, 0.02f, 0.7f, 0.16f, Gold, RunStart.Begin, "START");
            if (counter != null) counter.text = Campaign.DifficultyName;
        }
    }
}
