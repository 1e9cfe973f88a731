/*
 * Keeps short-lived strings or JSON-serialized objects in the shared IDistributedCache and returns
 * a random DataToken for fetching them. Each entry key is the store name, a colon and the token,
 * so stores with different names can share one cache without colliding. Pull reads an entry and
 * then removes it, while Peek leaves it in place. Both throw KeyNotFoundException when the entry
 * is absent or expired. The object methods wrap the string ones with System.Text.Json.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Galvaza.Shared.Generic;

namespace Galvaza.Shared.Services.DataStore
{
    public sealed class DataStoreService : IDataStoreService
    {
        private readonly IDistributedCache _cache;
        private readonly DistributedCacheEntryOptions _cacheOptions;
        private readonly string _prefix;
        /// <summary>
        /// Absolute cap on every entry: whatever the sliding timeout, an entry is gone seven days
        /// after it was written.
        /// </summary>
        private static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(7);

        /// <summary>
        /// The store name comes from the DI service key, and an unkeyed resolution falls back to
        /// "Default". For a store named "Orders" the prefix is "Orders:", so token abc is cached as
        /// "Orders:abc".
        /// </summary>
        public DataStoreService(IDistributedCache cache, [ServiceKey] object? key, IServiceProvider sp)
        {
            _cache = cache;
            var name = key?.ToString() ?? DataStoreServiceExtensions.DefaultStore;
            _prefix = $"{name}:";
            // The TimeOut is registered under the same name as this store; when none is registered
            // unboxing the missing service throws here at construction.
            var timeOut = sp.GetKeyedService<TimeOut>(name);
            // Both limits apply together: with the default five-minute TimeOut, an entry expires
            // after five minutes without access or after seven days, whichever comes first.
            _cacheOptions = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = MaximumLifetime,
                SlidingExpiration = timeOut.Value,
            };
        }

        public async Task<DataToken> PushAsync(string value, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(value);

            DataToken key = DataToken.Generate(32);
            // Values are stored as UTF-8 bytes, and Pull and Peek decode them with the same
            // encoding.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);

            await _cache.SetAsync(GetCacheKey(key), bytes, _cacheOptions, ct);
            return key;
        }

        public DataToken Push(string value)
        {
            ArgumentNullException.ThrowIfNull(value);

            DataToken key = DataToken.Generate(32);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);

            _cache.Set(GetCacheKey(key), bytes, _cacheOptions);
            return key;
        }

        public async Task<string> PullAsync(DataToken key, CancellationToken ct = default)
        {
            string cacheKey = GetCacheKey(key);
            byte[]? encodedValue = await _cache.GetAsync(cacheKey, ct);

            if (encodedValue == null)
            {
                throw CreateMissingKeyException(key);
            }

            // The entry is removed only after a successful read, so a missing key throws without
            // touching the cache. A second Pull of the same token then throws
            // KeyNotFoundException.
            await _cache.RemoveAsync(cacheKey, ct);
            return System.Text.Encoding.UTF8.GetString(encodedValue);
        }

        public string Pull(DataToken key)
        {
            string cacheKey = GetCacheKey(key);
            byte[]? encodedValue = _cache.Get(cacheKey);

            if (encodedValue == null)
            {
                throw CreateMissingKeyException(key);
            }

            _cache.Remove(cacheKey);
            return System.Text.Encoding.UTF8.GetString(encodedValue);
        }

        public async Task<string> PeekAsync(DataToken key, CancellationToken ct = default)
        {
            byte[]? encodedValue = await _cache.GetAsync(GetCacheKey(key), ct);

            // The entry stays, so a token can be peeked any number of times until it expires or is
            // pulled.
            return encodedValue != null
                ? System.Text.Encoding.UTF8.GetString(encodedValue)
                : throw CreateMissingKeyException(key);
        }

        public string Peek(DataToken key)
        {
            byte[]? encodedValue = _cache.Get(GetCacheKey(key));

            return encodedValue != null
                ? System.Text.Encoding.UTF8.GetString(encodedValue)
                : throw CreateMissingKeyException(key);
        }

        public Task<DataToken> PushObjectAsync<T>(T value, JsonSerializerOptions? options = null, CancellationToken ct = default)
            => PushAsync(Serialize(value, options), ct);

        public DataToken PushObject<T>(T value, JsonSerializerOptions? options = null)
            => Push(Serialize(value, options));

        /// <summary>
        /// PullAsync has already removed the entry before deserializing, so a payload that fails to
        /// deserialize is still gone from the store.
        /// </summary>
        public async Task<T> PullObjectAsync<T>(DataToken key, JsonSerializerOptions? options = null, CancellationToken ct = default)
            => Deserialize<T>(await PullAsync(key, ct), options, key);

        public T PullObject<T>(DataToken key, JsonSerializerOptions? options = null)
            => Deserialize<T>(Pull(key), options, key);

        public async Task<T> PeekObjectAsync<T>(DataToken key, JsonSerializerOptions? options = null, CancellationToken ct = default)
            => Deserialize<T>(await PeekAsync(key, ct), options, key);

        public T PeekObject<T>(DataToken key, JsonSerializerOptions? options = null)
            => Deserialize<T>(Peek(key), options, key);

        /// <summary>
        /// Prefix plus the token's string value, used exactly as held with no case folding.
        /// </summary>
        private string GetCacheKey(DataToken key) => _prefix + key;

        private static string Serialize<T>(T value, JsonSerializerOptions? options)
        {
            // Runs before any token is generated or anything is written, so pushing a null object
            // throws ArgumentNullException and stores nothing.
            ArgumentNullException.ThrowIfNull(value);
            return JsonSerializer.Serialize(value, options);
        }

        private static T Deserialize<T>(string payload, JsonSerializerOptions? options, DataToken key)
        {
            try
            {
                // A payload of JSON null yields null for reference types, which is reported the
                // same way as malformed JSON.
                return JsonSerializer.Deserialize<T>(payload, options)
                    ?? throw new InvalidOperationException($"The data stored under key '{key}' could not be deserialized to {typeof(T).FullName}.");
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException(
                    $"The data stored under key '{key}' could not be deserialized to {typeof(T).FullName}.", ex);
            }
        }

        private static KeyNotFoundException CreateMissingKeyException(DataToken key) =>
            new KeyNotFoundException($"The specified key '{key}' was not found in the transient data store.");
    }
}
