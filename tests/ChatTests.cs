/*
 * These tests build chat-server JSON in memory and run it through the static ChatRules helpers,
 * checking the values the chat view works with. They cover the allowed rooms with their badges and
 * kept selection, message pages merged into an id-keyed dictionary with an older-page flag, search
 * query strings and date checks, notice decisions and candidates, the mention query at the caret,
 * author grouping and the unread divider, and stickers, screenshots and a size-capped image cache.
 * Every test builds its own collections; only the emoji test reads embedded resources from the
 * assembly that holds ChatRules.
 */
using System.Text.Json;
using ValviNor.UI;

namespace ValviNor.Tests;

/// <summary>
/// The community chat's rules for what the chat server sends (rooms, message pages, notices,
/// mentions, media), fed with JSON made here. The chat routes themselves stay behind the licence.
/// </summary>
public sealed class ChatTests
{
    /// <summary>
    /// Clone returns an element that does not depend on the JsonDocument it was parsed from, so it
    /// stays valid after the helper returns.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    /// <summary>
    /// Each id becomes a message whose id is the number as a string and whose text is "#" plus that
    /// number, so Range(95, 11) yields ids "95" through "105".
    /// </summary>
    private static JsonElement Page(IEnumerable<int> ids, bool hasMore, params string[] deleted) => Json(JsonSerializer.Serialize(new
    {
        messages = ids.Select(id => new { id = id.ToString(), author = "Anna_Lee", text = "#" + id }),
        deletedIds = deleted,
        hasMore,
    }));

    [Fact]
    public void Rooms_OnlyAllowedOnesWithBadgesAndTheSelectionKept()
    {
        var rooms = ChatRules.Rooms(Json("""
            {"rooms":[{"id":"general","name":"общий","description":"","allowed":true,"unread":4,"lastReadId":"120","mentions":2},
            {"id":"staff","name":"staff","description":"","allowed":false,"unread":9},
            {"id":"modules","name":"модули","description":"","allowed":true,"unread":3},
            {"id":"news","name":"новости","description":"","allowed":true}]}
            """));
        // The staff room is dropped because it is not allowed; the remaining rooms keep their
        // server order.
        Assert.Equal(new[] { "general", "modules", "news" }, rooms.Select(r => r.Id));
        // Mentions win over unread; a room with nothing new has no pill.
        Assert.Equal(new[] { "@ 2", "+3", "" }, rooms.Select(r => r.Badge));
        // The news room sends no unread, mentions or lastReadId fields, so it reads as "0", 0 and
        // 0.
        Assert.Equal(("#  новости", "0", 0, 0), (rooms[2].ChannelLabel, rooms[2].LastReadId, rooms[2].Unread, rooms[2].Mentions));
        // After the rebuild the open room stays open; a vanished one falls back to the first room,
        // and nothing is selected when no room is allowed.
        Assert.Equal("modules", ChatRules.Keep(rooms, "modules")?.Id);
        Assert.Equal("general", ChatRules.Keep(rooms, "staff")?.Id);
        // When no room is allowed, the rebuilt list is empty and Keep has nothing to fall back to.
        Assert.Null(ChatRules.Keep(ChatRules.Rooms(Json("""{"rooms":[{"id":"staff","name":"staff","description":"","allowed":false}]}""")), "staff"));
    }

