/*
 * Abstract non-generic base for enumerable row collections; the internal constructor and abstract
 * members keep subclasses inside this assembly.
 */
using System;
using System.Collections;

namespace Quest.FastData.Linq
{
	public abstract class AEnumerableFastRowCollection : IEnumerable
	{
		internal AEnumerableFastRowCollection()
		{
		}

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return null;
		}

		#endregion

		internal abstract Type ElementType
		{
			get;
		}

		internal abstract FastTable Table
		{
			get;
		}
	}
}
