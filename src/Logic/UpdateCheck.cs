using System;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Threading;
using SqlBuilder.Forms;

namespace SqlBuilder
{
	/// <summary>
	/// Reads the newest version number in the background from the address in the program's config
	/// and tells the user once when it is newer than the running version.
	/// An address that can't be reached says nothing.
	/// </summary>
	public class UpdateCheck
	{
		public UpdateCheck()
		{
			Thread i_Thread = new Thread(new ThreadStart(Check));
			i_Thread.IsBackground = true;
			i_Thread.Start();
		}

		private void Check()
		{
			try
			{
				Configuration i_Config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
				KeyValueConfigurationElement i_Address = i_Config.AppSettings.Settings["UpdateAddress"];
				if (i_Address == null)
					return;
				Uri i_Uri = new Uri(new Uri(Functions.ExePath.Replace('\\', '/')), i_Address.Value);
				Version i_Newest;
				using (WebClient i_Client = new WebClient())
					i_Newest = new Version(i_Client.DownloadString(i_Uri).Trim());

				Version i_Running = Assembly.GetExecutingAssembly().GetName().Version;
				if (i_Newest.CompareTo(new Version(i_Running.Major, i_Running.Minor)) <= 0)
					return;
				if ((string) Functions.RegistryRead(Functions.eReg.Main, "UpdateToldVersion", "") == i_Newest.ToString())
					return;
				Functions.RegistryWrite(Functions.eReg.Main, "UpdateToldVersion", i_Newest.ToString());

				frmMain.Instance.BeginInvoke(new ThreadStart(delegate
				{
					frmMsgBox.Info(frmMain.Instance, string.Format("SqlBuilder version {0} is available.\nYou are running version {1}.{2}.", i_Newest, i_Running.Major, i_Running.Minor));
				}));
			}
			catch (Exception)
			{
				// no update information: nothing to tell
			}
		}
	}
}
