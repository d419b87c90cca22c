/*
 * Exception for disk write problems in FastData, optionally carrying an Ignorable flag that only
 * its internal constructors can set.
 */
using System;

namespace Quest.FastData
{
	/// <summary>
	/// This exception is thrown if there is a problem writing to disk
	/// </summary>
	public sealed class FastDataException : Exception
	{
		/// <summary>
		/// Stays false unless the (bool, string) constructor sets it.
		/// </summary>
		public readonly bool Ignorable;

		internal FastDataException(string message)
			: base(message)
		{
		}

		internal FastDataException(bool ignorable, string message)
			: base(message)
		{
			this.Ignorable = ignorable;
		}


		internal FastDataException(string message, Exception exc)
			: base(message, exc)
		{
		}
	}
}
