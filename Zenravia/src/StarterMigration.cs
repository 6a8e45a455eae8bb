namespace Zenravia;

internal static class StarterMigration
{
    /// <summary>Brings the starter itself up to date once the release is verified. The update server names no
    /// starter download and the release archive carries no starter, so this starter has nothing to migrate.</summary>
    internal static Task EnsureAsync(HttpClient http, string root) => Task.CompletedTask;
}
