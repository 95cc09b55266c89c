using System;
using System.Drawing;
using System.Windows.Forms;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// The SQL editor: highlights through the Parser and has the editor keys
	/// (CTRL+P, A, Z, Y, G, F, R, F3, F4).
	/// </summary>
	public class RichTextBoxParser : RichTextBoxEx
	{
		private bool mb_Modified = false;
		private bool mb_Internal = false;
		private StatusInfo mi_StatusBar = null;
		private string ms_Find = "";

		public RichTextBoxParser()
		{
			AcceptsTab = true;
			WordWrap = false;
		}

		/// <summary>
		/// Set by each edit of the user.
		/// </summary>
		public bool TextModified
		{
			get { return mb_Modified; }
			set { mb_Modified = value; }
		}

		public StatusInfo StatusBar
		{
			get { return mi_StatusBar; }
			set { mi_StatusBar = value; }
		}

		/// <summary>
		/// The line at the top of the box, counted from 1.
		/// </summary>
		public int FirstVisibleLine
		{
			get
			{
				if (!IsHandleCreated)
					return 1;
				return GetLineFromCharIndex(GetCharIndexFromPosition(new Point(2, 2))) + 1;
			}
			set
			{
				if (!IsHandleCreated || Text.Length == 0)
					return;
				int s32_Start = SelectionStart;
				int s32_Length = SelectionLength;
				int s32_Char = GetFirstCharIndexFromLine(Math.Max(0, Math.Min(value, Lines.Length) - 1));
				if (s32_Char < 0)
					return;
				// to the end first, so that the line comes to the top
				Select(Text.Length, 0);
				ScrollToCaret();
				Select(s32_Char, 0);
				ScrollToCaret();
				Select(s32_Start, s32_Length);
			}
		}

		/// <summary>
		/// The line of a character, counted from 1.
		/// </summary>
		public int GetLineFromChar(int s32_Char)
		{
			return GetLineFromCharIndex(s32_Char) + 1;
		}

		/// <summary>
		/// Puts RTF in place of the text and selects as given; the text counts as modified.
		/// </summary>
		public void ReplaceRtf(string s_Rtf, int s32_SelStart, int s32_SelLength)
		{
			UndoRedoBuffer.SetNewText();
			SetRtf(s_Rtf, s32_SelStart, s32_SelLength);
			mb_Modified = true;
		}

		/// <summary>
		/// Parses the whole text into the parser. With b_All the text is shown highlighted anew,
		/// the selection kept; otherwise it stays as it is.
		/// </summary>
		public void ReplaceRtf(Parser i_Parser, bool b_All)
		{
			i_Parser.Parse(Text, true, true);
			if (b_All)
				SetRtf(i_Parser.GetRtf(Font), SelectionStart, SelectionLength);
		}

		private void SetRtf(string s_Rtf, int s32_SelStart, int s32_SelLength)
		{
			int s32_First = FirstVisibleLine;
			mb_Internal = true;
			try
			{
				Rtf = s_Rtf;
			}
			finally
			{
				mb_Internal = false;
			}
			Select(Math.Min(s32_SelStart, Text.Length), s32_SelLength);
			FirstVisibleLine = s32_First;
		}

		protected override void SetUndoText(string s_Text, int s32_Caret)
		{
			Parser i_Parser = new Parser();
			i_Parser.Parse(s_Text, true, true);
			SetRtf(i_Parser.GetRtf(Font), s32_Caret, 0);
			mb_Modified = true;
		}

		protected override void OnTextChanged(EventArgs e)
		{
			if (!mb_Internal && !ReadOnly)
				mb_Modified = true;
			base.OnTextChanged(e);
		}

		private void Status(string s_Text)
		{
			if (mi_StatusBar != null)
				mi_StatusBar.SetTransientText(s_Text);
		}

		/// <summary>
		/// CTRL+Tab goes to KeyDown (the file list's toggle), not to the form's focus change.
		/// </summary>
		protected override bool IsInputKey(Keys keyData)
		{
			return keyData == (Keys.Control | Keys.Tab) || base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Handled || e.Alt || e.Shift)
				return;
			bool b_Handled = true;
			if (e.Control)
			{
				switch (e.KeyCode)
				{
					case Keys.P:
						if (!ReadOnly)
						{
							ReplaceRtf(new Parser(), true);
							Status("Line breaks parsed.");
						}
						break;
					case Keys.A:
						SelectAll();
						break;
					case Keys.Z:
						if (!ReadOnly)
							Status(UndoRedoBuffer.Step(-1) ? "Undo." : "Nothing to undo.");
						break;
					case Keys.Y:
						if (!ReadOnly)
							Status(UndoRedoBuffer.Step(1) ? "Redo." : "Nothing to redo.");
						break;
					case Keys.G:
						GotoLine();
						break;
					case Keys.F:
						string s_Find = frmMsgBox.Input(FindForm(), "Find", "Find text:", SelectionLength > 0 ? SelectedText : ms_Find);
						if (s_Find != null && s_Find.Length > 0)
						{
							ms_Find = s_Find;
							FindNext(true);
						}
						break;
					case Keys.R:
						ReplaceAll();
						break;
					default:
						b_Handled = false;
						break;
				}
			}
			else if (e.KeyCode == Keys.F3)
				FindNext(true);
			else if (e.KeyCode == Keys.F4)
				FindNext(false);
			else
				b_Handled = false;

			if (b_Handled)
			{
				e.Handled = true;
				e.SuppressKeyPress = true;
			}
		}

		private void GotoLine()
		{
			string s_Line = frmMsgBox.Input(FindForm(), "Goto line", string.Format("Line number (1 - {0}):", Lines.Length), "");
			if (s_Line == null)
				return;
			int s32_Line = Functions.ToInt(s_Line);
			if (s32_Line < 1 || s32_Line > Math.Max(1, Lines.Length))
			{
				Status("Invalid line number: " + s_Line);
				return;
			}
			Select(Math.Max(0, GetFirstCharIndexFromLine(s32_Line - 1)), 0);
			ScrollToCaret();
			Status("Line " + s32_Line);
		}

		/// <summary>
		/// Finds the text of the last search after (or before) the selection, without regard to case.
		/// </summary>
		private bool FindNext(bool b_Forward)
		{
			if (ms_Find.Length == 0)
			{
				Status("Hit CTRL+F to enter the text to find.");
				return false;
			}
			int s32_Pos;
			if (b_Forward)
				s32_Pos = Text.IndexOf(ms_Find, Math.Min(Text.Length, SelectionStart + SelectionLength), StringComparison.OrdinalIgnoreCase);
			else
				s32_Pos = SelectionStart == 0 ? -1 : Text.LastIndexOf(ms_Find, SelectionStart - 1, StringComparison.OrdinalIgnoreCase);
			if (s32_Pos < 0)
			{
				Status(string.Format("\"{0}\" not found.", ms_Find));
				return false;
			}
			Select(s32_Pos, ms_Find.Length);
			ScrollToCaret();
			Status(string.Format("\"{0}\" found in line {1}.", ms_Find, GetLineFromChar(s32_Pos)));
			return true;
		}

		private void ReplaceAll()
		{
			if (ReadOnly)
				return;
			string s_Find = frmMsgBox.Input(FindForm(), "Replace", "Find text:", SelectionLength > 0 ? SelectedText : ms_Find);
			if (s_Find == null || s_Find.Length == 0)
				return;
			string s_Replace = frmMsgBox.Input(FindForm(), "Replace", "Replace \"" + s_Find + "\" with:", "");
			if (s_Replace == null)
				return;
			ms_Find = s_Find;

			int s32_Count = 0;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string s_Text = Text;
			int s32_Pos = 0;
			while (true)
			{
				int s32_Found = s_Text.IndexOf(s_Find, s32_Pos, StringComparison.OrdinalIgnoreCase);
				if (s32_Found < 0)
					break;
				sb.Append(s_Text, s32_Pos, s32_Found - s32_Pos).Append(s_Replace);
				s32_Pos = s32_Found + s_Find.Length;
				s32_Count++;
			}
			if (s32_Count == 0)
			{
				Status(string.Format("\"{0}\" not found.", s_Find));
				return;
			}
			sb.Append(s_Text, s32_Pos, s_Text.Length - s32_Pos);
			Parser i_Parser = new Parser();
			i_Parser.Parse(sb.ToString(), true, true);
			ReplaceRtf(i_Parser.GetRtf(Font), Math.Min(SelectionStart, sb.Length), 0);
			Status(string.Format("{0} times replaced.", s32_Count));
		}
	}
}
