using System;
using System.Collections;
using System.Windows.Forms;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// A RichTextBox whose undo and redo buffer can be swapped, one buffer a file.
	/// </summary>
	public class RichTextBoxEx : RichTextBox
	{
		/// <summary>
		/// The states of one text: SetNewText stores the box's text when it has changed.
		/// </summary>
		public class UndoBuffer
		{
			private ArrayList mi_Texts = new ArrayList();
			private ArrayList mi_Carets = new ArrayList();
			private int ms32_Pos = -1;
			internal RichTextBoxEx mi_Box;

			public bool IsEmpty
			{
				get { return mi_Texts.Count == 0; }
			}

			public void SetNewText()
			{
				string s_Text = mi_Box.Text;
				// the blank that saving appends makes no state of its own
				if (ms32_Pos >= 0 && ((string) mi_Texts[ms32_Pos]).TrimEnd() == s_Text.TrimEnd())
					return;
				int s32_Next = ms32_Pos + 1;
				mi_Texts.RemoveRange(s32_Next, mi_Texts.Count - s32_Next);
				mi_Carets.RemoveRange(s32_Next, mi_Carets.Count - s32_Next);
				mi_Texts.Add(s_Text);
				mi_Carets.Add(mi_Box.SelectionStart);
				ms32_Pos = s32_Next;
			}

			internal bool Step(int s32_Step)
			{
				SetNewText();
				int s32_Pos = ms32_Pos + s32_Step;
				if (s32_Pos < 0 || s32_Pos >= mi_Texts.Count)
					return false;
				ms32_Pos = s32_Pos;
				mi_Box.SetUndoText((string) mi_Texts[s32_Pos], (int) mi_Carets[s32_Pos]);
				return true;
			}
		}

		private UndoBuffer mi_Undo = null;

		/// <summary>
		/// The buffer of the text shown; reading it when none is set gives a new one.
		/// </summary>
		public UndoBuffer UndoRedoBuffer
		{
			get
			{
				if (mi_Undo == null)
					UndoRedoBuffer = new UndoBuffer();
				return mi_Undo;
			}
			set
			{
				mi_Undo = value;
				if (mi_Undo != null)
					mi_Undo.mi_Box = this;
			}
		}

		/// <summary>
		/// Shows a text from the buffer.
		/// </summary>
		protected virtual void SetUndoText(string s_Text, int s32_Caret)
		{
			Text = s_Text;
			SelectionStart = Math.Min(s32_Caret, Text.Length);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// a new state of the text begins with each word, line and deletion
			if (!ReadOnly && !e.Alt && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete ||
				(e.Control && (e.KeyCode == Keys.V || e.KeyCode == Keys.X))))
				UndoRedoBuffer.SetNewText();
			base.OnKeyDown(e);
		}
	}
}
