using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using AspectInjector.Broker;
using NLog;
using LogManager = NLog.LogManager;

namespace Alsano.CommonUtils.AOP {
    /// <summary>
    /// By default it is advised that all references types that are being cached are immutable. 
    /// When you are caching reference types that are mutable you must be extremely careful when manipulating the cached values 
    /// since any changes you make to the objects returned from cache will be reflected anywhere else the cached objects are being referenced. 
    /// If you are going to cache mutable data you need to either 
    /// 1. return a deep copy of the object from the cache 
    /// 2. alert the caller to the fact that they need to treat the returned object as immutable
    /// </summary>
    [Aspect(Scope.Global), Injection(typeof (CacheAttribute))]
    [AttributeUsage (AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class CacheAttribute : Attribute {
        private sealed class CacheItem {
            private readonly Lazy<object> _value;
            public DateTime? ExpiryTime { get; }

            public CacheItem(Func<object> valueFactory, DateTime? expiryTime) {
                // ExecutionAndPublication runs the factory at most once even when several threads
                // read Value together; a thrown exception is cached by the Lazy, which is why
                // GetValue evicts the item.
                _value = new Lazy<object>(valueFactory, LazyThreadSafetyMode.ExecutionAndPublication);
                ExpiryTime = expiryTime;
            }

            public object Value => _value.Value;

            public bool IsExpired(DateTime currentTime) {
                // A null expiry never expires; an expiry equal to now already counts as expired.
                return  ExpiryTime.HasValue && ExpiryTime.Value <= currentTime;
            }
        }

        #region Fields
        private const int DefaultExpirySeconds = 24 * 60 * 60;
        /// <summary>
        /// Sentinel for ExpirySeconds meaning the entry has no expiry time; every other
        /// non-positive value is rejected.
        /// </summary>
        private const int NoExpiry = -1;
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(1);
        private static readonly Regex IpWithPortRegex = new Regex(@"^(\d{1,3}\.){3}\d{1,3}(:\d+)?$|^\[(.*:.*)\](:\d+)?$", RegexOptions.Compiled);
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        // Inner keys are equivalence descriptors produced by GetKey, never object identity.
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, CacheItem>> _cache = new(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<Type, CollectionKind> _collectionKinds = new();
        private static readonly JsonSerializerOptions _keyJsonOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        };
        private static readonly HttpClient _httpClient = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) 
        { 
            Timeout = TimeSpan.FromSeconds(15) 
        };
        #endregion Fields

        #region Properties
        public string Name { get; set; }
        /// <summary>
        ///  Time of expiration in seconds. Default is 1 day.
        /// </summary>
        public int ExpirySeconds { get; set; } = DefaultExpirySeconds;
        /// <summary>
        /// Default is assuming argument ROW order matters.  This can be changed by setting IgnoreListOrder to true on the attribute
        /// </summary> 
        public bool IgnoreListOrder { get; set; }
        public static IReadOnlyList<string> CacheInstancesAddressList { get; set; }
        #endregion Properties

        /// <summary>
        /// Static timer, so one sweep per minute serves every named cache; the first sweep runs one
        /// interval after the type is initialised.
        /// </summary>
        private static readonly Timer _cleanupTimer = new(CleanupExpiredItems, null, CleanupInterval, CleanupInterval);
        /*
         * NOTE: Do not add any logging in this function or any other function that is called within the scope of this function.
         * http://stackoverflow.com/questions/21006956/c-sharp-recursion-using-stackoverflow-logger-exception
         */
        /// <summary>
        /// Aspect for handling caching. 
        /// </summary>
        [Advice(Kind.Around, Targets = Target.Method)]
        public object HandleCache(
            [Argument(Source.Metadata)]MethodBase methodBase, [Argument(Source.ReturnType)] Type returnType, 
            [Argument(Source.Target)]Func<object[], object> methodDelegate, [Argument(Source.Arguments)] object[] arguments, 
            [Argument(Source.Triggers)]Attribute[] attributes) {
            CacheAttribute cacheAttribute = attributes.OfType<CacheAttribute>().FirstOrDefault();
            if (cacheAttribute == null || String.IsNullOrEmpty(cacheAttribute.Name)) {
                throw new ArgumentException("CacheAttribute must have name.");
            }
            // Zero or a negative value other than -1 would produce an item that is already
            // expired.
            if (cacheAttribute.ExpirySeconds <= 0 && cacheAttribute.ExpirySeconds != NoExpiry) {
                throw new ArgumentOutOfRangeException(nameof(ExpirySeconds), cacheAttribute.ExpirySeconds,
                    $"CacheAttribute '{cacheAttribute.Name}': ExpirySeconds must be positive, or {NoExpiry} for no expiry.");
            }
            if (IsValueTask(returnType)) {
                throw new NotSupportedException($"CacheAttribute '{cacheAttribute.Name}': ValueTask return types cannot be cached, use Task instead.");
            }
            // A void method has no result to store, and ref or out parameters carry results the
            // cached value could not reproduce; in parameters are by-ref but read-only and are
            // allowed.
            if (returnType == typeof(void) || returnType?.IsByRef == true || methodBase.GetParameters().Any(parameter =>
                    parameter.IsOut || (parameter.ParameterType.IsByRef && !parameter.IsIn))) {
                throw new NotSupportedException($"CacheAttribute '{cacheAttribute.Name}': void, ref returns, and ref/out parameters cannot be cached.");
            }
            // GetKey throws when methodBase is not a MethodInfo, for instance a constructor.
            string cacheKey = GetKey(methodBase as MethodInfo, returnType, arguments, cacheAttribute.IgnoreListOrder);
            ConcurrentDictionary<string, CacheItem> cacheMap = _cache.GetOrAdd(cacheAttribute.Name, _ => new ConcurrentDictionary<string, CacheItem>(StringComparer.Ordinal));
            if (cacheMap.TryGetValue(cacheKey, out CacheItem cachedItem)) {
                if (!cachedItem.IsExpired(DateTime.UtcNow)) {
                    return GetValue(cacheMap, cacheKey, cachedItem);
                }
                // Removal is conditional on the pair, so an entry another caller has already
                // replaced is left in place.
                cacheMap.TryRemove(new KeyValuePair<string, CacheItem>(cacheKey, cachedItem));
            }
            // The expiry is taken when the item is created, not when the factory finishes, so a
            // slow call shortens its own lifetime.
            DateTime? expiryTime = cacheAttribute.ExpirySeconds == NoExpiry ? null : DateTime.UtcNow.AddSeconds(cacheAttribute.ExpirySeconds);
            CacheItem newItem = null;
            // newItem is captured by the factory before it is assigned, so Invoke receives the
            // same instance that GetOrAdd stores; a conditional eviction then removes only this
            // entry, never a newer one added after it.
            newItem = new CacheItem(() => Invoke(cacheMap, cacheKey, newItem, methodDelegate, arguments), expiryTime);
            // Two callers that miss together both build an item, but only the first one added is
            // stored and returned; the loser's factory is never run, so the method executes once
            // per key.
            CacheItem item = cacheMap.GetOrAdd(cacheKey, newItem);
            return GetValue(cacheMap, cacheKey, item);
        }

        /// <summary>
        /// Four-argument overload: infers the return type from the method and
        /// delegates to the five-argument aspect implementation.
        /// </summary>
        public object HandleCache(MethodBase methodBase, Func<object[], object> methodDelegate, object[] arguments, Attribute[] attributes)
            => HandleCache(methodBase, (methodBase as MethodInfo)?.ReturnType, methodDelegate, arguments, attributes);

        /// <summary>
        /// Returns a Dictionary of all Cache Names and their corresponding cached objects count.
        /// </summary>
        public static Dictionary<string, int> GetCacheNames() => _cache.ToDictionary(outerPair => outerPair.Key, outerPair => outerPair.Value.Count);
        /// <summary>
        /// Clears all the cached objects that are associated with a cache 
        /// name in the input list. Returns true only if the cache for every 
        /// input cache name is cleared.
        /// NOTE: Can add logging in this method, this method is not a function that is called by the aspect
        /// </summary>
        public static bool ClearCacheByName(List<string> cacheNamesList) {
            var msg = "CacheAttribute::ClearCacheByName (" + String.Join(",", cacheNamesList) + ")";
            _logger.Info(msg);
            Console.WriteLine(msg);
            bool succeeded = true;
            foreach (var cacheName in cacheNamesList) {
                // Keeps going after a miss so every listed name is tried; a name with no cache
                // counts as a failure.
                succeeded &= _cache.TryRemove(cacheName, out var _);
            }
            return succeeded;
        }

        /// <summary>
        /// Clear the cache in all service instances.
        /// </summary>
        public static async Task<bool> ClearCacheByNameInAllInstances(List<string> cacheNamesList) {
            bool succeeded = ClearCacheByName(cacheNamesList);
            var addressList = CacheInstancesAddressList;
            // Null or an empty list means there are no other instances, so only the local result
            // counts.
            if (addressList is not { Count: > 0 }) {
                return succeeded;
            }

            // The names are joined first and escaped once, so the commas are sent percent-encoded
            // inside one query value.
            var escapedCacheNames = Uri.EscapeDataString(String.Join(",", cacheNamesList));
            var tasks = addressList
                .Select(address => ClearCacheByNameInInstance(address, escapedCacheNames));
            // True only if the local clear and every remote call all succeeded.
            return (await Task.WhenAll(tasks).ConfigureAwait(false)).All(remoteSucceeded => remoteSucceeded) && succeeded;
        }

        private static object Invoke(ConcurrentDictionary<string, CacheItem> cacheMap, string cacheKey, CacheItem item, Func<object[], object> methodDelegate, object[] arguments) {
            object result = methodDelegate.Invoke(arguments);
            // A task that faults or is cancelled is evicted, so its failure is not
            // served from the cache; a successfully completed task stays cached.
            if (result is Task task) {
                // Fire-and-forget continuation; a successful task stays cached for its full
                // lifetime and awaiting it later returns the stored result.
                task.ContinueWith(
                    _ => cacheMap.TryRemove(new KeyValuePair<string, CacheItem>(cacheKey, item)),
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            return result;
        }

        private static object GetValue(ConcurrentDictionary<string, CacheItem> cacheMap, string cacheKey, CacheItem item) {
            try {
                return item.Value;
            } catch {
                // A failed value factory must not poison the key for its remaining TTL.
                cacheMap.TryRemove(new KeyValuePair<string, CacheItem>(cacheKey, item));
                // Rethrows the original exception so the caller sees the method's own failure.
                throw;
            }
        }

        /// <summary>
        /// AspectInjector cannot await ValueTask or observe its lifetime. Caching
        /// it invites consumption races and lost exceptions, so reject it outright.
        /// </summary>
        private static bool IsValueTask(Type type) => type != null && (type == typeof(ValueTask)
                || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ValueTask<>)));

        /// <summary>
        /// Clears the cache in one configured service instance.
        /// </summary>
        private static async Task<bool> ClearCacheByNameInInstance(string address, string escapedCacheNames) {
            try {
                var url = $"{GetBaseUrl(address)}/api/Cache/ClearCacheByName/?cacheNames={escapedCacheNames}";
                using var response = await _httpClient.DeleteAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    return true;
                }

                _logger.Warn("CacheAttribute::ClearCacheByNameInAllInstances - {0} returned {1}", address, (int) response.StatusCode);
                return false;
            } catch (Exception ex) {
                _logger.Warn(ex, "CacheAttribute::ClearCacheByNameInAllInstances - {0} failed", address);
                return false;
            }
        }

        /// <summary>
        /// Default to HTTPS unless the configured address is an IP address or the URI protocol is HTTP.
        /// </summary>
        private static string GetBaseUrl (string address) {
            // Trailing slashes are trimmed so the appended path does not start with a double
            // slash.
            address = address.Trim().TrimEnd('/');
            if (address.Contains("://")) {
                return address;
            }
            bool useHttp = IpWithPortRegex.IsMatch(address) || address.StartsWith("localhost", StringComparison.OrdinalIgnoreCase);
            return $"{(useHttp ? "http" : "https")}://{address}";
        }

        /// <summary>
        /// Proactively evicts expired not-yet-read entries from every named cache.
        /// CacheItem.IsExpired is the single source of truth, so the timer and the
        /// lazy getter-side check always agree. Removal is conditional to handle a
        /// get-or-create race for the same key.
        /// </summary>
        private static void CleanupExpiredItems(object state) {
            // The timer thread has no caller to receive exceptions, so failures are logged and the
            // next tick retries.
            try {
                var now = DateTime.UtcNow;
                foreach (var cacheMap in _cache.Values) {
                    // Enumerating a ConcurrentDictionary while removing from it is allowed and
                    // does not throw.
                    foreach (var keyValuePair in cacheMap) {
                        if (keyValuePair.Value.IsExpired(now)) {
                            cacheMap.TryRemove(keyValuePair);
                        }
                    }
                }
            } catch (Exception ex) {
                _logger.Error(ex, "CacheAttribute::CleanupExpiredItems failed");
            }
        }

        /// <summary>
        /// Builds the cache key for handled method and its arguments.
        /// </summary>
        private static string GetKey(MethodInfo method, Type returnType, object[] arguments, bool ignoreListOrder) {
            if (method == null) {
                throw new ArgumentNullException(nameof(method));
            }
            ParameterInfo[] parameters = method.GetParameters();
            var key = new StringBuilder();
            // Declaring type, return type, name, generic arguments and parameter types keep
            // overloads and generic instantiations apart, e.g. "N.C::System.Int32
            // Get<System.String>(System.Int32) [Int32:5]".
            key.Append(method.DeclaringType)
                .Append("::")
                .Append(returnType ?? method.ReturnType)
                .Append(' ')
                .Append(method.Name);
            if (method.IsGenericMethod) {
                key.Append('<').AppendJoin(",", method.GetGenericArguments().Select(type => type.ToString())).Append('>');
            }
            key.Append('(').AppendJoin(",", parameters.Select(parameter => parameter.ParameterType.ToString())).Append(')');
            if (arguments is { Length: > 0 }) {
                key.Append(" [");
                for (int i = 0; i < arguments.Length; i++) {
                    if (i > 0) {
                        key.Append(", ");
                    }
                    // Index i corresponds to parameter i.
                    bool ignoreArgument = i < parameters.Length && parameters[i].GetCustomAttribute<CacheKeyIgnoreAttribute>() != null;
                    key.Append(ignoreArgument ? "<ignored>" : GetArgumentKey(arguments[i], ignoreListOrder));
                }
                key.Append(']');
            }
            return key.ToString();
        }

        private static string GetArgumentKey(object arg, bool ignoreListOrder) =>
            GetArgumentKey(arg, ignoreListOrder, new HashSet<object>(ReferenceEqualityComparer.Instance));

        private static string GetArgumentKey(object arg, bool ignoreListOrder, HashSet<object> collectionPath) {
            bool collection = arg is IEnumerable && arg is not string;
            // Add fails only when the same collection is already on the current path, which means
            // it contains itself.
            if (collection && !collectionPath.Add(arg)) {
                throw new NotSupportedException($"CacheAttribute: argument of type '{arg.GetType()}' contains a collection reference cycle and cannot be used as a cache key.");
            }
            try {
                return GetArgumentKeyCore(arg, ignoreListOrder, collectionPath);
            }
            finally {
                if (collection) {
                    // The current path only, not every object ever seen: diamonds and
                    // repeated shared references are not cycles.
                    collectionPath.Remove(arg);
                }
            }
        }

        private static string GetArgumentKeyCore(object arg, bool ignoreListOrder, HashSet<object> collectionPath) {
            if (arg == null) {
                return "null";
            }
            // A cancellation token never affects the result.
            if (arg is CancellationToken) {
                return "~";
            }
            // Normalise the types whose JSON form would be ambiguous or empty.
            switch (arg) {
                case string text:
                    return JsonSerializer.Serialize(text);
                case Enum enumValue:
                    // The D format gives the numeric value, so flags combinations and undefined
                    // values still key distinctly.
                    return $"{enumValue.GetType()}:{enumValue:D}";
                case DateTime dateTime:
                    // The round-trip format keeps ticks and Kind, so times differing only in Kind
                    // get different keys.
                    return "DateTime:" + dateTime.ToString("O", CultureInfo.InvariantCulture);
                case DateTimeOffset dateTimeOffset:
                    return "DateTimeOffset:" + dateTimeOffset.ToString("O", CultureInfo.InvariantCulture);
                case Type type:
                    return "Type:" + type;
            }

            Type runtimeType = arg.GetType();
            // Primitives and common value types use their invariant text form.
            if (runtimeType.IsPrimitive || arg is decimal or Guid or TimeSpan) {
                // The type name prefix keeps Int32:1 apart from Int64:1 and "1" strings.
                return runtimeType.Name + ":" + Convert.ToString(arg, CultureInfo.InvariantCulture);
            }
            if (arg is IDictionary dictionary) {
                // Unordered by contract. Sort so the order in which the dictionary
                // happens to enumerate cannot change the key.
                var entries = new List<string>(dictionary.Count);
                foreach (DictionaryEntry entry in dictionary) {
                    entries.Add(GetArgumentKey(entry.Key, ignoreListOrder, collectionPath) + "="
                        + GetArgumentKey(entry.Value, ignoreListOrder, collectionPath));
                }
                // Sorting complete "key=value" strings makes the result independent of enumeration
                // order.
                entries.Sort(StringComparer.Ordinal);
                return "{" + String.Join(", ", entries) + "}";
            }
            if (arg is IEnumerable enumerable) {
                // Order is significant unless the collection type is unordered
                // or the attribute opts out.
                CollectionKind kind = _collectionKinds.GetOrAdd(runtimeType, GetCollectionKind);
                // Classification is cached per runtime type, so the interface scan is done once
                // per type.
                if (kind == CollectionKind.Lazy) {
                    // Enumerating it here would consume a one-shot sequence, and its
                    // ToString is a type name that cannot identify its content.
                    throw new NotSupportedException($"CacheAttribute: argument of type '{runtimeType}' is a lazy IEnumerable and cannot be used as a cache key. Materialize it (ToList/ToArray) first.");
                }
                var elements = new List<string>();
                foreach (object element in enumerable) {
                    elements.Add(GetArgumentKey(element, ignoreListOrder, collectionPath));
                }
                // Either a set-like type or IgnoreListOrder makes [1, 2] and [2, 1] share one key.
                if (kind == CollectionKind.Unordered || ignoreListOrder) {
                    // An unordered collection's enumeration order is not part of its
                    // contract, so sort by element key. Ordinal is culture-independent
                    // and stable.
                    elements.Sort(StringComparer.Ordinal);
                }
                return "[" + String.Join(", ", elements) + "]";
            }
            string serialized;
            try {
                // Serialize with the runtime type so members of derived types are
                // included; reference cycles are ignored.
                serialized = JsonSerializer.Serialize(arg, runtimeType, _keyJsonOptions);
            } catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException) {
                throw new NotSupportedException($"CacheAttribute: argument of type '{runtimeType}' cannot be used as a cache key (not JSON-serializable).", ex);
            }
            // An empty object from a type that holds instance fields means its
            // state is not visible to the serializer and cannot identify the value.
            if (serialized == "{}" && HasInstanceFields(runtimeType)) {
                throw new NotSupportedException($"CacheAttribute: argument of type '{runtimeType}' has no public properties or fields and cannot be used as a cache key.");
            }
            // The runtime type keeps distinct arguments that happen to serialise
            // alike from colliding on the same key.
            return runtimeType + ":" + serialized;
        }

