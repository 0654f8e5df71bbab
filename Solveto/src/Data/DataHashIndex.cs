/*
 * Keeps a hash lookup from one DataTable column's values to the rows holding them, so rows can be
 * found by key without scanning the table. Each key maps to a single DataRow, or to an ArrayList
 * once a second row shares that key. Rows whose column is null sit in a separate list. In an
 * automatic update mode the index follows the table's row events and rebuilds itself on entering
 * that mode; in Manual mode it changes only when Update is called. Uniqueness is enforced as rows
 * are added, with a ConstraintException on a repeated key.
 */
using System.Collections;
using System.Data;
using System.Collections.Specialized;

namespace Solveto.Data
{
	public class DataHashIndex : System.IDisposable
	{
		public readonly DataColumn Column;

		private DataIndexUpdateMode _updateMode;
		private bool _isUnique;
		private Hashtable _index;
		/// <summary>
		/// Rows whose column value is null; they never enter the hashtable, and a null key in the
		/// lookups is answered from here.
		/// </summary>
		private ArrayList NullRows = new ArrayList();

		public DataHashIndex(DataColumn column,bool isUnique,DataIndexUpdateMode updateMode)
		{
			if(column == null)
				throw new System.ArgumentNullException("DataColumn");
			Column = column;
			DataTable dataTable = column.Table;

			// Key comparison follows the table's CaseSensitive setting, so with it off, string
			// keys that differ only in case land on the same entry.
			_index = dataTable.CaseSensitive ? 
				new Hashtable() : CollectionsUtil.CreateCaseInsensitiveHashtable();

			IsUnique = isUnique;
			UpdateMode = updateMode;
		}

		public void Dispose()
		{
			UpdateMode = DataIndexUpdateMode.Manual;
			Clear();
		}

		private DataTable Table
		{
			get	{return Column.Table;}
		}

		private string Category
		{
			get
			{
				return "DataHashIndex["+
					Table.TableName+"."+
					Column.ColumnName+"]";
			}
		}
		
		public DataIndexUpdateMode UpdateMode
		{
			get {return _updateMode;}
			set
			{
				if(_updateMode == value)
					return;
				// The old mode's handlers go first when one automatic mode follows the other.
				if(_updateMode != DataIndexUpdateMode.Manual && value != DataIndexUpdateMode.Manual)
					UpdateMode = DataIndexUpdateMode.Manual;
				_updateMode = value;
				DataTable dt = Table;
				// Manual detaches the handlers of both automatic modes. Each automatic mode
				// attaches its own three handlers and then rebuilds the index from the table,
				// because rows may have changed while no handlers were attached.
				switch(value)
				{
					case DataIndexUpdateMode.Manual:
						dt.RowChanging -= new System.Data.DataRowChangeEventHandler(OnRowChanging);
						dt.RowChanged -= new System.Data.DataRowChangeEventHandler(OnRowChanged);
						dt.RowChanging -= new System.Data.DataRowChangeEventHandler(OnRowChangingAddRemove);
						dt.RowChanged -= new System.Data.DataRowChangeEventHandler(OnRowChangedAddRemove);
						dt.RowDeleting -= new System.Data.DataRowChangeEventHandler(OnRowChanging);
						dt.RowDeleting -= new System.Data.DataRowChangeEventHandler(OnRowChangingAddRemove);
						break;
					case DataIndexUpdateMode.Auto:
						dt.RowChanging += new System.Data.DataRowChangeEventHandler(OnRowChanging);
						dt.RowChanged += new System.Data.DataRowChangeEventHandler(OnRowChanged);
						dt.RowDeleting += new System.Data.DataRowChangeEventHandler(OnRowChanging);
						Update();
						break;
					case DataIndexUpdateMode.AutoAddRemove:
						dt.RowChanging += new System.Data.DataRowChangeEventHandler(OnRowChangingAddRemove);
						dt.RowChanged += new System.Data.DataRowChangeEventHandler(OnRowChangedAddRemove);
						dt.RowDeleting += new System.Data.DataRowChangeEventHandler(OnRowChangingAddRemove);
						Update();
						break;
					default:
						throw new System.ArgumentException();
				}
			}
		}

		public bool IsUnique
		{
			get {return _isUnique;}
			set
			{
				if(_isUnique == value)
					return;
				_isUnique = value;
				// Turning uniqueness on rebuilds a non-empty index, so existing duplicate keys
				// surface as a ConstraintException from Add; turning it off needs no rebuild.
				if(value && _index.Count > 0)
					Update();
			}
		}

