/*
 * A hash set of T built on a Dictionary whose keys are the elements and whose values are one
 * shared placeholder object. Add and Remove report whether the set changed, and two sets are equal
 * when they hold the same elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace NntpApp.util
{
	public class Set<T> : IEnumerable, IEnumerable<T>
	{
		Dictionary<T, object> dictionary = new Dictionary<T, object>();

		public Set()
		{
		}

		public Set(ICollection<T> col)
		{
			AddAll(col);
		}

		public Set(Set<T> other)
		{
			foreach (T value in other)
				Add(value);
		}

        /// <summary>
        /// One shared placeholder is stored as every value, and only the keys carry meaning.
        /// </summary>
        static object Flag = new object();

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary> Gets the number of elements in this set. </summary>
		public int Count
		{
			get { return dictionary.Count; }
		}

		/// <summary> Checks if the specified object is contained in the set. </summary>
		public bool Contains(T obj)
		{
			return dictionary.ContainsKey(obj);
		}

        /// <summary> Removes the specified object from the set. </summary>
        public bool Remove(T obj)
        {
            if (!Contains(obj))
                return false;
            dictionary.Remove(obj);
            return true;
        }

		/// <summary> Adds adds the specified element if it does not already exist</summary>
		public bool Add(T obj)
		{
			// Duplicates are ignored and reported by returning false, so building from a
			// collection with repeats keeps one copy of each.
			if (Contains(obj))
				return false;
			dictionary.Add(obj, Flag);
			return true;
		}

        /// <summary>
        /// Returns the dictionary's live key collection, which reflects later changes to the set.
        /// </summary>
        public ICollection<T> GetEntries()
        {
            return dictionary.Keys;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return dictionary.Keys.GetEnumerator();
        }

        public List<T> GetEntriesSortedList()
        {
            List<T> list = new List<T>(dictionary.Keys);
            // Sorts with the default comparer, which needs T to be comparable.
            list.Sort();
            return list;
        }

		public void RemoveAll(ICollection<T> col)
		{
			foreach (T t in col)
				Remove(t);
		}

		public void AddAll(ICollection<T> col)
		{
			foreach (T t in col)
				Add(t);
		}

		public override bool Equals(object obj)
		{
			Set<T> other = obj as Set<T>;
			// Equal counts, plus every element of the other set being contained here, mean both
			// hold the same elements.
			if (other == null || other.Count != Count)
				return false;
			foreach (T t in other)
				if (!Contains(t))
					return false;
			return true;
		}

		public override int GetHashCode()
		{
			// The count serves as the hash, which stays consistent with Equals because equal sets
			// have equal counts.
			return Count;
		}

		public override string ToString()
		{
			StringBuilder str = new StringBuilder();
			str.Append("{");
			bool first = true;
			foreach (T obj in this)
			{
				if (!first)
					str.Append(", ");
				first = false;
				str.Append(obj);
			}
			str.Append("}");
			return str.ToString();
		}

        public void Clear()
        {
            dictionary.Clear();
        }
	}
}
