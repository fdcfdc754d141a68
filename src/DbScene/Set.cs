/*
 * Minimal hash set that stores items as Dictionary keys with null values. Adding a duplicate is
 * ignored, and enumeration yields keys typed as object in no defined order.
 */
using System.Collections;
using System.Collections.Generic;

namespace DbScene
{
    public class Set<T> : IEnumerable
    {
        private Dictionary<T, object> m_dict = new Dictionary<T, object>();

        public IEnumerator GetEnumerator()
        {
            return m_dict.Keys.GetEnumerator();
        }

        public int Count
        {
            get { return m_dict.Count; }
        }

        public void Add(T t)
        {
            // The ContainsKey check avoids the ArgumentException that Dictionary.Add throws on a
            // duplicate key.
            if (!m_dict.ContainsKey(t))
            {
                m_dict.Add(t, null);
            }
        }

        public void Clear()
        {
            m_dict.Clear();
        }

        public bool Contains(T t)
        {
            return m_dict.ContainsKey(t);
        }

        public bool Remove(T t)
        {
            return m_dict.Remove(t);
        }
    }
}
