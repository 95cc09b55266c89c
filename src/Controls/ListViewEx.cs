using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// The file list: one item a file Scripts\&lt;database&gt;\&lt;name&gt;.&lt;ext&gt;, the extension telling the
	/// type. BeforeClick may cancel a change of the selection; items are reordered by drag and drop.
	/// </summary>
	public class ListViewEx : ListView
	{
		public enum eType
		{
			Invalid,
			SQL,
			TABLE,
			PROCEDURE,
			FUNCTION,
			VIEW,
			TRIGGER
		}

		/// <summary>
		/// What the list knows of a file. Built from its full path; ToString gives that path back.
		/// </summary>
		public class cItem
		{
			public bool b_Valid = false;
			public eType e_Type = eType.Invalid;
			public string s_DataBase = "";
			public string s_FileName = "";
			public string s_FullPath = "";
			public string s_SysObject = "";
			public string s_DisplayType = "";
			public string s_DisplayName = "";
			public string s_BaseDir = "";
			public string s_RelPath = "";
			public string s_BackupPath = "";

			public cItem()
			{
			}

			/// <summary>
			/// s_FullPath: &lt;base dir&gt;Scripts\&lt;database&gt;\&lt;name&gt;.&lt;ext&gt;
			/// </summary>
			public cItem(string s_Path)
			{
				s_FullPath = s_Path;
				string s_Norm = s_Path.Replace('/', '\\');
				int s32_File = s_Norm.LastIndexOf('\\');
				int s32_Db = s32_File > 0 ? s_Norm.LastIndexOf('\\', s32_File - 1) : -1;
				if (s32_Db < 0)
					return;
				s_BaseDir = s_Path.Substring(0, s32_Db + 1);
				s_DataBase = s_Path.Substring(s32_Db + 1, s32_File - s32_Db - 1);
				s_FileName = s_Path.Substring(s32_File + 1);
				s_RelPath = s_DataBase + "\\" + s_FileName;
				s_SysObject = Path.GetFileNameWithoutExtension(s_FileName);
				string s_Ext = Path.GetExtension(s_FileName).TrimStart('.').ToUpper();
				foreach (eType e in Enum.GetValues(typeof(eType)))
				{
					if (e != eType.Invalid && Functions.Left(e.ToString(), 4) == s_Ext)
						e_Type = e;
				}
				if (e_Type == eType.Invalid || s_DataBase.Length == 0 || s_SysObject.Length == 0)
					return;

				b_Valid = true;
				s_DisplayType = e_Type == eType.SQL ? "SQL file" : e_Type.ToString().Substring(0, 1) + e_Type.ToString().Substring(1).ToLower();
				s_DisplayName = e_Type == eType.SQL ? s_FileName : s_SysObject;
				if (e_Type != eType.SQL)
					s_BackupPath = s_DataBase + "\\" + SQL.SysObjectKey(e_Type) + "\\" + s_SysObject + ".sql";
			}

			public override string ToString()
			{
				return s_FullPath;
			}
		}

		public delegate void BeforeClickHandler(ref bool b_Cancel);
		public delegate void AfterClickHandler(bool b_DoubleClick);

		/// <summary>
		/// Before the user selects another item; setting b_Cancel keeps the selection.
		/// </summary>
		public event BeforeClickHandler BeforeClick;
		public event AfterClickHandler AfterClick;

		private string ms_BaseDir = "";
		private ListViewItem mi_Selected = null;	// the selection the owner works with
		private bool mb_Internal = false;			// selection changed by this code, not by the user

		public ListViewEx()
		{
			Columns.Add("Name", 130, HorizontalAlignment.Left);
			Columns.Add("Type", 60, HorizontalAlignment.Left);
			Columns.Add("Database", 80, HorizontalAlignment.Left);
		}

		public void SetBaseDir(string s_BaseDir)
		{
			ms_BaseDir = s_BaseDir;
		}

		/// <summary>
		/// The selected item; an invalid one when nothing is selected.
		/// </summary>
		public cItem SelectedItem
		{
			get
			{
				if (mi_Selected == null || mi_Selected.ListView != this)
					return new cItem();
				return (cItem) mi_Selected.Tag;
			}
		}

		public int SelectedItemIndex
		{
			get { return (mi_Selected == null || mi_Selected.ListView != this) ? -1 : mi_Selected.Index; }
			set
			{
				mb_Internal = true;
				try
				{
					if (value < 0)
					{
						SelectedItems.Clear();
						mi_Selected = null;
					}
					else
					{
						Items[value].Selected = true;
						Items[value].Focused = true;
					}
				}
				finally
				{
					mb_Internal = false;
				}
			}
		}

		public cItem GetItemData(int s32_Index)
		{
			return (cItem) Items[s32_Index].Tag;
		}

		/// <summary>
		/// Adds the file at the end of the list, or at the top with b_Top; null when the path is not
		/// a list file.
		/// </summary>
		public ListViewItem AddItem(string s_FullPath, bool b_Top)
		{
			cItem item = new cItem(s_FullPath);
			if (!item.b_Valid)
				return null;
			ListViewItem i_Item = new ListViewItem(new string[] { item.s_DisplayName, item.s_DisplayType, item.s_DataBase });
			i_Item.Tag = item;
			if (b_Top)
				return Items.Insert(0, i_Item);
			return Items.Add(i_Item);
		}

		public ListViewItem FindByRelPath(string s_RelPath)
		{
			foreach (ListViewItem i_Item in Items)
			{
				if (string.Compare(((cItem) i_Item.Tag).s_RelPath, s_RelPath, true) == 0)
					return i_Item;
			}
			return null;
		}

		public void SelectItem(string s_RelPath)
		{
			ListViewItem i_Item = FindByRelPath(s_RelPath);
			if (i_Item == null)
				return;
			SelectedItemIndex = i_Item.Index;
			i_Item.EnsureVisible();
		}

		/// <summary>
		/// Sorts by 1. database, 2. type and 3. name.
		/// </summary>
		public new void Sort()
		{
			ArrayList i_Items = new ArrayList(Items);
			i_Items.Sort(new ItemComparer());
			mb_Internal = true;
			try
			{
				BeginUpdate();
				Items.Clear();
				foreach (ListViewItem i_Item in i_Items)
					Items.Add(i_Item);
				EndUpdate();
				if (mi_Selected != null)
					mi_Selected.Selected = true;
			}
			finally
			{
				mb_Internal = false;
			}
		}

		private class ItemComparer : IComparer
		{
			public int Compare(object a, object b)
			{
				cItem x = (cItem) ((ListViewItem) a).Tag;
				cItem y = (cItem) ((ListViewItem) b).Tag;
				int s32_Result = string.Compare(x.s_DataBase, y.s_DataBase, true);
				if (s32_Result == 0)
					s32_Result = x.e_Type.CompareTo(y.e_Type);
				if (s32_Result == 0)
					s32_Result = string.Compare(x.s_DisplayName, y.s_DisplayName, true);
				return s32_Result;
			}
		}

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			ListViewItem i_New = SelectedItems.Count > 0 ? SelectedItems[0] : null;
			if (i_New == null || i_New == mi_Selected)
				return;		// a selection on its way or no change

			if (!mb_Internal && mi_Selected != null && mi_Selected.ListView == this && BeforeClick != null)
			{
				bool b_Cancel = false;
				BeforeClick(ref b_Cancel);
				if (b_Cancel)
				{
					mb_Internal = true;
					mi_Selected.Selected = true;
					mi_Selected.Focused = true;
					mb_Internal = false;
					return;
				}
			}
			mi_Selected = i_New;
			base.OnSelectedIndexChanged(e);
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (AfterClick != null)
				AfterClick(false);
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick(e);
			if (AfterClick != null)
				AfterClick(true);
		}

		#region Drag and drop

		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			base.OnItemDrag(e);
			DoDragDrop(e.Item, DragDropEffects.Move);
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			base.OnDragOver(e);
			e.Effect = e.Data.GetDataPresent(typeof(ListViewItem)) ? DragDropEffects.Move : DragDropEffects.None;
		}

		/// <summary>
		/// Moves the dragged item to the place of the item it is dropped on, then raises DragDrop.
		/// </summary>
		protected override void OnDragDrop(DragEventArgs e)
		{
			ListViewItem i_Drag = (ListViewItem) e.Data.GetData(typeof(ListViewItem));
			Point k_Point = PointToClient(new Point(e.X, e.Y));
			ListViewItem i_Target = GetItemAt(k_Point.X, k_Point.Y);
			if (i_Drag == null || i_Drag.ListView != this)
				return;
			int s32_Index = i_Target == null ? Items.Count - 1 : i_Target.Index;
			if (s32_Index == i_Drag.Index)
				return;
			mb_Internal = true;
			try
			{
				Items.Remove(i_Drag);
				Items.Insert(s32_Index, i_Drag);
				i_Drag.Selected = true;
			}
			finally
			{
				mb_Internal = false;
			}
			base.OnDragDrop(e);
		}

		#endregion
	}
}
