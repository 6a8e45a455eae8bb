namespace ValviNor;

/// <summary>SMS and call history of the signed-in game profiles, read from the chat log.</summary>
internal sealed class SmsDialogs
{
    internal sealed record Message(string Id, string Kind, string Server, string Owner, string Nickname, string Phone,
        string Text, bool Outgoing, DateTimeOffset At);
    internal sealed record Conversation(string Server, string Nickname, string Phone, DateTimeOffset At, int Unread, string Identity, string Last);
    internal static readonly SmsDialogs Shared = new();
    internal event Action<Message>? Added;
    internal int Revision { get; private set; }
    internal void BindAccount(long id) { }
    internal void Observe(string line, string source) { }
    internal void RenameOwner(string server, string oldName, string newName, DateTimeOffset at) { }
    internal string? KnownMask(string server, string nickname) => null;
    internal string ContactIdentity(string server, string phone, string nickname) => nickname;
    internal static string IdentityMask(string identity) => "";
    internal static string IdentityName(string identity) => identity;
    internal void Open(PhoneBook.Contact contact) { }
    internal Conversation[] Conversations(string server, string query) => [];
    internal Message[] History(string server, string phone) => [];
    internal void MarkRead(string server, string phone) { }
}
