using System.Collections.Generic;

namespace Ipp.Core.Helpers {
    /// <summary>
    /// Wraps a List seeded with default items; the first Add clears those defaults and later Adds
    /// append, so adding values replaces the defaults instead of extending them. Create(1, 2)
    /// followed by Add(5) and Add(6) leaves 5, 6.
    /// </summary>
    public class ClearOnFirstAddList<T> : ICollection<T> {
        private readonly IList<T> listImplementation;
        /// <summary>
        /// Nothing sets this back to true, so only the very first Add clears. Remove and Clear
        /// leave it alone, so after a Remove but before any Add, the next Add still empties the
        /// list.
        /// </summary>
        private bool firstAdd = true;

        private ClearOnFirstAddList(params T[] items) {
            // The params array is copied into a new List, so later changes to the caller's array
            // do not show up here.
            listImplementation = new List<T>(items);
        }

        public void Add(T item) {
            if(firstAdd) {
                Clear();
                firstAdd = false;
            }
            listImplementation.Add(item);
        }

        public void Clear() {
            listImplementation.Clear();
        }

        public bool Contains(T item) {
            return listImplementation.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex) {
            listImplementation.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item) {
            return listImplementation.Remove(item);
        }

        public int Count {
            get { return listImplementation.Count; }
        }

        public bool IsReadOnly {
            // Forwards the wrapped List's answer, which is false, so callers treat the collection
            // as writable.
            get { return listImplementation.IsReadOnly; }
        }

        public IEnumerator<T> GetEnumerator() {
            return listImplementation.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return ((System.Collections.IEnumerable)listImplementation).GetEnumerator();
        }

        /// <summary>
        /// The only way to build an instance, since the constructor is private.
        /// </summary>
        public static ClearOnFirstAddList<T> Create(params T[] items) {
            return new ClearOnFirstAddList<T>(items);
        }
    }
}
