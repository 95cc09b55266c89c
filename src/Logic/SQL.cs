using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SqlBuilder.Controls;

namespace SqlBuilder
{
	/// <summary>
	/// Talks to the SQL Server: each call opens its own connection. Errors are shown to the owner
	/// and give null.
	/// </summary>
	public class SQL
	{
		private IWin32Window mi_Owner;
		private string ms_Connect;
		private string ms_ExecuteTime = "0.000";

		/// <summary>
		/// With user and password null the connection is trusted.
		/// </summary>
		public SQL(IWin32Window owner, string s_Server, string s_DataBase, string s_User, string s_Password)
		{
			mi_Owner = owner;
			SqlConnectionStringBuilder i_Builder = new SqlConnectionStringBuilder();
			i_Builder.DataSource = s_Server;
			if (s_DataBase != null && s_DataBase.Length > 0)
				i_Builder.InitialCatalog = s_DataBase;
			if (s_User == null)
				i_Builder.IntegratedSecurity = true;
			else
			{
				i_Builder.UserID = s_User;
				i_Builder.Password = s_Password;
			}
			i_Builder.ConnectTimeout = 10;
			i_Builder.Pooling = false;
			ms_Connect = i_Builder.ConnectionString;
		}

		/// <summary>
		/// The time of the last ExecuteSQL in seconds, "s.mmm".
		/// </summary>
		public string ExecuteTime
		{
			get { return ms_ExecuteTime; }
		}

		/// <summary>
		/// The key of an object type in ReadAllSysObjects and in the backup folder.
		/// </summary>
		public static string SysObjectKey(ListViewEx.eType e_Type)
		{
			switch (e_Type)
			{
				case ListViewEx.eType.PROCEDURE: return "Procedures";
				case ListViewEx.eType.FUNCTION: return "Functions";
				case ListViewEx.eType.VIEW: return "Views";
				case ListViewEx.eType.TRIGGER: return "Triggers";
				default: return "Tables";
			}
		}

		private static string TypeCodes(ListViewEx.eType e_Type)
		{
			switch (e_Type)
			{
				case ListViewEx.eType.PROCEDURE: return "'P'";
				case ListViewEx.eType.FUNCTION: return "'FN','IF','TF'";
				case ListViewEx.eType.VIEW: return "'V'";
				case ListViewEx.eType.TRIGGER: return "'TR'";
				default: return "'U'";
			}
		}

		/// <summary>
		/// The list type of a sys.objects type code: P, FN, IF, TF, V, TR or U.
		/// </summary>
		public static ListViewEx.eType TypeOfCode(string s_Code)
		{
			foreach (ListViewEx.eType e_Type in new ListViewEx.eType[] { ListViewEx.eType.PROCEDURE, ListViewEx.eType.FUNCTION, ListViewEx.eType.VIEW, ListViewEx.eType.TRIGGER })
				if (TypeCodes(e_Type).IndexOf("'" + s_Code + "'") >= 0)
					return e_Type;
			return ListViewEx.eType.TABLE;
		}

		/// <summary>
		/// Runs a query with the parameters (name, value, name, value ...); null after an error.
		/// </summary>
		private DataTable Query(string s_Sql, params object[] o_Params)
		{
			try
			{
				using (SqlConnection i_Conn = new SqlConnection(ms_Connect))
				using (SqlCommand i_Cmd = new SqlCommand(s_Sql, i_Conn))
				{
					for (int i = 0; i < o_Params.Length; i += 2)
						i_Cmd.Parameters.AddWithValue((string) o_Params[i], o_Params[i + 1]);
					i_Conn.Open();
					using (SqlDataReader i_Reader = i_Cmd.ExecuteReader())
						return ReadTable(i_Reader);
				}
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(mi_Owner, "SQL Server error:\n" + ex.Message);
				return null;
			}
		}

		private static DataTable ReadTable(IDataReader i_Reader)
		{
			DataTable i_Table = new DataTable();
			for (int c = 0; c < i_Reader.FieldCount; c++)
			{
				string s_Name = i_Reader.GetName(c);
				if (s_Name.Length == 0)
					s_Name = "Column" + (c + 1);
				while (i_Table.Columns.Contains(s_Name))
					s_Name += "_";
				i_Table.Columns.Add(s_Name, i_Reader.GetFieldType(c));
			}
			object[] o_Values = new object[i_Reader.FieldCount];
			while (i_Reader.Read())
			{
				i_Reader.GetValues(o_Values);
				i_Table.Rows.Add(o_Values);
			}
			i_Table.AcceptChanges();
			return i_Table;
		}

