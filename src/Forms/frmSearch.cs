/*
 * Lets the user pick a database on the server and search the names and code of its objects for a
 * text. The database list is filled once the form has loaded. Each search rebuilds Result as
 * relative paths and closes the dialog only when something was found, so an empty Result after
 * closing means there was no successful search.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using SqlBuilder.Controls;

namespace SqlBuilder.Forms
{
	/// <summary>
	/// Finds the procedures, functions, views, triggers and tables of a database whose name or code
	/// holds a text. Result: the relative paths (database\name.ext) of the finds.
	/// </summary>
	public class frmSearch : frmBaseForm
	{
		private ComboBox cmbDatabase;
		private TextBox txtFind;
		private Button btnSearch;
		private StatusInfo lblStatus;
		private ArrayList mi_Result = new ArrayList();

		public frmSearch()
		{
			Label lblDb = new Label();
			lblDb.Text = "Database:";
			lblDb.SetBounds(10, 12, 80, 18);
			cmbDatabase = new ComboBox();
			cmbDatabase.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbDatabase.MaxDropDownItems = 25;
			cmbDatabase.SetBounds(95, 10, 250, 21);
			Label lblFind = new Label();
			lblFind.Text = "Find text:";
			lblFind.SetBounds(10, 42, 80, 18);
			txtFind = new TextBox();
			txtFind.SetBounds(95, 40, 250, 20);
			btnSearch = new Button();
			btnSearch.Text = "Search";
			btnSearch.SetBounds(270, 70, 75, 24);
			btnSearch.Click += new EventHandler(OnButtonSearch);
			lblStatus = new StatusInfo();
			lblStatus.SetBounds(10, 102, 335, 20);
			Controls.AddRange(new Control[] { lblDb, cmbDatabase, lblFind, txtFind, btnSearch, lblStatus });
			AcceptButton = btnSearch;
			ClientSize = new Size(355, 130);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Name = "frmSearch";
			Text = " Search";
			StoreWindowPos = true;
		}

		/// <summary>
		/// The relative paths of the finds: database\name.ext
		/// </summary>
		public ArrayList Result
		{
			get { return mi_Result; }
		}

		/// <summary>
		/// The text searched for.
		/// </summary>
		public string FindParam
		{
			get { return txtFind.Text; }
		}

		protected override void OnLoadDelayed()
		{
			SQL i_Sql = new SQL(this, frmMain.Server, null, frmMain.User, frmMain.Password);
			string[] s_DataBases = i_Sql.ListAllDataBases();
			// A null list closes the dialog at once and leaves Result empty.
			if (s_DataBases == null)
			{
				Close();
				return;
			}
			cmbDatabase.Items.AddRange(s_DataBases);
			// Preselects the database last stored under AddedDatabase for the current working
			// directory, or "" when none is stored.
			cmbDatabase.Text = (string) Functions.RegistryRead(Functions.eReg.WorkDir, "AddedDatabase", "");
			txtFind.Focus();
		}

		private void OnButtonSearch(object sender, EventArgs e)
		{
			// Cleared first so that a failed or empty search never leaves the finds of an earlier
			// one.
			mi_Result.Clear();
			if (cmbDatabase.Text.Length == 0 || txtFind.Text.Trim().Length == 0)
			{
				frmMsgBox.Err(this, "Choose the database and enter the text to find!");
				return;
			}
			SQL i_Sql = new SQL(this, frmMain.Server, cmbDatabase.Text, frmMain.User, frmMain.Password);
			DataTable i_Found = i_Sql.FindSysObjects(txtFind.Text.Trim());
			if (i_Found == null)
				return;
			foreach (DataRow i_Row in i_Found.Rows)
			{
				ListViewEx.eType e_Type = SQL.TypeOfCode(i_Row["type"].ToString().Trim());
				// Builds database\name.ext. Left keeps at most four characters of the lower-cased
				// type name, so a longer type name is cut to a four-letter extension.
				mi_Result.Add(cmbDatabase.Text + "\\" + i_Row["name"] + "." + Functions.Left(e_Type.ToString().ToLower(), 4));
			}
			if (mi_Result.Count == 0)
			{
				// When nothing is found, the dialog stays open for another try.
				lblStatus.SetTransientText(string.Format("\"{0}\" was not found.", txtFind.Text.Trim()));
				return;
			}
			Close();
		}
	}
}
