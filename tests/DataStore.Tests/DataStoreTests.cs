/*
 * Exercises the data store through dependency injection: named and default registrations share one
 * distributed cache, a pull removes an entry while a peek keeps it, objects travel as JSON, tokens
 * have a fixed format and JSON form, and expiry follows a settable clock. Store builds a fresh
 * provider, so entries never carry over between tests.
 */
using System.Text;
using System.Text.Json;
using Galvaza.Shared.Services.DataStore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Internal;

namespace DataStore.Tests;

public class DataStoreTests
{
    private sealed record Item(string Name, int Count);

    private sealed record Holder(DataToken Token);

    /// <summary>
    /// Lets a test move time forward by assigning UtcNow, so expiry can be checked without waiting.
    /// </summary>
    private sealed class TestClock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }

    private static IDataStoreService Store() =>
        new ServiceCollection().AddDataStore(TimeSpan.FromMinutes(5)).BuildServiceProvider()
            .GetRequiredService<IDataStoreService>();

    [Fact]
    public void RegisterStores_UnkeyedIsDefault_NamedStoresKeepApartInOneCache()
    {
        var sp = new ServiceCollection()
            .AddDataStore(TimeSpan.FromMinutes(5))
            .AddDataStore(TimeSpan.FromMinutes(5), "other")
            .BuildServiceProvider();
        var store = sp.GetRequiredService<IDataStoreService>();
        var other = sp.GetRequiredKeyedService<IDataStoreService>("other");

        var token = store.Push("shared");
        Assert.Equal("shared", sp.GetRequiredKeyedService<IDataStoreService>(DataStoreServiceExtensions.DefaultStore).Peek(token));

        var otherToken = other.Push("apart");
        Assert.Throws<KeyNotFoundException>(() => store.Peek(otherToken));
        // Named stores write into the same distributed cache, prefixing each key with the store
        // name and a colon and keeping the text as UTF-8 bytes.
        var raw = sp.GetRequiredService<IDistributedCache>().Get("other:" + otherToken);
        Assert.Equal("apart", Encoding.UTF8.GetString(raw!));
    }

    [Fact]
    public async Task HandOffText_PullReturnsAndRemoves()
    {
        var store = Store();

        var token = store.Push("héllo wörld ✓");
        Assert.Equal("héllo wörld ✓", store.Pull(token));
        Assert.Throws<KeyNotFoundException>(() => store.Pull(token));

        var asyncToken = await store.PushAsync("async ✓");
        Assert.Equal("async ✓", await store.PullAsync(asyncToken));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => store.PullAsync(asyncToken));

        Assert.Throws<ArgumentNullException>(() => store.Push(null!));
    }

    [Fact]
    public async Task Peek_ReturnsAndKeeps()
    {
        var store = Store();
        var token = await store.PushAsync("kept");

        Assert.Equal("kept", store.Peek(token));
        Assert.Equal("kept", await store.PeekAsync(token));
        Assert.Equal("kept", store.Pull(token));
    }

    [Fact]
    public async Task HandOffObjects_RoundTripWithOptions_BadPayloadsThrow()
    {
        var store = Store();
        var camel = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        var item = new Item("box", 3);

        var token = store.PushObject(item, camel);
        // With the camel-case options the stored payload is plain JSON text, so Peek returns it
        // unchanged.
        Assert.Equal("""{"name":"box","count":3}""", store.Peek(token));
        Assert.Equal(item, store.PeekObject<Item>(token, camel));
        Assert.Equal(item, store.PullObject<Item>(token, camel));
        Assert.Equal(item, await store.PullObjectAsync<Item>(await store.PushObjectAsync(item)));

        // Text that is not JSON, and JSON null, both surface as InvalidOperationException rather
        // than a serializer exception or a null result.
        Assert.Throws<InvalidOperationException>(() => store.PullObject<Item>(store.Push("not json")));
        Assert.Throws<InvalidOperationException>(() => store.PullObject<Item>(store.Push("null")));
        Assert.Throws<ArgumentNullException>(() => store.PushObject<Item>(null!));
    }

    [Fact]
    public void Tokens_AreRandomHex_SerialiseAsStrings_CompareIgnoringCase()
    {
        var store = Store();
        var first = store.Push("a");

        // A token's value is 64 lowercase hexadecimal characters, and two pushes get different
        // tokens.
        Assert.Matches("^[0-9a-f]{64}$", first.Value);
        Assert.NotEqual(first, store.Push("b"));
        Assert.Throws<ArgumentOutOfRangeException>(() => DataToken.Generate(0));

        var json = JsonSerializer.Serialize(new Holder(first));
        // A token serialises as a bare JSON string, and reading null or an empty string fails with
        // different exception types.
        Assert.Equal($$"""{"Token":"{{first}}"}""", json);
        Assert.Equal(first, JsonSerializer.Deserialize<Holder>(json)!.Token);
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<DataToken>("null"));
        Assert.Throws<ArgumentException>(() => JsonSerializer.Deserialize<DataToken>("\"\""));

        // Tokens built from strings compare equal regardless of letter case.
        Assert.Equal((DataToken)"AB12", (DataToken)"ab12");
    }

    [Fact]
    public void Expiry_SlidesWithReads_CappedAtSevenDays_FirstTimeoutKept()
    {
        var clock = new TestClock();
        // The clock is set only on the first registration yet also governs the long store, and the
        // later 30-minute default registration does not replace the one-minute timeout.
        var sp = new ServiceCollection()
            .AddDataStore(TimeSpan.FromMinutes(1), options => options.Clock = clock)
            .AddDataStore(TimeSpan.FromMinutes(30))
            .AddDataStore(TimeSpan.FromDays(2), "long")
            .BuildServiceProvider();
        var store = sp.GetRequiredService<IDataStoreService>();
        var idle = store.Push("idle");
        var read = store.Push("read");

        // Reading at 40 seconds slides only that entry: at 80 seconds the unread one, past its
        // one-minute timeout, is gone, while the read one lasts until 100 seconds.
        clock.UtcNow += TimeSpan.FromSeconds(40);
        store.Peek(read);
        clock.UtcNow += TimeSpan.FromSeconds(40);
        Assert.Throws<KeyNotFoundException>(() => store.Peek(idle));
        Assert.Equal("read", store.Pull(read));

        var longStore = sp.GetRequiredKeyedService<IDataStoreService>("long");
        var capped = longStore.Push("capped");
        // Six daily reads keep the two-day sliding window alive; after 1.5 more days the entry is
        // 7.5 days old, still inside its sliding window up to day 8 but past the seven-day cap
        // from its push.
        for (var day = 0; day < 6; day++)
        {
            clock.UtcNow += TimeSpan.FromDays(1);
            longStore.Peek(capped);
        }
        clock.UtcNow += TimeSpan.FromDays(1.5);
        Assert.Throws<KeyNotFoundException>(() => longStore.Peek(capped));
    }
}
