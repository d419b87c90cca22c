/*
 * Describes one column of a FastTable and its settings, plus a free-form table of extended
 * properties. Every setter compares with the current value and raises PropertyChanged only on a
 * real change, so repeated assignments do not wake listeners. A column can be built from a name
 * and type, or copied from a System.Data.DataColumn or from another FastColumn, and GetDataColumn
 * turns it back into a DataColumn. The event field is NonSerialized, so serialization carries the
 * settings but not the subscribers.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;

namespace Quest.FastData
{
	[Serializable]
	[DebuggerDisplay("{ColumnName}")]
	public sealed class FastColumn : IDisposable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool allowDBNull;
		private string caption;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string columnName;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Type dataType;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private object defaultValue;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Hashtable extendedProperties;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int maxLength;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool readOnly;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool unique;
		[NonSerialized]
		private EventHandler propertyChanged;

		#region Private Methods

		private void RaisePropertyChanged()
		{
			if (propertyChanged != null)
			{
				propertyChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region Properties

		public bool AllowDBNull
		{
			get
			{
				return allowDBNull;
			}
			set
			{
				if (allowDBNull != value)
				{
					allowDBNull = value;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// The getter falls back to the column name only while caption is null. The setter stores
		/// null as an empty string, so after assigning null the caption reads as empty, not as the
		/// name.
		/// </summary>
		public string Caption
		{
			get
			{
				return (caption ?? columnName);
			}
			set
			{
				string cap = value ?? "";
				if (caption != cap)
				{
					caption = cap;
					RaisePropertyChanged();
				}
			}
		}

		/// <summary>
		/// A null name is stored as an empty string.
		/// </summary>
		public string ColumnName
		{
			get
			{
				return columnName;
			}
			set
			{
				string name = value ?? "";
				if (columnName != name)
				{
					columnName = name;
					RaisePropertyChanged();
				}
			}
		}

		public Type DataType
		{
			get
			{
				return dataType;
			}
			set
			{
				if (dataType != value)
				{
					dataType = value;
					RaisePropertyChanged();
				}
			}
		}

		public object DefaultValue
		{
			get
			{
				return defaultValue;
			}
			set
			{
				// Raises the event when a null becomes a value, or when the new value differs by
				// Equals from the old one. Assigning null over null, or an equal value, does
				// nothing.
				if ((defaultValue == null && value != null) || (defaultValue != null && !defaultValue.Equals(value)))
				{
					defaultValue = value;
					RaisePropertyChanged();
				}
			}
		}

		public Hashtable ExtendedProperties
		{
			get
			{
				// Created on first access. GetDataColumn and the copy constructor check the field
				// itself, so reading them never creates an empty table.
				if (extendedProperties == null)
				{
					extendedProperties = new Hashtable();
				}
				return extendedProperties;
			}
		}

		public int MaxLength
		{
			get
			{
				return maxLength;
			}
			set
			{
				if (maxLength != value)
				{
					maxLength = value;
					RaisePropertyChanged();
				}
			}
		}

		public bool ReadOnly
		{
			get
			{
				return readOnly;
			}
			set
			{
				if (readOnly != value)
				{
					readOnly = value;
					RaisePropertyChanged();
				}
			}
		}

		public bool Unique
		{
			get
			{
				return unique;
			}
			set
			{
				if (unique != value)
				{
					unique = value;
					RaisePropertyChanged();
				}
			}
		}

		#endregion

		public event EventHandler PropertyChanged
		{
			add
			{
				propertyChanged += value;
			}
			remove
			{
				propertyChanged -= value;
			}
		}

		#region Public Methods

		/// <summary>
		/// Builds a System.Data.DataColumn with the same settings. Caption is copied only when set,
		/// and the default only when it is neither null nor DBNull, leaving DataColumn's own
		/// default otherwise. Extended properties are added entry by entry to the new column's
		/// empty collection.
		/// </summary>
		public DataColumn GetDataColumn()
		{
			DataColumn column = new DataColumn(columnName, dataType);
			column.AllowDBNull = allowDBNull;

			if (caption != null)
            {
				column.Caption = caption;
            }

			if (defaultValue != null && !(defaultValue is DBNull))
            {
				column.DefaultValue = defaultValue;
            }
			
			if (extendedProperties != null)
			{
				foreach (DictionaryEntry kvp in extendedProperties)
				{
					column.ExtendedProperties.Add(kvp.Key, kvp.Value);
				}
			}

			column.MaxLength = maxLength;
			column.ReadOnly = readOnly;
			column.Unique = unique;
			
			return column;
		}

        #endregion

        /// <summary>
        /// A new column allows nulls, defaults to DBNull.Value and uses -1 for MaxLength, which
        /// DataColumn treats as no limit.
        /// </summary>
        public FastColumn(string columnName, Type dataType, string caption)
        {
            this.dataType = dataType;
            this.columnName = columnName ?? "";
            this.allowDBNull = true;
            this.caption = caption;
            this.defaultValue = DBNull.Value;
            this.maxLength = -1;
        }

        public FastColumn(string columnName, Type dataType)
            : this(columnName, dataType, null)
        {
        }

        public FastColumn(string columnName)
            : this(columnName, typeof(string))
        {
        }

        /// <summary>
        /// Copies a DataColumn's settings. Its extended properties go into a new Hashtable only
        /// when there are any, and the entries are shared, not cloned.
        /// </summary>
        public FastColumn(DataColumn column)
        {
            this.allowDBNull = column.AllowDBNull;
            this.caption = column.Caption;
            this.columnName = column.ColumnName;
            this.dataType = column.DataType;
            this.defaultValue = column.DefaultValue;

            if (column.ExtendedProperties.Count > 0)
            {
                this.extendedProperties = new Hashtable(column.ExtendedProperties);
            }

            this.maxLength = column.MaxLength;
            this.readOnly = column.ReadOnly;
            this.unique = column.Unique;
        }

        /// <summary>
        /// Copies another column's settings but not its subscribers. Caption is read through the
        /// property, so a source without a caption gives the copy its column name as an explicit
        /// caption.
        /// </summary>
        public FastColumn(FastColumn column)
        {
            this.allowDBNull = column.AllowDBNull;
            this.caption = column.Caption;
            this.columnName = column.ColumnName;
            this.dataType = column.DataType;
            this.defaultValue = column.DefaultValue;

            if (column.extendedProperties != null && column.extendedProperties.Count > 0)
            {
                this.extendedProperties = new Hashtable(column.ExtendedProperties);
            }

            this.maxLength = column.MaxLength;
            this.readOnly = column.ReadOnly;
            this.unique = column.Unique;
        }

        #region IDisposable Members

        /// <summary>
        /// Drops all subscribers and empties the extended properties; the column's other settings
        /// stay readable.
        /// </summary>
        public void Dispose()
        {
            this.propertyChanged = null;
            if (this.extendedProperties != null)
            {
                this.extendedProperties.Clear();
            }
        }

        #endregion
    }
}
