/*
 * Loads a table's rows into an editable grid and, on closing, turns the edits into T-SQL text
 * instead of writing them back. LoadTable reads the column definitions, runs the SELECT, attaches
 * each definition to its DataColumn and accepts the rows, so only later edits carry a RowState.
 * OnClosing then has BuildChanges walk the rows and emit one DELETE, UPDATE or INSERT per changed
 * row. WhereClause supplies the row match and Literal supplies the values.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using SqlBuilder.Controls;

namespace SqlBuilder.Forms
{
	/// <summary>
	/// Edits the rows of a table. On closing, SqlChanges holds the UPDATE, INSERT and DELETE
	/// statements of the changes, rows found by their primary key.
	/// </summary>
	public class frmTableEditor : frmBaseForm
	{
		private ListViewEx.cItem mi_Item;
		private bool mb_Top10;
		private TableDef mi_Def = null;
		private DataTable mi_Table = null;
		private string ms_SqlChanges = "";
		private DataGridEx dataGrid;
		private StatusInfo lblStatus;

		public frmTableEditor(ListViewEx.cItem i_Item, bool b_Top10)
		{
			mi_Item = i_Item;
			mb_Top10 = b_Top10;
			dataGrid = new DataGridEx();
			dataGrid.Dock = DockStyle.Fill;
			dataGrid.CaptionVisible = false;
			dataGrid.SelectionBackColor = Color.MediumAquamarine;
			dataGrid.ReloadRequest += new EventHandler(OnReload);
			lblStatus = new StatusInfo();
			lblStatus.Dock = DockStyle.Bottom;
			lblStatus.Height = 20;
			dataGrid.StatusBar = lblStatus;
			Controls.Add(dataGrid);
			Controls.Add(lblStatus);
			ClientSize = new Size(800, 500);
			Name = "frmTableEditor";
			Text = string.Format(" Table Editor: {0}{1}", i_Item.s_SysObject, b_Top10 ? "  (TOP 10)" : "");
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			StoreWindowPos = true;
		}

		/// <summary>
		/// The SQL of the changes made, "" for none.
		/// </summary>
		public string SqlChanges
		{
			get { return ms_SqlChanges; }
		}

		protected override void OnLoadDelayed()
		{
			if (!LoadTable())
				Close();
		}

		private bool LoadTable()
		{
			SQL i_Sql = new SQL(this, frmMain.Server, mi_Item.s_DataBase, frmMain.User, frmMain.Password);
			// The definition is read before the data because WhereClause needs the primary key
			// flags and the INSERT branch needs the identity and default information.
			mi_Def = i_Sql.ReadTableDef(mi_Item.s_SysObject);
			if (mi_Def == null)
				return false;
			i_Sql = new SQL(this, frmMain.Server, mi_Item.s_DataBase, frmMain.User, frmMain.Password);
			DataSet ds = i_Sql.ExecuteSQL(string.Format("SELECT {0}* FROM [{1}]", mb_Top10 ? "TOP 10 " : "", mi_Item.s_SysObject), -1);
			if (ds == null || ds.Tables.Count == 0)
				return false;
			mi_Table = ds.Tables[0];
			mi_Table.TableName = mi_Item.s_SysObject;
			foreach (TableCol i_Col in mi_Def.Columns)
			{
				if (mi_Table.Columns.Contains(i_Col.s_Name))
				{
					DataColumn i_Column = mi_Table.Columns[i_Col.s_Name];
					// Kept on the column so BuildChanges can find the definition again from a
					// DataColumn. Result columns with no definition get none and are handled as
					// plain columns.
					i_Column.ExtendedProperties["TableCol"] = i_Col;
					i_Column.AllowDBNull = true;	// the server decides; the grid shows what is not allowed
				}
			}
			// Marks all loaded rows Unchanged, so only edits made afterwards show up as Added,
			// Modified or Deleted.
			mi_Table.AcceptChanges();
			dataGrid.AttachTable(mi_Table);
			lblStatus.SetTransientText(string.Format("{0} rows loaded.    (Time: {1} seconds)", mi_Table.Rows.Count, i_Sql.ExecuteTime));
			return true;
		}

		private void OnReload(object sender, EventArgs e)
		{
			// Asks only when there are pending changes, since a reload discards them.
			if (mi_Table != null && mi_Table.GetChanges() != null &&
				!frmMsgBox.Ask(this, "Are you sure that you want to undo all your changes\nand reload the table?"))
				return;
			LoadTable();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (mi_Table != null)
			{
				// Commits the cell still being edited; otherwise its value would be missing from
				// the row states that BuildChanges reads.
				BindingContext[mi_Table].EndCurrentEdit();
				ms_SqlChanges = BuildChanges();
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// A value as T-SQL literal.
		/// </summary>
		private static string Literal(object o_Value)
		{
			// Examples: true gives 1, 3.5 gives 3.5 in any culture, bytes 1A 2B give 0x1A2B, and
			// the text it's gives N'it''s'.
			if (o_Value == null || o_Value is DBNull)
				return "NULL";
			if (o_Value is bool)
				return (bool) o_Value ? "1" : "0";
			if (o_Value is DateTime)
				return "'" + ((DateTime) o_Value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
			if (o_Value is byte[])
				return "0x" + BitConverter.ToString((byte[]) o_Value).Replace("-", "");
			if (o_Value is string || o_Value is Guid)
				return "N'" + o_Value.ToString().Replace("'", "''") + "'";
			return Convert.ToString(o_Value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// WHERE by the primary key, or by all original values when the table has none.
		/// </summary>
		private string WhereClause(DataRow i_Row)
		{
			ArrayList i_Keys = new ArrayList();
			foreach (TableCol i_Col in mi_Def.Columns)
				if (i_Col.b_Primary)
					i_Keys.Add(i_Col.s_Name);
			if (i_Keys.Count == 0)
				foreach (DataColumn i_Column in mi_Table.Columns)
					if (i_Column.DataType != typeof(byte[]))
						i_Keys.Add(i_Column.ColumnName);
			StringBuilder sb = new StringBuilder();
			foreach (string s_Key in i_Keys)
			{
				// The original version is used because a deleted row has no current values and a
				// modified row must be found by its values from before the edit.
				object o_Value = i_Row[s_Key, DataRowVersion.Original];
				sb.Append(sb.Length == 0 ? " WHERE " : " AND ");
				// NULL needs IS NULL, because = NULL matches no row. Example: a key Id with
				// original value 7 gives " WHERE [Id] = 7", and a second key B that was NULL adds
				// " AND [B] IS NULL".
				sb.AppendFormat(o_Value is DBNull ? "[{0}] IS NULL" : "[{0}] = {1}", s_Key, Literal(o_Value));
			}
			return sb.ToString();
		}

		private string BuildChanges()
		{
			StringBuilder sb = new StringBuilder();
			// Deleted rows stay in Rows until AcceptChanges, so all three states are seen here.
			// Statements follow the row order, one per line.
			foreach (DataRow i_Row in mi_Table.Rows)
			{
				switch (i_Row.RowState)
				{
					case DataRowState.Deleted:
						sb.AppendFormat("DELETE FROM [{0}]{1}\r\n", mi_Table.TableName, WhereClause(i_Row));
						break;

					case DataRowState.Modified:
						StringBuilder sbSet = new StringBuilder();
						foreach (DataColumn i_Column in mi_Table.Columns)
						{
							if (!object.Equals(i_Row[i_Column, DataRowVersion.Original], i_Row[i_Column, DataRowVersion.Current]))
								sbSet.AppendFormat("{0}[{1}] = {2}", sbSet.Length > 0 ? ", " : "", i_Column.ColumnName, Literal(i_Row[i_Column]));
						}
						// A row whose values were all set back to the originals gives no UPDATE.
						if (sbSet.Length > 0)
							sb.AppendFormat("UPDATE [{0}] SET {1}{2}\r\n", mi_Table.TableName, sbSet, WhereClause(i_Row));
						break;

					case DataRowState.Added:
						StringBuilder sbCols = new StringBuilder();
						StringBuilder sbValues = new StringBuilder();
						foreach (DataColumn i_Column in mi_Table.Columns)
						{
							TableCol i_Def = (TableCol) i_Column.ExtendedProperties["TableCol"];
							// Identity columns, and NULL columns that have a default, are left out
							// so the server fills them in.
							if ((i_Def != null && i_Def.b_Identity) || (i_Row[i_Column] is DBNull && i_Def != null && i_Def.s_Default.Length > 0))
								continue;
							sbCols.AppendFormat("{0}[{1}]", sbCols.Length > 0 ? ", " : "", i_Column.ColumnName);
							sbValues.Append(sbValues.Length > 0 ? ", " : "").Append(Literal(i_Row[i_Column]));
						}
						sb.AppendFormat("INSERT INTO [{0}] ({1}) VALUES ({2})\r\n", mi_Table.TableName, sbCols, sbValues);
						break;
				}
			}
			return sb.ToString();
		}
	}
}
