/*
 * Contract of the transient data store: put a string or object in and get a DataToken back, then
 * read it once with Pull or repeatedly with Peek.
 */
using System.Threading;

using System.Text.Json;

namespace Galvaza.Shared.Services.DataStore;
public interface IDataStoreService
{
    Task<DataToken> PushAsync(string value, CancellationToken ct = default);
    DataToken Push(string value);

    /// <summary>
    /// In DataStoreService a pulled entry is removed, and a missing or expired token throws
    /// KeyNotFoundException.
    /// </summary>
    Task<string> PullAsync(DataToken key, CancellationToken ct = default);
    string Pull(DataToken key);

    Task<string> PeekAsync(DataToken key, CancellationToken ct = default);
    string Peek(DataToken key);

    /// <summary>
    /// The object variants use System.Text.Json with the given options.
    /// </summary>
    Task<DataToken> PushObjectAsync<T>(T value, JsonSerializerOptions? options = null, CancellationToken ct = default);
    DataToken PushObject<T>(T value, JsonSerializerOptions? options = null);

    Task<T> PullObjectAsync<T>(DataToken key, JsonSerializerOptions? options = null, CancellationToken ct = default);
    T PullObject<T>(DataToken key, JsonSerializerOptions? options = null);

    Task<T> PeekObjectAsync<T>(DataToken key, JsonSerializerOptions? options = null, CancellationToken ct = default);
    T PeekObject<T>(DataToken key, JsonSerializerOptions? options = null);
}
