using System;
using System.Reflection;
using System.Windows.Forms;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// A DataGridTextBoxColumn whose edit box can be replaced by a derived DataGridTextBox.
	/// </summary>
	public class CrackedTextBoxColumn : DataGridTextBoxColumn
	{
		private static readonly FieldInfo mi_BoxField = FindBoxField();
		private DataGridEx mi_Grid;

		public CrackedTextBoxColumn(DataGridEx i_Grid)
		{
			mi_Grid = i_Grid;
		}

		/// <summary>
		/// The framework keeps its edit box in a private field of type DataGridTextBox.
		/// </summary>
		private static FieldInfo FindBoxField()
		{
			foreach (FieldInfo i_Field in typeof(DataGridTextBoxColumn).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				if (i_Field.FieldType == typeof(DataGridTextBox))
					return i_Field;
			}
			return null;
		}

		/// <summary>
		/// The edit box; a new one replaces the column's own.
		/// </summary>
		public new TextBox TextBox
		{
			get { return base.TextBox; }
			set
			{
				DataGridTextBox i_Old = (DataGridTextBox) base.TextBox;
				DataGridTextBox i_New = (DataGridTextBox) value;
				i_New.SetDataGrid(mi_Grid);
				mi_BoxField.SetValue(this, i_New);
				if (i_Old != null && i_Old.Parent != null)
				{
					i_Old.Parent.Controls.Remove(i_Old);
					mi_Grid.Controls.Add(i_New);
				}
			}
		}
	}
}
