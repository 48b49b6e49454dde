/*
 * Wraps a Dictionary whose indexer setter overwrites a repeated key instead of refusing it, and
 * records that key in DuplicateKeys so collisions can be inspected after loading. Reads,
 * TryGetValue, Count and enumeration pass straight to the inner dictionary.
 */
using System.Collections.Generic;
using System.Linq;

namespace Alsano.CommonUtils.Misc
{
    public class DictionaryWithDuplicatesKeys<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        public HashSet<TKey> DuplicateKeys { get; } = new HashSet<TKey>();

        private Dictionary<TKey, TValue> _dict = new Dictionary<TKey, TValue>();
        
        /// <summary>
        /// Each access builds a new list, so changing it leaves the dictionary untouched.
        /// </summary>
        public List<TValue> Values => _dict.Values.ToList();
        public List<TKey> Keys => _dict.Keys.ToList();

        public TValue this[TKey key]
        {
            get => _dict[key];
            set
            {
                // Setting "a" to 1 and then to 2 leaves the value 2 and puts "a" in DuplicateKeys.
                if (_dict.ContainsKey(key))
                {
                    DuplicateKeys.Add(key);
                }
                _dict[key] = value;
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dict.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _dict.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count => _dict.Count;
    }
}
