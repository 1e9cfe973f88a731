/*
 * Registers named transient data stores with dependency injection. Each call adds the in-memory
 * distributed cache unless an IDistributedCache is already registered, then adds a TimeOut and a
 * DataStoreService keyed by the store name, and the service reads that TimeOut. A call without a
 * name also exposes the "Default" store as the unkeyed IDataStoreService.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Galvaza.Shared.Services.DataStore
{
    public static class DataStoreServiceExtensions
    {
        public const string DefaultStore = "Default";

        public static IServiceCollection AddDataStore(
            this IServiceCollection services,
            TimeSpan defaultTimeout,
            string? name = null)
        {
            return services.AddDataStore(defaultTimeout, _ => { }, name);
        }

        public static IServiceCollection AddDataStore(
            this IServiceCollection services,
            TimeSpan defaultTimeout,
            Action<MemoryDistributedCacheOptions> configureOptions,
            string? name = null)
        {
            // A blank or whitespace name maps to "Default", but only a null name, checked below,
            // adds the unkeyed alias.
            string storeName = string.IsNullOrWhiteSpace(name) ? DefaultStore : name;

            // These options configure the one shared MemoryDistributedCache; every registration's
            // action runs in turn, so a later one overrides what an earlier one set, for every store.
            services.Configure(configureOptions);

            services.TryAdd(ServiceDescriptor.Singleton<IDistributedCache, MemoryDistributedCache>());

            // TryAdd keeps the first timeout registered for a name, so registering the same name
            // twice ignores the second timeout.
            services.TryAddKeyedSingleton(typeof(TimeOut), storeName,
                (sp, key) => (TimeOut)defaultTimeout);

            services.TryAddKeyedSingleton<IDataStoreService, DataStoreService>(storeName);

            if (name == null)
            {
                services.TryAddSingleton<IDataStoreService>(sp =>
                    sp.GetRequiredKeyedService<IDataStoreService>(DefaultStore));
            }

            return services;
        }
    }
}