        /// <summary>
        /// Classifies how an IEnumerable's enumeration order relates to its
        /// equivalence. `Lazy` is unbounded/IQueryable and cannot be keyed at all.
        /// </summary>
        private enum CollectionKind { Lazy, Ordered, Unordered }

        /// <summary>
        /// Classifies a collection type by its published contract. Cached per runtime
        /// type, so the interface inspection runs once per type.
        /// </summary>
        private static CollectionKind GetCollectionKind(Type type) {
            Type[] interfaces = type.GetInterfaces();
            bool Implements(Type genericInterface) =>
                interfaces.Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);

            // Order of enumeration is not part of a set's or dictionary's contract.
            if (Implements(typeof(ISet<>))
                || Implements(typeof(IReadOnlySet<>))
                || Implements(typeof(IDictionary<,>))
                || Implements(typeof(IReadOnlyDictionary<,>))) {
                return CollectionKind.Unordered;
            }
            // Arrays and collections are finite and repeatable sequences, so
            // element order is part of the key; anything else is lazy.
            bool boundedCollection = type.IsArray
                || typeof(ICollection).IsAssignableFrom(type)
                || Implements(typeof(ICollection<>))
                || Implements(typeof(IReadOnlyCollection<>));
            return boundedCollection
                ? CollectionKind.Ordered
                : CollectionKind.Lazy;
        }

        /// <summary>
        /// Walks the whole type hierarchy, so inherited members are still caught.
        /// </summary>
        private static bool HasInstanceFields(Type type) {
            for (Type current = type;
                current != null && current != typeof(object);
                current = current.BaseType) {
                // DeclaredOnly with a walk up the base types also finds private fields of base
                // classes, which GetFields alone would not return.
                if (current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Length > 0) {
                    return true;
                }
            }
            return false;
        }
    }
}
