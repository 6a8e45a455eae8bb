using ValviNor;

/// <summary>The check modes' plain logic: the abandoned-territories report kept from the bridge.</summary>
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
}
