namespace Zenravia.Support;

// The streamer card's balance rule: blank or ASCII digits only.
static class StreamerBalanceValidation
{
    internal static bool IsValid(string? text) => string.IsNullOrWhiteSpace(text) || text.Trim().All(char.IsAsciiDigit);
}
