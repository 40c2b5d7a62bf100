using System.Collections.Generic;

namespace NntpApp.util
{
	/// <summary>
	/// Dictionary whose indexer returns the default value for a missing key instead of throwing.
	/// Setting through the indexer adds or overwrites; Add still throws on a duplicate key.
	/// </summary>
	public class Map<K, V> : Dictionary<K, V>
	{
		public Map()
		{
		}

		public Map(IDictionary<K, V> other)
			: base(other)
		{
		}

		public new V this[K key]
		{
			get
			{
				V value;
				TryGetValue(key, out value);
				return value;
			}
			set { base[key] = value; }
		}

		public V Get(K key)
		{
			return this[key];
		}
	}
}
