/*
 * Wraps a Dictionary so Unity can serialize it. The live data sits in a private Dictionary, and
 * Unity's serialization callbacks copy it to and from two parallel serialized lists. Before
 * serialization the lists are rebuilt from the dictionary; after deserialization the dictionary is
 * rebuilt from the lists, pairing entries by index. The IDictionary members forward to the inner
 * dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Serialization;
using UnityEngine;


namespace Drasario.Common
{
    [Serializable]
    public abstract class SerializableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        private Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        #region ISerializationCallbackReceiver Members

        public void OnBeforeSerialize()
        {
			keysList.Clear();
			valuesList.Clear();
			// A Dictionary's Keys and Values enumerate in matching order, so index i of both lists
			// describes one entry.
			keysList.InsertRange(0, _dictionary.Keys);
			valuesList.InsertRange(0, _dictionary.Values);
        }

        public void OnAfterDeserialize()
        {
            _dictionary.Clear();

            // Entries are paired by index. A key that appears again is logged and skipped, so its
            // first occurrence wins.
            for (int i=0; i < keysList.Count; i++)
            {
                if (_dictionary.ContainsKey(keysList[i]))
                {
                    Logger.LogError(GetType().Name,"The key " + keysList[i] + " is already contained in the Dictionary. Value : " + valuesList[i]);
                }
                else
                {
                    _dictionary.Add(keysList[i], valuesList[i]);
                }
            }
        }

        #endregion

        #region IDictionary<TKey,TValue> Members

        public int Count
        {
            get { return _dictionary.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public ICollection<TKey> Keys
        {
            get { return _dictionary.Keys; }
        }

        public ICollection<TValue> Values
        {
            get { return _dictionary.Values; }
        }

        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
            set { _dictionary[key] = value; }
        }

        public void Clear()
        {
            _dictionary.Clear();
        }

        public void Add(KeyValuePair<TKey, TValue> value)
        {
            _dictionary.Add(value.Key, value.Value);
        }

        public bool Contains(KeyValuePair<TKey, TValue> value)
        {
            if (_dictionary.ContainsKey(value.Key))
            {
                // Matches only when the key exists and its stored value equals the pair's value
                // under object.Equals.
                return object.Equals(_dictionary[value.Key], value.Value);
            }

            return false;
        }

        public bool Remove(KeyValuePair<TKey, TValue> value)
        {
            // Removes the key only if its current value matches, so a pair holding a different
            // value leaves the entry in place.
            return Contains(value) && _dictionary.Remove(value.Key);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("Array is null");
            }

            // Throws before writing anything when the room from arrayIndex to the end cannot hold
            // every entry.
            if (array.Length - arrayIndex < _dictionary.Count)
            {
                throw new ArgumentOutOfRangeException("Index is out of range");
            }

            foreach (KeyValuePair<TKey, TValue> item in _dictionary)
            {
                array[arrayIndex] = item;
                ++arrayIndex;
            }
        }

        public void Add(TKey key, TValue value)
        {
            _dictionary.Add(key, value);
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public bool ContainsValue(TValue value)
        {
            return _dictionary.ContainsValue(value);
        }

        public bool Remove(TKey key)
        {
            return _dictionary.Remove(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        /// <summary>
        /// A foreach written directly on this type binds to this public method and yields items
        /// typed as object. Going through IEnumerable&lt;KeyValuePair&lt;TKey, TValue&gt;&gt; gives
        /// typed pairs.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        #endregion

        public Dictionary<TKey, TValue> AsDictionary()
        {
            // Shallow copy: keys and values are shared, but adding or removing entries in the copy
            // leaves this instance unchanged.
            return new Dictionary<TKey, TValue>(_dictionary);
        }

        public Dictionary<TKey, TValue> AsDictionaryDeep(Func<TValue, TValue> CloneFunc)
        {
            // Presized to the current count and given the same comparer. Each value passes through
            // CloneFunc, while keys are reused as they are.
            Dictionary<TKey, TValue> newDictionary = new Dictionary<TKey, TValue>(_dictionary.Count, _dictionary.Comparer);

            foreach (KeyValuePair<TKey, TValue> entry in _dictionary)
            {
                newDictionary.Add(entry.Key, CloneFunc(entry.Value));
            }

            return newDictionary;
        }

        /// <summary>
        /// These lists only mirror the dictionary around serialization; the other members do not
        /// keep them in step.
        /// </summary>
        [SerializeField]
		private List<TKey> keysList = new List<TKey>();

        [SerializeField]
		private List<TValue> valuesList = new List<TValue>();
    }
}
