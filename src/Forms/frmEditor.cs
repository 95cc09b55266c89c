/*
 * Edits one file in a highlighting window: OnLoad reads and parses the file into the box,
 * OnLoadDelayed connects the status bar once the form is shown, and OnClosing offers to save
 * changed text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using SqlBuilder.Controls;

namespace SqlBuilder.Forms
{
	/// <summary>
	/// The editor that "SqlBuilder.exe -open file.sql" opens: one .sql or .tabl file, highlighted,
	/// with the editor keys, saved on closing after asking.
	/// </summary>
	public class frmEditor : frmBaseForm
	{
		private string ms_Path;
		private RichTextBoxParser rtfBox;
		private StatusInfo lblStatus;

		public frmEditor(string s_Path)
		{
			ms_Path = s_Path;
			rtfBox = new RichTextBoxParser();
			lblStatus = new StatusInfo();
			lblStatus.Dock = DockStyle.Bottom;
			lblStatus.Height = 20;
			rtfBox.Dock = DockStyle.Fill;
			rtfBox.HideSelection = false;
			rtfBox.DetectUrls = false;
			rtfBox.Font = new Font("Microsoft Sans Serif", 8.25F);
			Controls.Add(rtfBox);
			Controls.Add(lblStatus);
			ClientSize = new Size(700, 550);
			Name = "frmEditor";
			Text = " SqlEditor - " + s_Path;
			StoreWindowPos = true;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Null means the file could not be read, and the form then closes.
			string s_Content = Functions.ReadFileIntoString(this, ms_Path);
			if (s_Content == null)
			{
				Close();
				return;
			}
			Parser i_Parser = new Parser();
			i_Parser.Parse(s_Content, true, true);
			rtfBox.Rtf = i_Parser.GetRtf(rtfBox.Font);
			// Setting Rtf marks the box modified through TextChanged, so this resets the flag and
			// stores the first undo state; an untouched file then closes without asking.
			rtfBox.TextModified = false;
			rtfBox.UndoRedoBuffer.SetNewText();
		}

		protected override void OnLoadDelayed()
		{
			rtfBox.StatusBar = lblStatus;
			rtfBox.Focus();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			if (rtfBox.TextModified)
			{
				DialogResult e_Result = frmMsgBox.Ask3(this, "Do you want to save your changes to\n" + ms_Path + " ?");
				if (e_Result == DialogResult.Cancel)
					e.Cancel = true;
				else if (e_Result == DialogResult.Yes)
				{
					Parser i_Parser = new Parser();
					// With false the text is only parsed, not highlighted again; its SQL is saved
					// with a trailing blank, and a failed save keeps the form open.
					rtfBox.ReplaceRtf(i_Parser, false);
					e.Cancel = !Functions.SaveStringToFile(this, ms_Path, i_Parser.SQL + " ", Encoding.Unicode);
				}
			}
			base.OnClosing(e);
		}
	}
}
