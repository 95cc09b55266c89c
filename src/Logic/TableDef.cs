/*
 * Rebuilds a table's CREATE script from two result sets: one row per column, and one row per
 * column of each index. The constructor turns each column row into a TableCol whose type text
 * comes from FullType. It then groups the index rows into cIndex entries and marks the columns of
 * primary keys and unique indexes. BuildCreateCommand writes the columns, then the primary key and
 * unique constraints inside the parentheses, and then every other index as its own CREATE INDEX.
 * The index rows must come sorted by index, as SQL.ReadTableDef sorts them, so that all rows of
 * one index follow one another.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;

namespace SqlBuilder
{
	/// <summary>
	/// One column of a table as the server defines it.
	/// </summary>
	public class TableCol
	{
		public string s_Name;
		public string s_FullType;		// "varchar(30)", "int", "decimal(10,2)"
		public bool b_Identity;
		public bool b_Nullable;
		public string s_Default = "";	// the default's definition, "" for none
		public bool b_Primary;
		public bool b_Unique;
	}

	/// <summary>
	/// The definition of a table: its columns, primary key, unique constraints and indexes.
	/// </summary>
	public class TableDef
	{
		private class cIndex
		{
			public string s_Name;
			public bool b_Primary;
			public bool b_Unique;
			public bool b_Constraint;
			public ArrayList i_Columns = new ArrayList();
		}

		private string ms_Name;
		private ArrayList mi_Cols = new ArrayList();
		private ArrayList mi_Indexes = new ArrayList();

		/// <summary>
		/// From the rows of SQL.ReadTableDef: the columns (name, type_name, max_length, precision,
		/// scale, is_nullable, is_identity, definition) and the index columns (name, is_primary_key,
		/// is_unique, is_unique_constraint, column_name).
		/// </summary>
		public TableDef(string s_Name, DataTable i_Cols, DataTable i_Index)
		{
			ms_Name = s_Name;
			// Case-insensitive, so a column_name from the index rows finds its TableCol even if
			// its case differs.
			Hashtable ht_Cols = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach (DataRow r in i_Cols.Rows)
			{
				TableCol i_Col = new TableCol();
				i_Col.s_Name = r["name"].ToString();
				i_Col.s_FullType = FullType(r["type_name"].ToString(), Functions.ToInt(r["max_length"]), Functions.ToInt(r["precision"]), Functions.ToInt(r["scale"]));
				i_Col.b_Nullable = Convert.ToBoolean(r["is_nullable"]);
				i_Col.b_Identity = Convert.ToBoolean(r["is_identity"]);
				i_Col.s_Default = r["definition"] is DBNull ? "" : r["definition"].ToString();
				mi_Cols.Add(i_Col);
				ht_Cols[i_Col.s_Name] = i_Col;
			}
			cIndex i_Last = null;
			foreach (DataRow r in i_Index.Rows)
			{
				string s_Index = r["name"].ToString();
				// A new index begins whenever the name changes from the row before. If an index's
				// rows were not next to each other, it would be split into several entries.
				if (i_Last == null || i_Last.s_Name != s_Index)
				{
					i_Last = new cIndex();
					i_Last.s_Name = s_Index;
					i_Last.b_Primary = Convert.ToBoolean(r["is_primary_key"]);
					i_Last.b_Unique = Convert.ToBoolean(r["is_unique"]);
					i_Last.b_Constraint = Convert.ToBoolean(r["is_unique_constraint"]);
					mi_Indexes.Add(i_Last);
				}
				string s_Col = r["column_name"].ToString();
				i_Last.i_Columns.Add(s_Col);
				TableCol i_Col = (TableCol) ht_Cols[s_Col];
				// The primary key takes precedence: a column that is in both a primary key and a
				// unique index is marked only b_Primary by that row.
				if (i_Col != null && i_Last.b_Primary)
					i_Col.b_Primary = true;
				else if (i_Col != null && i_Last.b_Unique)
					i_Col.b_Unique = true;
			}
		}

		/// <summary>
		/// The TableCol of each column in their order.
		/// </summary>
		public ArrayList Columns
		{
			get { return mi_Cols; }
		}

		private static string FullType(string s_Type, int s32_Length, int s32_Precision, int s32_Scale)
		{
			switch (s_Type.ToLower())
			{
				case "char":
				case "varchar":
				case "binary":
				case "varbinary":
					// The server gives -1 for MAX. For these types the length is in bytes, which
					// here is also the number of characters.
					return string.Format("{0}({1})", s_Type, s32_Length < 0 ? "MAX" : s32_Length.ToString());
				case "nchar":
				case "nvarchar":
					// max_length counts bytes, two per character: nvarchar with max_length 100
					// gives "nvarchar(50)".
					return string.Format("{0}({1})", s_Type, s32_Length < 0 ? "MAX" : (s32_Length / 2).ToString());
				case "decimal":
				case "numeric":
					// precision 10 and scale 2 give "decimal(10,2)".
					return string.Format("{0}({1},{2})", s_Type, s32_Precision, s32_Scale);
				default:
					return s_Type;
			}
		}

		private static string ColumnList(ArrayList i_Columns)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string s_Col in i_Columns)
				sb.Append(sb.Length > 0 ? ", [" : "[").Append(s_Col).Append("]");
			return sb.ToString();
		}

		/// <summary>
		/// CREATE TABLE with the columns, primary key and unique constraints, then CREATE INDEX
		/// for the other indexes.
		/// </summary>
		public string BuildCreateCommand()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("CREATE TABLE [{0}]\r\n(\r\n", ms_Name);
			for (int i = 0; i < mi_Cols.Count; i++)
			{
				TableCol c = (TableCol) mi_Cols[i];
				sb.AppendFormat("  [{0}] {1}", c.s_Name, c.s_FullType);
				if (c.b_Identity)
					sb.Append(" IDENTITY(1,1)");
				sb.Append(c.b_Nullable ? " NULL" : " NOT NULL");
				if (c.s_Default.Length > 0)
					sb.Append(" DEFAULT ").Append(c.s_Default);
				// The last column gets a comma only when a CONSTRAINT line follows it.
				if (i < mi_Cols.Count - 1 || HasConstraints())
					sb.Append(",");
				sb.Append("\r\n");
			}
			ArrayList i_Constraints = new ArrayList();
			foreach (cIndex i_Index in mi_Indexes)
			{
				if (i_Index.b_Primary)
					i_Constraints.Add(string.Format("  CONSTRAINT [{0}] PRIMARY KEY ({1})", i_Index.s_Name, ColumnList(i_Index.i_Columns)));
				else if (i_Index.b_Constraint)
					i_Constraints.Add(string.Format("  CONSTRAINT [{0}] UNIQUE ({1})", i_Index.s_Name, ColumnList(i_Index.i_Columns)));
			}
			// Joining puts commas between the constraints only, so the last one has none before
			// the ")".
			sb.Append(string.Join(",\r\n", (string[]) i_Constraints.ToArray(typeof(string))));
			if (i_Constraints.Count > 0)
				sb.Append("\r\n");
			sb.Append(")\r\n");
			foreach (cIndex i_Index in mi_Indexes)
			{
				// Unique indexes that aren't constraints, and plain indexes, are written after the
				// table, with UNIQUE where it applies.
				if (!i_Index.b_Primary && !i_Index.b_Constraint)
					sb.AppendFormat("CREATE {0}INDEX [{1}] ON [{2}] ({3})\r\n", i_Index.b_Unique ? "UNIQUE " : "", i_Index.s_Name, ms_Name, ColumnList(i_Index.i_Columns));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Uses the same test as the constraint loop in BuildCreateCommand, so the comma after the
		/// last column matches whether any CONSTRAINT line is written.
		/// </summary>
		private bool HasConstraints()
		{
			foreach (cIndex i_Index in mi_Indexes)
				if (i_Index.b_Primary || i_Index.b_Constraint)
					return true;
			return false;
		}
	}
}