		public DataRow this[string key]
		{
			get
			{
				// A null key asks for a row with a null column value: the first one in NullRows,
				// if there is any.
				if(key == null)
					return NullRows.Count > 0 ? (DataRow)NullRows[0] : null;
				object value = _index[key];
				if(value == null)
					return null;
				DataRow dr = value as DataRow;
				// When the index is not unique, a stored list means several rows share the key,
				// and the first of them is returned; a missing key gives null.
				if(dr == null && !IsUnique)
				{
					ArrayList rows = value as ArrayList;
					if(rows == null)
						return null;
					dr = (DataRow)rows[0];
				}
				return dr;
			}
		}

		private static DataRow[] EmptyArray = new DataRow[0];

		/// <summary>
		/// For null keys and shared keys this returns the index's own list rather than a copy. A
		/// single row comes back in a new one-element array, and an unknown key gets the shared
		/// empty array.
		/// </summary>
		public IList FindRows(string key)
		{
			if(key == null)
				return NullRows;
			object value = _index[key];
			if(value == null)
				return EmptyArray;
			ArrayList rows = value as ArrayList;
			if(rows == null)
				return new object[]{value};
			return rows;
		}

		/// <summary>
		/// Appends the matches to results instead of returning a list, so the rows for several keys
		/// can be gathered into one list.
		/// </summary>
		public void FindRows(ArrayList results,string key)
		{
			if(results == null)
				throw new System.ArgumentNullException("results");
			if(key == null)
			{
				results.AddRange(NullRows);
				return;
			}
			object value = _index[key];
			if(value == null)
				return;
			ArrayList rows = value as ArrayList;
			if(rows != null)
				results.AddRange(rows);
			else
				results.Add(value);
		}

		/// <summary>
		/// In Auto mode a changed or deleted row is removed under its current value before the
		/// change lands, and OnRowChanged adds it back under its new value; together they move the
		/// row to its new key.
		/// </summary>
		private void OnRowChanging(object sender,System.Data.DataRowChangeEventArgs e)
		{
			switch(e.Action)
			{
				case System.Data.DataRowAction.Change:
				case System.Data.DataRowAction.Delete:
					Remove(e.Row);
					break;
			}
		}

		private void OnRowChanged(object sender,System.Data.DataRowChangeEventArgs e)
		{
			switch(e.Action)
			{
				case System.Data.DataRowAction.Change:
				case System.Data.DataRowAction.Add:
					Add(e.Row);
					break;
			}
		}

		/// <summary>
		/// AutoAddRemove only tracks rows entering and leaving the table; edits to the column value
		/// are not followed.
		/// </summary>
		private void OnRowChangingAddRemove(object sender,System.Data.DataRowChangeEventArgs e)
		{
			switch(e.Action)
			{
				case System.Data.DataRowAction.Delete:
					Remove(e.Row);
					break;
			}
		}

		private void OnRowChangedAddRemove(object sender,System.Data.DataRowChangeEventArgs e)
		{
			switch(e.Action)
			{
				case System.Data.DataRowAction.Add:
					Add(e.Row);
					break;
			}
		}

		private void Clear()
		{
			_index.Clear();
			NullRows.Clear();
		}

		public void Update()
		{
			// Rebuilds from scratch by adding every row of the table again, so a unique index
			// throws on the first repeated key.
			Clear();
			foreach(DataRow dr in Table.Rows)
				Add(dr);
		}

		private void Add(DataRow row)
		{
			DataColumn column = Column;
			if(row.IsNull(column))
			{
				NullRows.Add(row);
				return;
			}	
			object key = row[column];
			object value = _index[key];
			if(value != null)
			{
				// A row already stored under its own key is skipped, so adding it again after a
				// row event does not duplicate it.
				if(value == row)
					return;	// row already added
				if(IsUnique)
					throw new ConstraintException("Key "+key.ToString()+" not unique");
				ArrayList rows = value as ArrayList;
				// The second row for a key turns the single stored row into a list holding both;
				// later rows join that list.
				if(rows == null)
				{
					rows = new ArrayList();
					rows.Add(value);
					_index[key] = rows;
				}
				rows.Add(row);
			}
			else
				_index.Add(key,row);
		}

		/// <summary>
		/// Uses the row's current value, not the proposed one of an edit in progress.
		/// </summary>
		private void Remove(DataRow row)
		{
			DataColumn column = Column;
			if(row.IsNull(column, DataRowVersion.Current))
			{
				NullRows.Remove(row);
				return;
			}	
			object key = row[column, DataRowVersion.Current];
			object value = _index[key];
			if(value == null)
				return;
			ArrayList rows = value as ArrayList;
			// A list of two or more loses just this row, while a single row or a one-element list
			// drops the key. Example: removing a from [a,b] leaves [b]; removing b then removes
			// the key.
			if(rows != null && rows.Count >= 2)
				rows.Remove(row);
			else
				_index.Remove(key);
		}
	}
}
