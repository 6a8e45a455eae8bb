/*
 * Feeds chat-log lines and JSON built in the tests into the client's process-wide stores
 * (PhoneBook, SmsDialogs, GameHistory, GameIdentities, ServerRestarts, RunStatistics) and reads
 * them back through their search and history queries. The constructor points Settings.SharedFolder
 * at one folder shared by the whole class and binds dialogs and history to account 777, so state
 * builds up from test to test. That is why each test signs in under its own nickname and uses its
 * own phone range. Sync tests call PhoneBookSync's apply methods directly with a reply and the
 * batch taken from Pending, as a sync round marks uploads and merges server rows.
 */
using System.Reflection;
using System.Text.Json;
using ValviNor;

/// <summary>
/// Phone book, SMS dialogs, sending, game history and the data syncs, fed with chat-log lines and JSON made
/// here (the licence server always refuses, so replies are applied as the sync applies them). The stores are
/// process-wide singletons, so each test uses its own names and phone numbers.
/// </summary>
[Collection("Client stores")]
public sealed class PhoneBookTests
{
    /// <summary>
    /// Static, so it is created once and every test of the class writes to the same folder.
    /// </summary>
    static readonly string Root = Directory.CreateTempSubdirectory("phone-book-tests-").FullName;
    const int Pid = 4242;

    public PhoneBookTests()
    {
        Settings.SharedFolder = Root;
        // Both stores keep data per account; rebinding 777 before each test undoes the switch to
        // 778 in the dialog test.
        SmsDialogs.Shared.BindAccount(777);
        GameHistory.Shared.BindAccount(777);
    }

