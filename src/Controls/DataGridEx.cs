using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// The grid of the result window and the table editor: a CustomGridColumn a field, search,
	/// HTML and XML export. A DataColumn may carry its TableCol in ExtendedProperties["TableCol"].
	/// </summary>
	public class DataGridEx : DataGrid
	{
		private StatusInfo mi_StatusBar = null;
		private DataTable mi_Table = null;
		private string ms_Find = "";

		/// <summary>
		/// F5 in the grid: the owner loads the data again.
		/// </summary>
		public event EventHandler ReloadRequest;

		public DataGridEx()
		{
			// Mono's DataGrid raises no Scroll event: its scroll bars tell when it scrolls
			VertScrollBar.ValueChanged += delegate { OnScroll(EventArgs.Empty); };
			HorizScrollBar.ValueChanged += delegate { OnScroll(EventArgs.Empty); };
		}

		public StatusInfo StatusBar
		{
			get { return mi_StatusBar; }
			set { mi_StatusBar = value; }
		}

		private void Status(string s_Text)
		{
			if (mi_StatusBar != null)
				mi_StatusBar.SetTransientText(s_Text);
		}

		/// <summary>
		/// Shows the table with a CustomGridColumn for each field.
		/// </summary>
		public void AttachTable(DataTable i_Table)
		{
			foreach (DataGridTableStyle i_Old in TableStyles)
				foreach (DataGridColumnStyle i_Col in i_Old.GridColumnStyles)
					if (i_Col is CustomGridColumn)
						((CustomGridColumn) i_Col).DetachHandler();
			TableStyles.Clear();
			mi_Table = i_Table;
			DataGridTableStyle i_Style = new DataGridTableStyle();
			i_Style.MappingName = i_Table.TableName;
			i_Style.AllowSorting = false;
			foreach (DataColumn i_Column in i_Table.Columns)
				i_Style.GridColumnStyles.Add(new CustomGridColumn(this, i_Column, (TableCol) i_Column.ExtendedProperties["TableCol"]));
			TableStyles.Add(i_Style);
			DataSource = i_Table;
		}

		public int HorScrollPos
		{
			get { return HorizScrollBar.Value; }
			set
			{
				if (value < 0 || value > HorizScrollBar.Maximum)
					return;
				HorizScrollBar.Value = value;
				GridHScrolled(this, new ScrollEventArgs(ScrollEventType.ThumbPosition, value));
			}
		}

		public int VertScrollPos
		{
			get { return VertScrollBar.Value; }
			set
			{
				if (value < 0 || value > VertScrollBar.Maximum)
					return;
				VertScrollBar.Value = value;
				GridVScrolled(this, new ScrollEventArgs(ScrollEventType.ThumbPosition, value));
			}
		}

		/// <summary>
		/// Finds a text in the cells, starting after the current cell, without regard to case.
		/// b_AskText asks for the text first; b_Wrap goes on at the other end of the table.
		/// </summary>
		public bool Find(bool b_AskText, bool b_Forward, bool b_Wrap)
		{
			if (mi_Table == null)
				return false;
			if (b_AskText)
			{
				string s_Find = frmMsgBox.Input(FindForm(), "Find", "Find text:", ms_Find);
				if (s_Find == null || s_Find.Length == 0)
					return false;
				ms_Find = s_Find;
			}
			if (ms_Find.Length == 0)
			{
				Status("Hit CTRL+F to enter the text to find.");
				return false;
			}
			int s32_Cols = mi_Table.Columns.Count;
			int s32_Cells = mi_Table.Rows.Count * s32_Cols;
			int s32_Start = CurrentCell.RowNumber * s32_Cols + CurrentCell.ColumnNumber;
			for (int i = 1; i <= s32_Cells; i++)
			{
				int s32_Cell = s32_Start + (b_Forward ? i : -i);
				if (s32_Cell < 0 || s32_Cell >= s32_Cells)
				{
					if (!b_Wrap)
						break;
					s32_Cell = (s32_Cell + s32_Cells) % s32_Cells;
				}
				int s32_Row = s32_Cell / s32_Cols;
				int s32_Col = s32_Cell % s32_Cols;
				if (Functions.DbValueForDisplay(mi_Table.Rows[s32_Row][s32_Col], false).IndexOf(ms_Find, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					CurrentCell = new DataGridCell(s32_Row, s32_Col);
					Status(string.Format("\"{0}\" found in row {1}, column {2}.", ms_Find, s32_Row + 1, mi_Table.Columns[s32_Col].ColumnName));
					return true;
				}
			}
			Status(string.Format("\"{0}\" not found.", ms_Find));
			return false;
		}

		/// <summary>
		/// Appends the table as a HTML table; b_Excel leaves out the caption and colours.
		/// </summary>
		public void ExportHtml(StringBuilder sb, DataTable i_Table, bool b_Excel)
		{
			if (!b_Excel)
				sb.AppendFormat("<div>{0}</div>\r\n", System.Security.SecurityElement.Escape(i_Table.TableName));
			sb.Append(b_Excel ? "<table border=1>\r\n<tr>" : "<table border=1 cellspacing=0 cellpadding=2 style=\"font-size:12px; font-family:Arial\">\r\n<tr bgcolor=#DDDDDD>");
			foreach (DataColumn i_Col in i_Table.Columns)
				sb.AppendFormat("<th>{0}</th>", System.Security.SecurityElement.Escape(i_Col.ColumnName));
			sb.Append("</tr>\r\n");
			foreach (DataRow i_Row in i_Table.Rows)
			{
				if (i_Row.RowState == DataRowState.Deleted)
					continue;
				sb.Append("<tr>");
				foreach (DataColumn i_Col in i_Table.Columns)
				{
					object o_Value = i_Row[i_Col];
					string s_Cell = Functions.DbValueForDisplay(o_Value, true);
					if (!b_Excel && o_Value is DBNull)
						s_Cell = "<font color=#999999>" + s_Cell + "</font>";
					sb.AppendFormat("<td>{0}</td>", s_Cell.Length == 0 ? "&nbsp;" : s_Cell);
				}
				sb.Append("</tr>\r\n");
			}
			sb.Append("</table>\r\n");
		}

		/// <summary>
		/// Writes the shown table below the node: &lt;Table Name=".."&gt;&lt;Row&gt;&lt;column&gt;value ...
		/// NULL values are left out.
		/// </summary>
		public void Serialize(XmlNode i_Node)
		{
			if (mi_Table == null)
				return;
			XmlElement i_Table = i_Node.OwnerDocument.CreateElement("Table");
			i_Table.SetAttribute("Name", mi_Table.TableName);
			i_Node.AppendChild(i_Table);
			foreach (DataRow i_Row in mi_Table.Rows)
			{
				if (i_Row.RowState == DataRowState.Deleted)
					continue;
				XmlNode i_RowNode = XML.WriteSubNode(i_Table, "Row", "");
				foreach (DataColumn i_Col in mi_Table.Columns)
				{
					if (!(i_Row[i_Col] is DBNull))
						XML.WriteSubNode(i_RowNode, XmlConvert.EncodeLocalName(i_Col.ColumnName), Functions.DbValueForDisplay(i_Row[i_Col], false));
				}
			}
		}

		/// <summary>
		/// Identity columns and read only grids can't be edited.
		/// </summary>
		public bool IsEditAllowed(int s32_Row, int s32_Col)
		{
			if (ReadOnly || mi_Table == null || s32_Col < 0 || s32_Col >= mi_Table.Columns.Count)
				return false;
			TableCol i_Def = (TableCol) mi_Table.Columns[s32_Col].ExtendedProperties["TableCol"];
			if (i_Def != null && i_Def.b_Identity)
			{
				Status("An identity column can't be edited.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// After a cell has changed: b_EndEdit also ends the edit of the row.
		/// </summary>
		public void PushValue(bool b_EndEdit)
		{
			if (b_EndEdit && BindingContext != null && DataSource != null)
				BindingContext[DataSource].EndCurrentEdit();
			Status("Value changed.");
			Invalidate();
		}

		/// <summary>
		/// The keys of the grid and of its edit box: Tab goes to the next cell, F5 reloads,
		/// CTRL+F, F3 and F4 find.
		/// </summary>
		public void OnGridAction(KeyEventArgs e)
		{
			if (mi_Table == null)
				return;
			switch (e.KeyData)
			{
				case Keys.Tab:
					int s32_Col = CurrentCell.ColumnNumber + 1;
					int s32_Row = CurrentCell.RowNumber;
					if (s32_Col >= mi_Table.Columns.Count)
					{
						s32_Col = 0;
						s32_Row++;
					}
					if (s32_Row < VisibleRowCount || s32_Row < mi_Table.Rows.Count + (ReadOnly ? 0 : 1))
						CurrentCell = new DataGridCell(s32_Row, s32_Col);
					break;
				case Keys.F5:
					if (ReloadRequest != null)
						ReloadRequest(this, EventArgs.Empty);
					break;
				case Keys.Control | Keys.F:
					Find(true, true, true);
					break;
				case Keys.F3:
					Find(false, true, true);
					break;
				case Keys.F4:
					Find(false, false, true);
					break;
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Tab || keyData == Keys.F5 || keyData == (Keys.Control | Keys.F) || keyData == Keys.F3 || keyData == Keys.F4)
			{
				OnGridAction(new KeyEventArgs(keyData));
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