		private static string[] FirstColumn(DataTable i_Table)
		{
			if (i_Table == null)
				return null;
			string[] s_Values = new string[i_Table.Rows.Count];
			for (int i = 0; i < s_Values.Length; i++)
				s_Values[i] = i_Table.Rows[i][0].ToString();
			return s_Values;
		}

		public string[] ListAllDataBases()
		{
			return FirstColumn(Query("SELECT name FROM sys.databases ORDER BY name"));
		}

		public string[] ListAllSysObjects(ListViewEx.eType e_Type)
		{
			return FirstColumn(Query("SELECT name FROM sys.objects WHERE type IN (" + TypeCodes(e_Type) + ") ORDER BY name"));
		}

		/// <summary>
		/// The objects (name, type) whose name, code or column names hold the text; null after an error.
		/// </summary>
		public DataTable FindSysObjects(string s_Text)
		{
			return Query("SELECT o.name, o.type FROM sys.objects o LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id " +
				"WHERE o.type IN ('P','FN','IF','TF','V','TR','U') AND (o.name LIKE @find ESCAPE '\\' OR m.definition LIKE @find ESCAPE '\\' " +
				"OR EXISTS (SELECT * FROM sys.columns c WHERE c.object_id = o.object_id AND c.name LIKE @find ESCAPE '\\')) ORDER BY o.type, o.name",
				"@find", "%" + s_Text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[") + "%");
		}

		/// <summary>
		/// true or false, null after an error.
		/// </summary>
		public object SysObjectExists(string s_Name)
		{
			DataTable i_Table = Query("SELECT COUNT(*) FROM sys.objects WHERE name = @name", "@name", s_Name);
			if (i_Table == null)
				return null;
			return Functions.ToInt(i_Table.Rows[0][0]) > 0;
		}

		/// <summary>
		/// The code of a procedure, function, view or trigger, or the CREATE TABLE of a table.
		/// </summary>
		public string ReadSysObject(string s_Name, ListViewEx.eType e_Type)
		{
			if (e_Type == ListViewEx.eType.TABLE)
			{
				TableDef i_Table = ReadTableDef(s_Name);
				return i_Table == null ? null : i_Table.BuildCreateCommand();
			}
			DataTable i_Code = Query("SELECT m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id WHERE o.name = @name", "@name", s_Name);
			if (i_Code == null)
				return null;
			if (i_Code.Rows.Count == 0)
			{
				frmMsgBox.Err(mi_Owner, string.Format("The {0} \"{1}\" does not exist on the server.", e_Type.ToString().ToLower(), s_Name));
				return null;
			}
			return i_Code.Rows[0][0].ToString();
		}

		/// <summary>
		/// The definition of a table with its columns, keys and indexes; null after an error or when
		/// there is no such table.
		/// </summary>
		public TableDef ReadTableDef(string s_Name)
		{
			DataTable i_Cols = Query(
				"SELECT c.name, t.name AS type_name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, d.definition " +
				"FROM sys.columns c JOIN sys.objects o ON o.object_id = c.object_id " +
				"JOIN sys.types t ON t.user_type_id = c.user_type_id " +
				"LEFT JOIN sys.default_constraints d ON d.parent_object_id = c.object_id AND d.parent_column_id = c.column_id " +
				"WHERE o.name = @name AND o.type = 'U' ORDER BY c.column_id", "@name", s_Name);
			if (i_Cols == null)
				return null;
			if (i_Cols.Rows.Count == 0)
			{
				frmMsgBox.Err(mi_Owner, string.Format("The table \"{0}\" does not exist on the server.", s_Name));
				return null;
			}
			DataTable i_Index = Query(
				"SELECT i.name, i.is_primary_key, i.is_unique, i.is_unique_constraint, c.name AS column_name " +
				"FROM sys.indexes i JOIN sys.objects o ON o.object_id = i.object_id " +
				"JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
				"JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
				"WHERE o.name = @name ORDER BY i.index_id, ic.key_ordinal", "@name", s_Name);
			if (i_Index == null)
				return null;
			return new TableDef(s_Name, i_Cols, i_Index);
		}

		/// <summary>
		/// Hashtable: "Dates" -> name -> DateTime of the last change, and for each type asked for
		/// its key (SysObjectKey) -> name -> code, "Tables" -> name -> TableDef. null after an error.
		/// </summary>
		public Hashtable ReadAllSysObjects(bool b_Procedures, bool b_Functions, bool b_Views, bool b_Triggers, bool b_Tables, bool b_Dates)
		{
			DataTable i_Objects = Query("SELECT o.name, o.type, o.modify_date, m.definition FROM sys.objects o " +
				"LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id WHERE o.type IN ('P','FN','IF','TF','V','TR','U') ORDER BY o.name");
			if (i_Objects == null)
				return null;
			Hashtable ht_All = new Hashtable();
			Hashtable ht_Dates = new Hashtable();
			bool[] b_Wanted = { b_Procedures, b_Functions, b_Views, b_Triggers, b_Tables };
			ListViewEx.eType[] e_Types = { ListViewEx.eType.PROCEDURE, ListViewEx.eType.FUNCTION, ListViewEx.eType.VIEW, ListViewEx.eType.TRIGGER, ListViewEx.eType.TABLE };
			for (int t = 0; t < e_Types.Length; t++)
				if (b_Wanted[t])
					ht_All[SysObjectKey(e_Types[t])] = new Hashtable();
			if (b_Dates)
				ht_All["Dates"] = ht_Dates;

			foreach (DataRow i_Row in i_Objects.Rows)
			{
				string s_Name = i_Row["name"].ToString();
				string s_Type = i_Row["type"].ToString().Trim();
				ListViewEx.eType e_Type = TypeOfCode(s_Type);
				Hashtable ht_Type = (Hashtable) ht_All[SysObjectKey(e_Type)];
				if (ht_Type == null)
					continue;
				if (e_Type == ListViewEx.eType.TABLE)
				{
					TableDef i_Table = ReadTableDef(s_Name);
					if (i_Table == null)
						return null;
					ht_Type[s_Name] = i_Table;
				}
				else
					ht_Type[s_Name] = i_Row["definition"].ToString();
				if (!(i_Row["modify_date"] is DBNull))
					ht_Dates[s_Name] = Convert.ToDateTime(i_Row["modify_date"]);
			}
			return ht_All;
		}

		/// <summary>
		/// Runs the code batch by batch (split at GO lines) and gathers all result sets.
		/// On an error the server's message is shown with its line in the editor
		/// (server line + i_ServerLine - 1; -1 for the program's own commands) and null returned.
		/// </summary>
		public DataSet ExecuteSQL(string s_Code, int i_ServerLine)
		{
			DataSet ds = new DataSet();
			string[] s_Lines = Regex.Split(s_Code.Replace("\r\n", "\n"), "\n");
			StringBuilder sb = new StringBuilder();
			int s32_BatchLine = -1;	// -1 until connected: a login error has no line in the code
			Measure i_Measure = new Measure();
			try
			{
				using (SqlConnection i_Conn = new SqlConnection(ms_Connect))
				{
					i_Conn.Open();
					s32_BatchLine = 0;
					i_Measure.Start();
					for (int i = 0; i <= s_Lines.Length; i++)
					{
						if (i < s_Lines.Length && !Regex.IsMatch(s_Lines[i], @"^\s*GO\s*$", RegexOptions.IgnoreCase))
						{
							sb.Append(s_Lines[i]).Append("\r\n");
							continue;
						}
						if (sb.ToString().Trim().Length > 0)
						{
							using (SqlCommand i_Cmd = new SqlCommand(sb.ToString(), i_Conn))
							{
								i_Cmd.CommandTimeout = 0;
								using (SqlDataReader i_Reader = i_Cmd.ExecuteReader())
								{
									do
									{
										if (i_Reader.FieldCount > 0)
											ds.Tables.Add(ReadTable(i_Reader));
									}
									while (i_Reader.NextResult());
								}
							}
						}
						sb.Length = 0;
						s32_BatchLine = i + 1;
					}
				}
			}
			catch (SqlException ex)
			{
				ms_ExecuteTime = i_Measure.ElapsedTimeStr;
				string s_Msg = ex.Message;
				if (i_ServerLine > 0 && ex.LineNumber > 0 && s32_BatchLine >= 0)
					s_Msg = string.Format("Error in line {0}:\n{1}", ex.LineNumber + s32_BatchLine + i_ServerLine - 1, ex.Message);
				frmMsgBox.Err(mi_Owner, s_Msg);
				return null;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(mi_Owner, "SQL Server error:\n" + ex.Message);
				return null;
			}
			ms_ExecuteTime = i_Measure.ElapsedTimeStr;
			return ds;
		}

		/// <summary>
		/// The T-SQL that drops the object when it exists, ending in GO.
		/// </summary>
		public static string BuildDeleteSysObjectCommand(string s_Name, ListViewEx.eType e_Type)
		{
			return string.Format("IF object_id('{0}') IS NOT NULL\r\n  DROP {1} [{2}]\r\nGO\r\n", s_Name.Replace("'", "''"), e_Type, s_Name);
		}
	}
}