    /// <summary>A fresh account sample as CEF reports it, so GameAccounts.Current is this profile.</summary>
    static void SignIn(string server, string nickname) => GameAccounts.Observe(JsonSerializer.SerializeToElement(
        new { game_identity_at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), nickname, server }));

    [Fact]
    public void ChatLogAdsAndSmsPutContactsIntoThePhoneBook()
    {
        // After SignIn, GameAccounts.Current is ROSE/Book_Owner, the profile the observed lines
        // are filed under.
        SignIn("ROSE", "Book_Owner");
        var book = PhoneBook.Shared;
        const string ad = "[12:00:01] [VIP] [Недвижимость] Продам дом у моря | Отправил: Seller_Ad (тел. 700100)";
        book.Observe(ad, Pid);
        // The same ad observed twice still gives a single contact, as Assert.Single below shows.
        book.Observe(ad, Pid);
        book.Observe("[12:00:02] SMS: {FF0000}Привет | Отправитель: Friend_Sms [т. 700200]", Pid);
        // An ordinary chat line with a phone is neither an ad nor an SMS, so 700300 is not added.
        book.Observe("[12:00:03] Chat_Talker: продам дом (тел. 700300)", Pid);
        Assert.Equal("700100", Assert.Single(book.Search("ROSE", "Seller_Ad")).Phone);
        Assert.Equal("Friend_Sms", Assert.Single(book.Search("ROSE", "700200")).Nickname);
        Assert.Empty(book.Search("ROSE", "700300"));
        // Contacts are kept per server: the same nickname on SKY finds nothing.
        Assert.Empty(book.Search("SKY", "Seller_Ad"));
        // New contacts wait in Pending until a sync uploads them, and the book is already written
        // to phone-book.json.
        Assert.Single(book.Pending(), x => x.Nickname == "Seller_Ad");
        Assert.Contains("Seller_Ad", File.ReadAllText(Path.Combine(Settings.PhoneBookFolder, "phone-book.json")));
    }

    [Fact]
    public void PhoneBookKeepsOneContactPerPhoneAndRejectsPlaceholders()
    {
        SignIn("ROSE", "Rules_Owner");
        var book = PhoneBook.Shared;
        // Unknown_12 is rejected as a placeholder name, so no contact is stored for 701001.
        book.Observe("SMS: a | Отправитель: Unknown_12 [т. 701001]", Pid);
        Assert.Null(book.Find("ROSE", "701001"));
        // A line of over 8200 characters is refused by Parse outright.
        Assert.Null(PhoneBook.Parse("SMS: " + new string('a', 8200) + " | Отправитель: Long_Line [т. 701002]"));
        // A newer line for the same phone replaces the older name.
        book.Observe("SMS: a | Отправитель: First_Name [т. 701003]", Pid);
        book.Observe("SMS: b | Отправитель: Second_Name [т. 701003]", Pid);
        Assert.Equal("Second_Name", book.Find("ROSE", "701003")?.Nickname);
        Assert.Empty(book.Search("ROSE", "First_Name"));
    }

    [Fact]
    public void PhoneBookSyncMarksTheUploadAndMergesTheSnapshot()
    {
        SignIn("ROSE", "Sync_Owner");
        var book = PhoneBook.Shared;
        book.Observe("SMS: a | Отправитель: Sent_Contact [т. 710001]", Pid);
        // The contacts a sync would upload, kept so the reply below can be applied against exactly
        // this batch.
        var sent = book.Pending().Where(x => x.Phone == "710001").ToArray();
        // Merged with a time five minutes back and never pending, so this contact counts as
        // already known to the server and can be dropped by a snapshot.
        book.Merge([new("ROSE", "Stale_Contact", "710002", DateTimeOffset.UtcNow.AddMinutes(-5))]);
        // The reply echoes the uploaded contact, adds one only the server has, and gives that one
        // mask 31.
        var reply = JsonSerializer.SerializeToElement(new
        {
            contacts = new object[] { sent[0], new { server = "ROSE", nickname = "Server_Contact", phone = "710003", seen = DateTimeOffset.UtcNow.AddDays(-1) } },
            identities = new { masks = new[] { new { nickname = "Server_Contact", mask = "31" } } }
        });
        // A timed pass merges; the snapshot asked for "71000" drops what it no longer lists (neither newer nor pending).
        PhoneBookSync.ApplyPhoneBook(reply, "ROSE", null, sent, DateTimeOffset.UtcNow);
        Assert.DoesNotContain(book.Pending(), x => x.Phone == "710001");
        Assert.NotNull(book.Find("ROSE", "710002"));
        // The snapshot for prefix 71000 removes 710002, which is under that prefix, missing from
        // the reply, and neither newer nor pending.
        PhoneBookSync.ApplyPhoneBook(reply, "ROSE", "71000", [], DateTimeOffset.UtcNow);
        Assert.Null(book.Find("ROSE", "710002"));
        Assert.Equal("Server_Contact", book.Find("ROSE", "710003")?.Nickname);
        // Identities in the reply feed the dialog masks, shown as "№31", and the phone book search
        // also matches the mask text.
        Assert.Equal("№31", SmsDialogs.IdentityMask(SmsDialogs.Shared.ContactIdentity("ROSE", "710003", "Server_Contact")));
        Assert.Single(book.Search("ROSE", "маска #31"));
    }

    [Fact]
    public void DataRoutesMarkTheSentBatchAndMergeServerRows()
    {
        SignIn("ROSE", "Route_Owner");
        var history = GameHistory.Shared;
        // A pavilion sale seen under ROSE/Route_Owner; the second argument is the source key of
        // the line.
        history.Observe("[12:00:00] Route_Buyer купил в Вашем павильоне Удочка за 100 руб.", "route:1");
        var batch = history.Pending();
        Assert.Contains(batch, x => x.Text.StartsWith("Route_Buyer"));
        // A server row with its own 64-character id, written from another device an hour ago.
        var reply = JsonSerializer.SerializeToElement(new { rows = new[] { new GameHistory.Entry(new string('A', 64), "pavilion", "ROSE",
            "Route_Owner", "Other_Device купил в Вашем павильоне Лодка за 5 руб.", "11:00:00", DateTimeOffset.UtcNow.AddHours(-1)) } });
        // Apply hands the batch to Uploaded and the reply's rows to Merge, so the local entry
        // leaves Pending and the remote one shows in History.
        PhoneBookSync.Apply(reply, batch, history.Uploaded, history.Merge);
        Assert.Empty(history.Pending());
        Assert.Contains(history.History("pavilion", "ROSE", "Route_Owner"), x => x.Text.StartsWith("Other_Device"));
        // A reply without rows fails the route (the sync shows the error); the sent batch already counts as uploaded.
        SmsDialogs.Shared.Observe("SMS: x | Отправитель: Route_Pal [т. 711001]", "route:2");
        var messages = SmsDialogs.Shared.Pending();
        // Without a "rows" property Apply throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => PhoneBookSync.Apply(JsonDocument.Parse("{}").RootElement, messages, SmsDialogs.Shared.Uploaded, SmsDialogs.Shared.Merge));
        Assert.Empty(SmsDialogs.Shared.Pending());
    }

    [Fact]
    public void SmsAndCallsBecomeConversationsWithUnreadCounts()
    {
        SignIn("ROSE", "Dialog_Owner");
        var dialogs = SmsDialogs.Shared;
        var added = new List<SmsDialogs.Message>();
        // Added fires once per newly stored message; the handler is removed in finally because the
        // store is shared.
        dialogs.Added += added.Add;
        try
        {
            const string incoming = "[12:00:00] SMS: Привет, как дела? | Отправитель: Pen_Pal [т. 720001]";
            dialogs.Observe(incoming, "chat:d:1:1");
            // The same line under the same source key is stored once.
            dialogs.Observe(incoming, "chat:d:1:1");
            dialogs.Observe("[12:00:05] SMS: Отлично | Получатель: Pen_Pal [т. 720001]", "chat:d:1:2");
            dialogs.Observe("[12:01:00] Входящий звонок от Pen_Pal [т. 720001]", "chat:d:1:3");
            // A player's chat line that only imitates the SMS format adds no message: Added fires
            // three times, not four.
            dialogs.Observe("[12:02:00] Pen_Pal: SMS: шутка | Отправитель: Pen_Pal [т. 720001]", "chat:d:1:4");
        }
        finally { dialogs.Added -= added.Add; }
        // The three stored messages: the incoming SMS, the reply sent and the incoming call.
        Assert.Equal([false, true, false], added.Select(x => x.Outgoing));
        // What PersonalNotifications sends: an incoming call of the signed-in profile, its text starting with the marker.
        Assert.Equal(("call", "↙ Входящий звонок", "ROSE", "Dialog_Owner"), (added[2].Kind, added[2].Text, added[2].Server, added[2].Owner));
        var conversation = Assert.Single(dialogs.Conversations("ROSE", "Pen_Pal"));
        // Unread counts the incoming SMS and the call but not the outgoing reply; Last is the
        // call's text.
        Assert.Equal((2, "↙ Входящий звонок", "Pen_Pal"), (conversation.Unread, conversation.Last, conversation.DisplayName));
        Assert.Equal(["Привет, как дела?", "Отлично", "↙ Входящий звонок"], dialogs.History("ROSE", "720001").Select(x => x.Text));
        // Conversations are per server, so SKY sees nothing.
        Assert.Empty(dialogs.Conversations("SKY", "Pen_Pal"));
        dialogs.MarkRead("ROSE", "720001");
        var revision = dialogs.Revision;
        dialogs.MarkRead("ROSE", "720001");
        // A second MarkRead on an already read conversation leaves Revision unchanged.
        Assert.Equal(revision, dialogs.Revision);
        Assert.False(dialogs.Conversations("ROSE", "720001").Single().HasUnread);
        // The dialogs are the account's: another licence sees none, and rebinding reloads them from the file.
        dialogs.BindAccount(778);
        Assert.Empty(dialogs.Conversations("ROSE", "720001"));
        dialogs.BindAccount(777);
        // Unread is still 0 after rebinding, so the read state was kept in the file.
        Assert.Equal(0, dialogs.Conversations("ROSE", "720001").Single().Unread);
    }

    [Fact]
    public void DialogMasksAndRenamesApply()
    {
        SignIn("ROSE", "Mask_Owner");
        var dialogs = SmsDialogs.Shared;
        dialogs.Observe("SMS: hi | Отправитель: Masked_Pal [т. 730001]", "chat:m:1");
        // Gives Masked_Pal mask 12 on ROSE, after which the conversation is found by "маска №12".
        GameIdentities.Merge(JsonDocument.Parse("""{"identities":{"masks":[{"nickname":"Masked_Pal","mask":"12"}]}}""").RootElement, "ROSE");
        var conversation = Assert.Single(dialogs.Conversations("ROSE", "маска №12"));
        Assert.Equal(("№12", "Masked_Pal", "12"), (conversation.Mask, conversation.DisplayName, dialogs.KnownMask("ROSE", "Masked_Pal")));
        // A text carrying no identity comes back as the name unchanged, with an empty mask.
        Assert.Equal(("Выберите диалог", ""), (SmsDialogs.IdentityName("Выберите диалог"), SmsDialogs.IdentityMask("Выберите диалог")));
        var at = DateTimeOffset.UtcNow;
        // Renames of a contact and of the owner both carry into the stored conversation and
        // history.
        GameIdentities.Apply(new("ROSE", "Masked_Pal", "Renamed_Pal", at));
        GameIdentities.Apply(new("ROSE", "Mask_Owner", "Mask_Owner_New", at));
        Assert.Equal("Renamed_Pal", Assert.Single(dialogs.Conversations("ROSE", "730001")).Nickname);
        Assert.Equal("Mask_Owner_New", dialogs.History("ROSE", "730001").Single().Owner);
    }

    [Fact]
    public async Task SendingValidatesTheInputBeforeTheGameAndTheBridge()
    {
        SignIn("ROSE", "Send_Owner");
        var contact = new PhoneBook.Contact("ROSE", "Pen_Pal", "720001", DateTimeOffset.UtcNow);
        // The same message covers a blank text, 121 characters and a line break.
        const string invalid = "Введите сообщение до 120 символов без переносов строк";
        Assert.Equal(invalid, await PhoneBookActions.Send(contact, " "));
        Assert.Equal(invalid, await PhoneBookActions.Send(contact, new string('a', 121)));
        Assert.Equal(invalid, await PhoneBookActions.Send(contact, "a\nb"));
        // A phone with a dash is rejected before the server check.
        Assert.Equal("Некорректный номер", await PhoneBookActions.Send(contact with { Phone = "72-0001" }));
        Assert.Equal("Выберите текущий сервер игры", await PhoneBookActions.Send(contact with { Server = "SKY" }));
        // Exactly 120 characters passes validation and reaches the game lookup, which fails with
        // no game running.
        Assert.Equal("Игра не найдена", await PhoneBookActions.Send(contact, new string('a', 120)));
        // Without text the contact is called instead, and it reaches the same lookup.
        Assert.Equal("Игра не найдена", await PhoneBookActions.Send(contact));
        // The bridge takes only "/call N" and "/sms N text"; without a CEF session nothing is sent.
        Assert.False(await BackgroundPhoneCommand.Send("/sms 720001 a\nb"));
        Assert.False(await BackgroundPhoneCommand.Send("/call 720001"));
    }

    [Fact]
    public void ChatLogAndBridgeFillTheGameHistory()
    {
        SignIn("ROSE", "History_Owner");
        var history = GameHistory.Shared;
        var added = new List<GameHistory.Entry>();
        history.Added += added.Add;
        // Six lines: an ad, an event, a rename, a sale with a colour code and a space in the
        // price, a robbery, and a chat line imitating a sale.
        string[] lines = [
            "[13:00:01] [Разное] Куплю лодку | Отправил: Boat_Buyer (тел. 740001)",
            "[13:00:02] Мероприятие «Гонки» начнется через 5 мин. Участников зарегистрировано: 2/50",
            "[13:00:03] Old_Racer сменил ник на New_Racer",
            "[13:00:04] {FFFFFF}Shop_Client купил в Вашем павильоне Удочка за 1 500 руб.",
            "[13:00:05] Ваш дом был ограблен, поэтому некоторые функции дома могут не работать до восстановления",
            "[13:00:06] Shop_Client: купил в Вашем павильоне всё за 1 руб."];
        try
        {
            for (var index = 0; index < lines.Length; index++) history.Observe(lines[index], $"chat:h:1:{index}");
            // Repeating the first line under its source key adds nothing.
            history.Observe(lines[0], "chat:h:1:0");
        }
        finally { history.Added -= added.Add; }
        // Five kinds for six lines: the imitated sale in chat is not recorded.
        Assert.Equal(["ads", "events", "nickname", "pavilion", "robbery"], added.Select(x => x.Kind));
        // The clock comes from the line's timestamp even with a colour code after it.
        Assert.Equal("13:00:04", added[3].Clock);
        // The owner matches case-insensitively, so "history_owner" finds History_Owner's sale.
        Assert.Single(history.History("pavilion", "ROSE", "history_owner"), x => x.Text.StartsWith("Shop_Client"));
        Assert.Empty(history.History("pavilion", "ROSE", "Someone_Else"));
        // Sales are per owner, while ads are visible under any owner on the server.
        Assert.Contains(history.History("ads", "ROSE", "Someone_Else"), x => x.Text.Contains("Boat_Buyer"));
        Assert.Contains(("ROSE", "History_Owner"), history.Profiles());
        // The rename line was recorded, so Old_Racer resolves to New_Racer.
        Assert.Equal("New_Racer", GameIdentities.Resolve("ROSE", "Old_Racer", DateTimeOffset.UtcNow.AddMinutes(-1)));
        // A restart announced in chat is paired with the restart the bridge reports.
        var posted = DateTimeOffset.Now;
        // A warning ten minutes ahead, matched below by the bridge's restart at posted plus ten
        // minutes, so Group marks the incident planned.
        ServerRestarts.ObserveChat($"[{posted:HH:mm:ss}] Внимание! Сервер будет автоматически перезагружен через 10 минут");
        var id = new string('B', 64);
        ServerRestarts.Observe(JsonSerializer.SerializeToElement(new[] { new { id, server = "ROSE", at = posted.AddMinutes(10).ToString("o"),
            stage = "restart", remainingSeconds = (int?)null, expectedAt = (string?)null } }));
        var incident = Assert.Single(ServerRestarts.Group(history.History("restarts", "ROSE", "")), x => x.Restart?.Id == id);
        Assert.True(incident.Planned);
        // A chat log over 256 KiB is read from its tail, even where the tail begins inside a Cyrillic letter.
        var log = Path.Combine(Root, "chatlog.txt");
        // 140000 letters of two UTF-8 bytes make 280000 bytes, more than 262144; the length is
        // then made odd, so a tail of the last 262144 bytes would start on a letter's second byte.
        var bytes = System.Text.Encoding.UTF8.GetBytes(new string('ж', 140_000) + $"\n[{posted:HH:mm:ss}] Внимание! Сервер будет автоматически перезагружен через 30 минут\n");
        File.WriteAllBytes(log, bytes.Length % 2 == 1 ? bytes : [.. bytes, (byte)'\n']);
        ServerRestarts.RecoverChat(log);
        // "30 минут" parses as a warning with 1800 remaining seconds.
        Assert.Contains(history.History("restarts", "ROSE", ""), x => ServerRestarts.Parse(x.Text) is { Stage: "warning", RemainingSeconds: 1800 });
    }

    [Fact]
    public void StatisticsSyncResendsOnlyChangedPayloadsAndMergesCloudRuns()
    {
        // Fingerprint is private, so it is called through reflection.
        var fingerprint = typeof(StatisticsSync).GetMethod("Fingerprint", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Of(RunStatistics.Run run) => (string)fingerprint.Invoke(null, [run])!;
        var started = DateTimeOffset.UtcNow.AddMinutes(-20);
        var run = new RunStatistics.Run { Id = "sync-run-1", Game = "Корабль-призрак", Started = started, Finished = started.AddMinutes(5), Candy = 3, Experience = 10 };
        var sent = Of(run);
        run.Pid = 9;
        run.OwnerName = "Other_Name";
        // Pid and OwnerName do not enter the fingerprint, so changing them triggers no resend;
        // Candy does, so it changes the value.
        Assert.Equal(sent, Of(run));
        run.Candy = 4;
        Assert.NotEqual(sent, Of(run));
        // Cloud runs merge by id: a repeat adds nothing, a corrected copy replaces the stored one.
        RunStatistics.Shared.MergeCloud([run]);
        // Same id with Finished at 4 minutes instead of 5: the corrected copy replaces the stored
        // one.
        RunStatistics.Shared.MergeCloud([new RunStatistics.Run { Id = "sync-run-1", Game = run.Game, Started = started, Finished = started.AddMinutes(4), Candy = 4, Experience = 10 }]);
        Assert.Equal(started.AddMinutes(4), Assert.Single(RunStatistics.Shared.History, x => x.Id == "sync-run-1").Finished);
    }
}