    [Fact]
    public void Messages_NewestThenOlderPagesAndTheSearchOrJumpFilters()
    {
        // Keyed by message id, so a merged page adds new messages and overwrites ones with the
        // same id.
        var held = new Dictionary<string, JsonElement>();
        var newest = Page(Enumerable.Range(95, 11), true);
        ChatRules.Merge(held, newest);
        Assert.True(ChatRules.OlderAvailable(null, held.Count, false, newest));
        // Ids are compared as numbers: "95" is older than "100".
        Assert.Equal("95", ChatRules.Oldest(held.Keys));

        var older = Page(Enumerable.Range(1, 94), false);
        ChatRules.Merge(held, older);
        Assert.False(ChatRules.OlderAvailable("95", held.Count, true, older));
        // The 11 newest ids plus the 94 older ones give 105 held messages, and the oldest is now
        // "1".
        Assert.Equal(("1", 105), (ChatRules.Oldest(held.Keys), held.Count));

        // A refresh of the newest page replaces messages, drops deleted ones and, with more than
        // 100 held, keeps the older-page flag it cannot know about.
        var refresh = Json("""{"messages":[{"id":"105","author":"Anna_Lee","text":"изменено"}],"deletedIds":["100"],"hasMore":true}""");
        ChatRules.Merge(held, refresh);
        Assert.False(ChatRules.OlderAvailable(null, held.Count, false, refresh));
        // Id 105 is replaced in place and id 100 is removed, so 105 − 1 = 104 messages remain.
        Assert.Equal((104, "изменено"), (held.Count, held["105"].GetProperty("text").GetString()));
        // An empty key set has no oldest id.
        Assert.Null(ChatRules.Oldest([]));

        // The space is percent-encoded, an empty "to" still appears as "to=", and a null jump id
        // adds no "around" parameter.
        Assert.Equal("&search=a%20b&author=Anna_Lee&from=2025-10-01&to=", ChatRules.Filters("a b", "Anna_Lee", "2025-10-01", "", null));
        Assert.Equal("&search=&author=&from=&to=&around=42", ChatRules.Filters("", "", "", "", "42"));
        // An empty date passes, meaning no date filter, and 2024-02-29 is valid because 2024 is a
        // leap year.
        Assert.True(ChatRules.ValidDate("") && ChatRules.ValidDate("2024-02-29"));
        // 2025 is not a leap year; the dotted and unpadded forms are rejected as well.
        Assert.False(ChatRules.ValidDate("2025-02-29") || ChatRules.ValidDate("31.10.2025") || ChatRules.ValidDate("2025-1-5"));
    }

    [Fact]
    public void Notices_FollowTheRoomModeAndAMentionIsNeverDemotedByActivity()
    {
        // The arguments are the room mode, whether the message mentions the user, and whether the
        // user is looking at it.
        Assert.True(ChatRules.NotificationAllowed("all", false, false));
        Assert.True(ChatRules.NotificationAllowed("default", true, false) && ChatRules.NotificationAllowed("mentions", true, false));
        Assert.False(ChatRules.NotificationAllowed("default", false, false) || ChatRules.NotificationAllowed("mentions", false, false));
        Assert.False(ChatRules.NotificationAllowed("none", true, false));
        // A message the user is looking at never notifies.
        Assert.False(ChatRules.NotificationAllowed("all", true, true));

        var data = Json("""
            {"mentions":[{"room":"general","id":"7","author":"Zenravia","text":"@Anna_Lee"}],
            "activity":[{"room":"general","id":"7","author":"Zenravia","text":"@Anna_Lee"},{"room":"modules","id":"8","author":"Mark","text":"привет"}]}
            """);
        // Message general:7 appears in both lists but yields one candidate, keyed "room:id", and
        // it is personal because it is in the mentions list.
        var candidates = ChatRules.Candidates(data.GetProperty("mentions"), data);
        Assert.Equal((2, true, false), (candidates.Count, candidates["general:7"].personal, candidates["modules:8"].personal));

        // The modules row omits every field, so it takes the defaults: mode "default", desktop on
        // and sound off.
        var settings = ChatRules.Preferences(Json("""{"preferences":[{"room":"general","mode":"all","desktop":false,"sound":true},{"room":"modules"}]}""")).ToArray();
        Assert.Equal(("general", "all", false, true), settings[0]);
        Assert.Equal(("modules", "default", true, false), settings[1]);
    }

    [Fact]
    public void MentionPicker_OpensOnlyForTheAtWordAtTheCaret()
    {
        // The result is the index of the "@" and the text between it and the caret.
        Assert.Equal((0, ""), ChatRules.MentionQuery("@", 1));
        Assert.Equal((7, "An"), ChatRules.MentionQuery("привет @An", 10));
        // The query stops at the caret, so only "Ann" is returned even though the word continues.
        Assert.Equal((0, "Ann"), ChatRules.MentionQuery("@Anna_Lee привет", 4));
        // Not inside an address, not once the word is finished, not past 32 characters.
        Assert.Equal((-1, ""), ChatRules.MentionQuery("mail@An", 7));
        Assert.Equal((-1, ""), ChatRules.MentionQuery("@Anna ", 6));
        // Thirty-three characters follow the "@", one more than the 32 allowed.
        Assert.Equal((-1, ""), ChatRules.MentionQuery("@" + new string('a', 33), 34));
    }

