/*
 * Builds modal dialogs in code for messages, questions and a one-line text prompt. The private
 * constructor lays out a wrapped label above a right-aligned row of buttons, one per DialogResult
 * passed in, and sizes the form itself. Show runs the dialog modally and maps its result. The
 * public helpers only choose the title, text colour and buttons. Input builds its own plain form
 * with a text box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SqlBuilder
{
	/// <summary>
	/// The program's message box: errors, information, warnings and questions.
	/// </summary>
	public class frmMsgBox : Form
	{
		private Label lblText;
		private FlowLayoutPanel panelButtons;

		/// <summary>
		/// e_Buttons lists the buttons from left to right on screen, and the first one becomes the
		/// default for Enter.
		/// </summary>
		private frmMsgBox(string s_Title, string s_Text, Color c_Color, params DialogResult[] e_Buttons)
		{
			Text = " " + s_Title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;

			lblText = new Label();
			lblText.ForeColor = c_Color;
			lblText.Text = s_Text;
			lblText.Padding = new Padding(0, 0, 0, 12);

			panelButtons = new FlowLayoutPanel();
			panelButtons.AutoSize = true;
			panelButtons.FlowDirection = FlowDirection.RightToLeft;
			// The panel flows right to left, so adding the buttons from last to first shows them
			// in array order: for Yes, No the No button is added first and sits at the right.
			// TabIndex = i keeps the tab order in array order too.
			for (int i = e_Buttons.Length - 1; i >= 0; i--)
			{
				Button btn = new Button();
				btn.Text = e_Buttons[i].ToString();
				btn.DialogResult = e_Buttons[i];
				btn.TabIndex = i;
				panelButtons.Controls.Add(btn);
				if (i == 0)
					AcceptButton = btn;
				// The loop runs backwards, so a later assignment here wins: among several Cancel
				// or No buttons, the one with the lowest index becomes the Escape button. A lone
				// button is always the Escape button.
				if (e_Buttons[i] == DialogResult.Cancel || e_Buttons[i] == DialogResult.No || e_Buttons.Length == 1)
					CancelButton = btn;
			}
			Controls.Add(panelButtons);
			Controls.Add(lblText);

			// sized here: under Mono an AutoSize form leaves docked controls out, and a label doesn't wrap
			// at its MaximumSize
			Size k_Text = TextRenderer.MeasureText(s_Text, lblText.Font, new Size(600, 0), TextFormatFlags.WordBreak) + new Size(0, lblText.Padding.Vertical);
			Size k_Buttons = panelButtons.GetPreferredSize(Size.Empty);
			int s32_Width = Math.Max(k_Text.Width, k_Buttons.Width);
			lblText.SetBounds(10, 10, k_Text.Width, k_Text.Height);
			panelButtons.SetBounds(10 + s32_Width - k_Buttons.Width, 10 + k_Text.Height, k_Buttons.Width, k_Buttons.Height);
			ClientSize = new Size(s32_Width + 20, k_Text.Height + k_Buttons.Height + 20);
		}

		private static DialogResult Show(IWin32Window owner, string s_Title, string s_Text, Color c_Color, params DialogResult[] e_Buttons)
		{
			using (frmMsgBox f = new frmMsgBox(s_Title, s_Text, c_Color, e_Buttons))
			{
				// CenterParent needs an owner, so without one the dialog is centred on the screen.
				if (owner == null)
					f.StartPosition = FormStartPosition.CenterScreen;
				DialogResult e_Result = f.ShowDialog(owner);
				// A result of None is read as the last button, which is No for Ask and OK for the
				// one-button helpers.
				return e_Result == DialogResult.None ? e_Buttons[e_Buttons.Length - 1] : e_Result;
			}
		}

		public static void Err(IWin32Window owner, string s_Text)
		{
			Show(owner, "Error", s_Text, Color.DarkRed, DialogResult.OK);
		}

		public static void Info(IWin32Window owner, string s_Text)
		{
			Show(owner, "Information", s_Text, SystemColors.ControlText, DialogResult.OK);
		}

		public static void Warn(IWin32Window owner, string s_Text)
		{
			Show(owner, "Warning", s_Text, Color.DarkOrange, DialogResult.OK);
		}

		public static void Alarm(IWin32Window owner, string s_Text)
		{
			Show(owner, "Alarm", s_Text, Color.Red, DialogResult.OK);
		}

		public static bool Ask(IWin32Window owner, string s_Text)
		{
			// Returns true only for Yes; No, Escape or closing the box all give false.
			return Show(owner, "Question", s_Text, SystemColors.ControlText, DialogResult.Yes, DialogResult.No) == DialogResult.Yes;
		}

		public static bool AskAlarm(IWin32Window owner, string s_Text)
		{
			return Show(owner, "Alarm", s_Text, Color.Red, DialogResult.Yes, DialogResult.No) == DialogResult.Yes;
		}

		/// <summary>
		/// Yes, No or Cancel.
		/// </summary>
		public static DialogResult Ask3(IWin32Window owner, string s_Text)
		{
			return Show(owner, "Question", s_Text, SystemColors.ControlText, DialogResult.Yes, DialogResult.No, DialogResult.Cancel);
		}

		/// <summary>
		/// Asks for a text; null when cancelled.
		/// </summary>
		public static string Input(IWin32Window owner, string s_Title, string s_Prompt, string s_Default)
		{
			using (Form f = new Form())
			{
				f.Text = " " + s_Title;
				f.FormBorderStyle = FormBorderStyle.FixedDialog;
				f.StartPosition = FormStartPosition.CenterParent;
				f.MinimizeBox = f.MaximizeBox = f.ShowInTaskbar = false;
				f.ClientSize = new Size(320, 90);
				Label lbl = new Label();
				lbl.Text = s_Prompt;
				lbl.SetBounds(10, 8, 300, 18);
				TextBox txt = new TextBox();
				txt.Text = s_Default;
				txt.SetBounds(10, 28, 300, 20);
				Button btnOk = new Button();
				btnOk.Text = "OK";
				btnOk.DialogResult = DialogResult.OK;
				btnOk.SetBounds(150, 58, 75, 24);
				Button btnCancel = new Button();
				btnCancel.Text = "Cancel";
				btnCancel.DialogResult = DialogResult.Cancel;
				btnCancel.SetBounds(235, 58, 75, 24);
				f.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCancel });
				f.AcceptButton = btnOk;
				f.CancelButton = btnCancel;
				// The text box is read inside the using block, before the form is disposed. Any
				// result but OK, including Escape, gives null.
				return f.ShowDialog(owner) == DialogResult.OK ? txt.Text : null;
			}
		}
	}
}
