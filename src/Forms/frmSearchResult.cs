/*
 * Shows the paths found by a search in a three-column list and hands the activated entry to the
 * main form. The window stays open, so several entries can be added one after another.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using SqlBuilder.Controls;

namespace SqlBuilder.Forms
{
	/// <summary>
	/// Lists the finds of frmSearch; choosing one puts it into the file list.
	/// </summary>
	public class frmSearchResult : frmBaseForm
	{
		private ListView listResult;

		public frmSearchResult(ArrayList i_Result, string s_FindParam)
		{
			listResult = new ListView();
			listResult.Dock = DockStyle.Fill;
			listResult.View = View.Details;
			listResult.FullRowSelect = true;
			listResult.MultiSelect = false;
			listResult.HideSelection = false;
			listResult.Columns.Add("Database", 110, HorizontalAlignment.Left);
			listResult.Columns.Add("Type", 80, HorizontalAlignment.Left);
			listResult.Columns.Add("Name", 220, HorizontalAlignment.Left);
			foreach (string s_RelPath in i_Result)
			{
				// cItem gets the path with a leading backslash and supplies the three column
				// texts. The Tag keeps the path as it came, and that is what AddSysObjectToList
				// receives.
				ListViewEx.cItem item = new ListViewEx.cItem("\\" + s_RelPath);
				ListViewItem i_Item = new ListViewItem(new string[] { item.s_DataBase, item.s_DisplayType, item.s_DisplayName });
				i_Item.Tag = s_RelPath;
				listResult.Items.Add(i_Item);
			}
			listResult.ItemActivate += new EventHandler(OnItemActivate);
			Label lblHint = new Label();
			lblHint.Dock = DockStyle.Bottom;
			lblHint.Height = 20;
			lblHint.Text = "Double click an entry to add it to the file list.";
			Controls.Add(listResult);
			Controls.Add(lblHint);
			ClientSize = new Size(440, 300);
			Name = "frmSearchResult";
			Text = string.Format(" Search result: {0} objects hold \"{1}\"", i_Result.Count, s_FindParam);
			StoreWindowPos = true;
		}

		private void OnItemActivate(object sender, EventArgs e)
		{
			// MultiSelect is off, so at most one item is selected.
			if (listResult.SelectedItems.Count == 0)
				return;
			frmMain.AddSysObjectToList((string) listResult.SelectedItems[0].Tag);
		}
	}
}