    [Fact]
    public void Feed_GroupsOneAuthorsRowsAndPlacesTheUnreadDivider()
    {
        // Each message gets an author id and a time of day on the same date, and optionally a
        // reply object.
        JsonElement Message(long author, string at, bool reply = false) => Json($$"""{"authorId":{{author}},"author":"A","createdAt":"2025-10-31T{{at}}:00Z"{{(reply ? ",\"reply\":{\"id\":\"1\"}" : "")}}}""");
        Assert.True(ChatRules.Grouped(Message(11, "18:00"), Message(11, "18:04")));
        // A gap of four minutes keeps two rows together; five minutes splits them.
        Assert.False(ChatRules.Grouped(Message(11, "18:00"), Message(11, "18:05")));
        Assert.False(ChatRules.Grouped(Message(11, "18:00"), Message(12, "18:01")));
        // A reply always starts its own group, even from the same author a minute later.
        Assert.False(ChatRules.Grouped(Message(11, "18:00"), Message(11, "18:01", reply: true)));

        // "10" is the first id numerically above the last read id 9.
        Assert.Equal("10", ChatRules.FirstUnread(["9", "10", "11"], 9));
        Assert.Null(ChatRules.FirstUnread(["9", "10", "11"], 11));
        // A last read id of 0 gives no divider.
        Assert.Null(ChatRules.FirstUnread(["9", "10", "11"], 0));
    }

    [Fact]
    public void Media_StickerScreenshotsAndTheScreenshotCacheLimit()
    {
        var message = Json("""{"sticker":"1f389","attachments":[{"id":"0b6f3c1e-2a4d-4f7b-9c1a-5d2e8f9a0b1c","name":"Карта.png"},{"id":"1c7a4d2f-3b5e-4a8c-8d2b-6e3f9a0b1c2d"}]}""");
        Assert.Equal("1f389", ChatRules.Sticker(message));
        // An attachment without a name is shown as "Скриншот".
        Assert.Equal(new[] { ("0b6f3c1e-2a4d-4f7b-9c1a-5d2e8f9a0b1c", "Карта.png"), ("1c7a4d2f-3b5e-4a8c-8d2b-6e3f9a0b1c2d", "Скриншот") }, ChatRules.Screens(message));
        Assert.Equal((null, 0), (ChatRules.Sticker(Json("""{"sticker":null}""")), ChatRules.Screens(Json("{}")).Count()));

        var cache = new Dictionary<string, byte[]>();
        // 30 << 20 bytes is 30 MiB.
        ChatRules.Remember(cache, "a", new byte[30 << 20]);
        ChatRules.Remember(cache, "b", new byte[1 << 20]);
        Assert.Equal(2, cache.Count);
        // 31 MiB held plus 3 MiB passes 32 MiB: the cache starts over with the new image.
        ChatRules.Remember(cache, "c", new byte[3 << 20]);
        Assert.Equal(new[] { "c" }, cache.Keys);
    }

    [Fact]
    public void Emoji_CatalogHasTheHeartInItsCategoriesAndEveryPictureIsEmbedded()
    {
        var assembly = typeof(ChatRules).Assembly;
        using var stream = assembly.GetManifestResourceStream("Zenravia.Emoji.Catalog")!;
        var catalog = JsonSerializer.Deserialize<ChatEmoji.Entry[]>(stream)!;
        Assert.Equal("Сердца", catalog.Single(e => e.Name.StartsWith("Сердце heart", StringComparison.Ordinal) && e.Emoji == "❤\uFE0F").Category);
        // Distinct keeps the order of first appearance, so the category order is checked as well.
        Assert.Equal(new[] { "Лица", "Жесты", "Сердца", "Символы", "Еда" }, catalog.Select(e => e.Category).Distinct());
        // Every catalog code must have an embedded PNG under the same resource prefix.
        Assert.All(catalog, e => Assert.NotNull(assembly.GetManifestResourceInfo("Zenravia.Emoji." + e.Code + ".png")));
    }
}
