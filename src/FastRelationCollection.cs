using System;
using System.Collections;
using System.Collections.Generic;

namespace Quest.FastData
{
    public sealed class FastRelationCollection : IList<FastRelation>
    {
        List<FastRelation> list = new List<FastRelation>();

        /// <summary>
        /// False for the lists that ChildRelations and ParentRelations read out of a FastSet,
        /// whose relations the set's own collection has registered already.
        /// </summary>
        private readonly bool registers = true;

        public FastRelationCollection()
        {
        }

        internal FastRelationCollection(bool registers)
        {
            this.registers = registers;
        }

        private void RegisterRelation(FastRelation item)
        {
            if (!registers)
                return;
            foreach (FastColumn col in item.ChildColumns)
            {
                item.ChildTable.AddIndex(col);
            }
        }

        private void UnregisterRelation(FastRelation item)
        {
            if (!registers)
                return;
            foreach (FastColumn col in item.ChildColumns)
            {
                item.ChildTable.RemoveIndex(col);
            }
        }

        #region IList<FastRelation> Members

        /**
         * Returns the index of the specified relation
         * @param item 
         *  the relation whose index is to be returned
         * @return
         *  the index of the specified relation or -1 
         *  if the the relation does not exist in the collection
         */
        public int IndexOf(FastRelation item)
        {
            return list.IndexOf(item);
        }

        /**
         * Inserts a relation into the collection
         * @param index
         *  the index to insert the relation at.  
         *  All relations currently at >= index will be shifted up by 1
         * @param item
         *  the relation to be inserted
         */
        public void Insert(int index, FastRelation item)
        {
            list.Insert(index, item);
            RegisterRelation(item);
        }

        /**
         * Removes the relation at a specified index
         * @param index
         *  the index of the relation to be removed
         */
        public void RemoveAt(int index)
        {
            FastRelation item = list[index];
            list.RemoveAt(index);
            UnregisterRelation(item);
        }

        FastRelation IList<FastRelation>.this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public FastRelation this[int index]
        {
            get
            {
                return list[index];
            }
        }
        #endregion

        #region ICollection<FastRelation> Members

        /**
         * Adds a relation to the end of the collection
         * @param item
         *  the relation to be added
         */
        public void Add(FastRelation item)
        {
            list.Add(item);
            RegisterRelation(item);
        }

        /**
         * Removes all relations from the collection
         */
        public void Clear()
        {
            foreach (FastRelation r in list)
            {
                UnregisterRelation(r);
            }

            list.Clear();
        }

        /**
         * Determines whether the collection contains the specified relation
         * @param item
         *  the specified relation to check for
         * @return
         *  true if the collection contains the relation, false otherwise
         */
        public bool Contains(FastRelation item)
        {
            return list.Contains(item);
        }

        /**
         * Determines whether the collection contains the specified relation name
         * @param name
         *   the name of the relation to check for
         * @return
         *  true if the collection contains the relation, false otherwise
         */
        public bool Contains(string name)
        {
            foreach (FastRelation rel in list)
            {
                if (rel.Name == name)
                    return true;
            }
            return false;
        }

        /**
         * Access the relation of a given name
         * @param name
         *  the name of the relation to return
         * @return
         *  the relation whose name is {@code name}
         * @throws FastDataException
         *  if the collection does not contain a relation with such a name
         */
        public FastRelation this[string name]
        {
            get
            {
                foreach (FastRelation rel in list)
                {
                    if (rel.Name == name)
                        return rel;
                }
                throw new FastDataException(string.Format("Doesn't contain relation {0}",name));
            }
        }

        /**
         * Copies the entire collection to a compatible one-dimensional array,
         * starting at a specified index of the target array.
         * @param array
         *  the array to be copied to
         * @param arrayIndex
         *  the first index to copy relations to
         */
        public void CopyTo(FastRelation[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        /**
         * Removes a specified relation from the collection
         * @param item
         *  the relation to be removed
         * @return 
         *  true if the relation was successfully removed, false otherwise
         */
        public bool Remove(FastRelation item)
        {
            if (list.Remove(item))
            {
                UnregisterRelation(item);
                return true;
            }
            return false;
        }

        /**
         * Returns the number of elements in the collection
         * @returns
         *  The number of elements in the collection
         */
        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        /**
         * Determines whether the collection is read-only
         * @returns
         *  true if the collection is read-only, false otherwise
         */
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region IEnumerable<FastRelation> Members

        /**
         * Returns an enumerator that iterates over this collection
         * @returns
         *  an enumerator that iterates over this collection
         */
        public IEnumerator<FastRelation> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
        #endregion
    }
}
