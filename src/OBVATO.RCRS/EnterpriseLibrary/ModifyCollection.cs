/*
 * Implements IDictionary by delegating to an inner Dictionary. It departs from the inner
 * dictionary only in the KeyValuePair Add, which overwrites an existing key instead of throwing.
 * Every other member passes straight through, so enumeration order, Keys, Values and the
 * exceptions thrown all come from the inner Dictionary.
 */
using System;
using System.Collections.Generic;

namespace OBVATO.RCRS.EnterpriseLibrary
{
    public class ModifyCollection<keyType, valueType> : IDictionary<keyType, valueType>
    {
        private Dictionary<keyType, valueType> _modifies;
        public ModifyCollection()
        {
            _modifies = new Dictionary<keyType, valueType>();

        }
        #region IDictionary<string,object> 成员
        /// <summary>
        /// Keeps Dictionary semantics: a duplicate key throws ArgumentException, unlike the pair
        /// overload below.
        /// </summary>
        public void Add(keyType key, valueType value)
        {
            _modifies.Add(key, value);
        }

        public bool ContainsKey(keyType key)
        {
            return _modifies.ContainsKey(key);
        }

        /// <summary>
        /// Returns the inner dictionary's live key view, which reflects later additions and
        /// removals.
        /// </summary>
        public ICollection<keyType> Keys
        {
            get { return _modifies.Keys; }
        }

        public bool Remove(keyType key)
        {
            return _modifies.Remove(key);
        }

        public bool TryGetValue(keyType key, out valueType value)
        {
            return _modifies.TryGetValue(key,out value);
        }

        public ICollection<valueType> Values
        {
            get { return _modifies.Values; }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key; the setter adds a new entry or
        /// overwrites an existing one.
        /// </summary>
        public valueType this[keyType key]
        {
            get
            {
                return _modifies[key];
            }
            set
            {
                _modifies[key] = value;
            }
        }

        #endregion

        #region ICollection<KeyValuePair<string,object>> 成员

        //替换IDictionary.Add
        public void Add(KeyValuePair<keyType, valueType> item)
        {
            // Upsert: for example, adding (Name, b) after (Name, a) leaves a single entry holding
            // b.
            if (_modifies.ContainsKey(item.Key))
            {
                _modifies[item.Key] = item.Value;
            }
            else
            {
                _modifies.Add(item.Key, item.Value);
            }
        }

        public void Clear()
        {
            _modifies.Clear();
        }

        /// <summary>
        /// Matches only when both key and value are equal, unlike ContainsKey.
        /// </summary>
        public bool Contains(KeyValuePair<keyType, valueType> item)
        {
            return ((ICollection<KeyValuePair<keyType, valueType>>)_modifies).Contains(item);
        }

        public void CopyTo(KeyValuePair<keyType, valueType>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<keyType, valueType>>)_modifies).CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _modifies.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the entry only if its stored value also equals item.Value.
        /// </summary>
        public bool Remove(KeyValuePair<keyType, valueType> item)
        {
            return ((ICollection<KeyValuePair<keyType, valueType>>)_modifies).Remove(item);
        }

        #endregion

        #region IEnumerable<KeyValuePair<string,object>> 成员

        public IEnumerator<KeyValuePair<keyType, valueType>> GetEnumerator()
        {
            return _modifies.GetEnumerator();
        }

        #endregion

        #region IEnumerable 成员

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _modifies.GetEnumerator();
        }

        #endregion
    }
}
