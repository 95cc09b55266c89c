using System;
using System.Drawing;
using System.Windows.Forms;

namespace SqlBuilder.Forms
{
	/// <summary>
	/// Base of all forms: keeps the window position between runs and calls OnLoadDelayed once
	/// after the form is shown.
	/// </summary>
	public class frmBaseForm : Form
	{
		private bool mb_StoreWindowPos = false;
		private bool mb_Shown = false;

		/// <summary>
		/// When set, the form opens where it was last closed.
		/// </summary>
		public bool StoreWindowPos
		{
			get { return mb_StoreWindowPos; }
			set { mb_StoreWindowPos = value; }
		}

		protected override void OnLoad(EventArgs e)
		{
			if (mb_StoreWindowPos)
			{
				string[] s_Pos = Functions.SplitEx((string) Functions.RegistryRead(Functions.eReg.Main, "WindowPos_" + Name, ""), ',');
				if (s_Pos.Length == 4)
				{
					Rectangle k_Pos = new Rectangle(Functions.ToInt(s_Pos[0]), Functions.ToInt(s_Pos[1]), Functions.ToInt(s_Pos[2]), Functions.ToInt(s_Pos[3]));
					StartPosition = FormStartPosition.Manual;
					Location = k_Pos.Location;
					if (FormBorderStyle == FormBorderStyle.Sizable || FormBorderStyle == FormBorderStyle.SizableToolWindow)
						Size = k_Pos.Size;
				}
			}
			base.OnLoad(e);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (mb_Shown)
				return;
			mb_Shown = true;
			Application.DoEvents();
			OnLoadDelayed();
		}

		/// <summary>
		/// Called once after the form is shown, when status bars and dialogs can be used.
		/// </summary>
		protected virtual void OnLoadDelayed()
		{
		}

		protected override void OnClosed(EventArgs e)
		{
			if (mb_StoreWindowPos && WindowState == FormWindowState.Normal)
			{
				Rectangle k_Pos = Bounds;
				Functions.RegistryWrite(Functions.eReg.Main, "WindowPos_" + Name, string.Format("{0},{1},{2},{3}", k_Pos.X, k_Pos.Y, k_Pos.Width, k_Pos.Height));
			}
			base.OnClosed(e);
		}
	}
}
