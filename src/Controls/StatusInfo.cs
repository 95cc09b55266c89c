/*
 * Shows status texts that clear themselves: SetTransientText stops and restarts a 5000 ms timer,
 * so each new text stays for its full five seconds, and the first tick stops the timer and empties
 * the label. Disposing the label disposes the timer too.
 */
using System;
using System.Windows.Forms;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// The status bar: a label whose transient texts vanish after some seconds.
	/// </summary>
	public class StatusInfo : Label
	{
		private Timer mi_Timer = new Timer();

		public StatusInfo()
		{
			BorderStyle = BorderStyle.Fixed3D;
			ForeColor = System.Drawing.Color.Blue;
			Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold);
			mi_Timer.Interval = 5000;
			mi_Timer.Tick += new EventHandler(OnTimer);
		}

		public void SetTransientText(string s_Text)
		{
			mi_Timer.Stop();
			Text = s_Text;
			mi_Timer.Start();
		}

		private void OnTimer(object sender, EventArgs e)
		{
			mi_Timer.Stop();
			Text = "";
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				mi_Timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
