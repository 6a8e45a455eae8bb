using System.Text.Json;
using ValviNor;

/// <summary>The check modes' plain logic: the abandoned-territories perks read from the bridge's report.</summary>
public sealed class ChecksTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("checks-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void AbandonedPerksCheck_WritesItsPassReport()
    {
        var report = Path.Combine(folder, "perks.txt");
        AbandonedPerks.Check(report);
        Assert.StartsWith("PASS:", File.ReadAllText(report));
    }

    [Fact]
    public void AbandonedPerks_OnlyAnObjectWithAPerkListHoldsPerksAndOnlyChangesCount()
    {
        var perks = new AbandonedPerks();
        Assert.Empty(perks.Perks);
        using (var report = JsonDocument.Parse("""{"perks":[{"name":"Меткость","level":"3"},{"name":"Бег","level":4}]}""")) perks.Observe(report.RootElement);
        // A level that is not a number counts as 1.
        Assert.Equal([new AbandonedPerks.Perk("Меткость", 1), new("Бег", 4)], perks.Perks);
        Assert.Equal(1, perks.Revision);
        using (var other = JsonDocument.Parse("""[{"name":"Бег"}]""")) perks.Observe(other.RootElement);
        Assert.Empty(perks.Perks);
        Assert.Equal(2, perks.Revision);
    }
}
