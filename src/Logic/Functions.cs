using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using SqlBuilder.Forms;

namespace SqlBuilder
{
	/// <summary>
	/// Helpers used everywhere: registry state, strings, files and processes.
	/// Methods with an owner show their error in frmMsgBox and return false or null.
	/// </summary>
	public class Functions
	{
		/// <summary>
		/// Main: the program; WorkDir: the selected working directory; WorkState: the selected file.
		/// </summary>
		public enum eReg
		{
			Main,
			WorkDir,
			WorkState
		}

		private const string REG_ROOT = "Software\\SqlBuilder";

		#region Registry

		/// <summary>
		/// Registry key names may not hold a backslash: "C:\Work\" becomes "C:_Work_".
		/// </summary>
		private static string KeyName(string s_Name)
		{
			return s_Name.Replace("\\", "_").Replace("/", "_");
		}

		private static string RegistryPath(eReg e_Reg)
		{
			string s_Path = REG_ROOT;
			if (e_Reg == eReg.Main)
				return s_Path;
			s_Path += "\\WorkDirs\\" + KeyName(frmMain.Instance == null || frmMain.WorkDir == null ? "" : frmMain.WorkDir);
			if (e_Reg == eReg.WorkDir)
				return s_Path;
			string s_File = "";
			if (frmMain.Instance != null && frmMain.SelectedFile.b_Valid)
				s_File = frmMain.SelectedFile.s_DataBase + "\\" + frmMain.SelectedFile.s_FileName;
			return s_Path + "\\WorkState\\" + KeyName(s_File);
		}

		public static object RegistryRead(eReg e_Reg, string s_Name, object o_Default)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath(e_Reg)))
				{
					if (key == null)
						return o_Default;
					object o_Value = key.GetValue(s_Name, o_Default);
					// a value of another type than the default is treated as missing
					if (o_Default != null && o_Value != null && o_Value.GetType() != o_Default.GetType())
						return o_Default;
					return o_Value;
				}
			}
			catch
			{
				return o_Default;
			}
		}

		public static void RegistryWrite(eReg e_Reg, string s_Name, object o_Value)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath(e_Reg)))
			{
				key.SetValue(s_Name, o_Value);
			}
		}

		/// <summary>
		/// Removes the stored work state (selection, scroll position) of all files of the working
		/// directory, or of the selected file only.
		/// </summary>
		public static void RemoveWorkState(bool b_AllFiles)
		{
			string s_Key = b_AllFiles ? RegistryPath(eReg.WorkDir) + "\\WorkState" : RegistryPath(eReg.WorkState);
			try
			{
				Registry.CurrentUser.DeleteSubKeyTree(s_Key);
			}
			catch (ArgumentException)
			{
				// not there: nothing to remove
			}
		}

		public static string[] GetWorkDirectories()
		{
			return (string[]) RegistryRead(eReg.Main, "WorkDirectories", new string[0]);
		}

		public static void AddRemoveWorkDir(bool b_Add, string s_Dir)
		{
			ArrayList i_Dirs = new ArrayList(GetWorkDirectories());
			i_Dirs.Remove(s_Dir);
			if (b_Add)
				i_Dirs.Add(s_Dir);
			RegistryWrite(eReg.Main, "WorkDirectories", (string[]) i_Dirs.ToArray(typeof(string)));
			if (!b_Add)
			{
				try
				{
					Registry.CurrentUser.DeleteSubKeyTree(REG_ROOT + "\\WorkDirs\\" + KeyName(s_Dir));
				}
				catch (ArgumentException)
				{
				}
			}
		}

		#endregion

		#region Strings

		/// <summary>
		/// Appends a backslash to a directory; the path takes the program's one form, with
		/// backslashes, also where the system hands it back with '/'.
		/// </summary>
		public static string Terminate(string s_Dir)
		{
			s_Dir = s_Dir.Replace('/', '\\');
			return s_Dir.EndsWith("\\") ? s_Dir : s_Dir + "\\";
		}

		/// <summary>
		/// Split without empty parts; null gives an empty array.
		/// </summary>
		public static string[] SplitEx(string s_Text, char c_Separator)
		{
			if (s_Text == null)
				return new string[0];
			return s_Text.Split(new char[] { c_Separator }, StringSplitOptions.RemoveEmptyEntries);
		}

		public static string Left(string s_Text, int s32_Count)
		{
			return s_Text.Substring(0, Math.Min(s32_Count, s_Text.Length));
		}

		public static string Right(string s_Text, int s32_Count)
		{
			return s_Text.Substring(Math.Max(0, s_Text.Length - s32_Count));
		}

		/// <summary>
		/// Cuts the text up to and including the first occurrence of the pattern:
		/// ("System.Int32", "System.") gives "Int32". Without the pattern the text is returned.
		/// </summary>
		public static string CutBeginAt(string s_Text, string s_Pattern)
		{
			int s32_Pos = s_Text.IndexOf(s_Pattern, StringComparison.OrdinalIgnoreCase);
			return s32_Pos < 0 ? s_Text : s_Text.Substring(s32_Pos + s_Pattern.Length);
		}

		/// <summary>
		/// Cuts the text from the last occurrence of the pattern to its end:
		/// ("C:\Work\Scripts\", "Scripts\") gives "C:\Work\". Without the pattern the text is returned.
		/// </summary>
		public static string CutEndReverseAt(string s_Text, string s_Pattern)
		{
			int s32_Pos = s_Text.LastIndexOf(s_Pattern, StringComparison.OrdinalIgnoreCase);
			return s32_Pos < 0 ? s_Text : s_Text.Substring(0, s32_Pos);
		}

		public static string GetFileName(string s_Path)
		{
			int s32_Pos = Math.Max(s_Path.LastIndexOf('\\'), s_Path.LastIndexOf('/'));
			return s_Path.Substring(s32_Pos + 1);
		}

		public static string FormatSize(long s64_Bytes)
		{
			if (s64_Bytes < 1024)
				return s64_Bytes + " Bytes";
			if (s64_Bytes < 1024 * 1024)
				return (s64_Bytes / 1024.0).ToString("0.0") + " kB";
			return (s64_Bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
		}

		/// <summary>
		/// Text longer than the maximum is cut and ends in "...".
		/// </summary>
		public static string ShortenText(string s_Text, int s32_Max)
		{
			if (s_Text.Length <= s32_Max)
				return s_Text;
			return s_Text.Substring(0, s32_Max) + "...";
		}

		/// <summary>
		/// null, DBNull and text that is no number give 0.
		/// </summary>
		public static int ToInt(object o_Value)
		{
			if (o_Value == null || o_Value is DBNull)
				return 0;
			try
			{
				return Convert.ToInt32(o_Value);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// A database value as text: NULL as "(NULL)", binary data by its size.
		/// b_Html encodes the text for a HTML page.
		/// </summary>
		public static string DbValueForDisplay(object o_Value, bool b_Html)
		{
			string s_Text;
			if (o_Value == null || o_Value is DBNull)
				s_Text = "(NULL)";
			else if (o_Value is byte[])
				s_Text = string.Format("<Binary {0} Bytes>", ((byte[]) o_Value).Length);
			else if (o_Value is DateTime)
			{
				DateTime t_Date = (DateTime) o_Value;
				s_Text = t_Date.TimeOfDay.Ticks == 0 ? t_Date.ToString("yyyy-MM-dd") : t_Date.ToString("yyyy-MM-dd HH:mm:ss.fff");
			}
			else
				s_Text = o_Value.ToString();

			if (b_Html)
				s_Text = System.Security.SecurityElement.Escape(s_Text).Replace("\n", "<br>");
			return s_Text;
		}

		/// <summary>
		/// Encrypts a text into Base64 or decrypts it back; the key text selects the key.
		/// A text that can't be decrypted gives "".
		/// </summary>
		public static string Crypt(string s_Text, string s_Key, bool b_Encrypt)
		{
			using (TripleDESCryptoServiceProvider i_Des = new TripleDESCryptoServiceProvider())
			using (MD5CryptoServiceProvider i_Md5 = new MD5CryptoServiceProvider())
			{
				i_Des.Key = i_Md5.ComputeHash(Encoding.UTF8.GetBytes(s_Key));
				i_Des.Mode = CipherMode.ECB;
				try
				{
					if (b_Encrypt)
					{
						byte[] u8_Plain = Encoding.UTF8.GetBytes(s_Text);
						return Convert.ToBase64String(i_Des.CreateEncryptor().TransformFinalBlock(u8_Plain, 0, u8_Plain.Length));
					}
					byte[] u8_Crypt = Convert.FromBase64String(s_Text);
					return Encoding.UTF8.GetString(i_Des.CreateDecryptor().TransformFinalBlock(u8_Crypt, 0, u8_Crypt.Length));
				}
				catch (Exception)
				{
					return "";
				}
			}
		}

		/// <summary>
		/// The character a virtual key types (MAPVK_VK_TO_CHAR), 0 for keys that type none.
		/// </summary>
		public static int MapVirtualKey(int s32_Code, int s32_MapType)
		{
			const int MAPVK_VK_TO_CHAR = 2;
			if (s32_MapType != MAPVK_VK_TO_CHAR)
				return 0;
			Keys e_Key = (Keys) s32_Code;
			if ((e_Key >= Keys.A && e_Key <= Keys.Z) || (e_Key >= Keys.D0 && e_Key <= Keys.D9) || e_Key == Keys.Space)
				return s32_Code;
			if (e_Key >= Keys.NumPad0 && e_Key <= Keys.NumPad9)
				return '0' + (e_Key - Keys.NumPad0);
			switch (e_Key)
			{
				case Keys.Multiply: return '*';
				case Keys.Add: return '+';
				case Keys.Subtract: return '-';
				case Keys.Decimal: return '.';
				case Keys.Divide: return '/';
				case Keys.OemSemicolon: return ';';
				case Keys.Oemplus: return '=';
				case Keys.Oemcomma: return ',';
				case Keys.OemMinus: return '-';
				case Keys.OemPeriod: return '.';
				case Keys.OemQuestion: return '/';
				case Keys.Oemtilde: return '`';
				case Keys.OemOpenBrackets: return '[';
				case Keys.OemPipe: return '\\';
				case Keys.OemCloseBrackets: return ']';
				case Keys.OemQuotes: return '\'';
			}
			return 0;
		}

		#endregion

		#region Files

		public static string ExePath
		{
			get { return Terminate(AppDomain.CurrentDomain.BaseDirectory); }
		}

		public static bool CreateFolderTree(IWin32Window owner, string s_Dir)
		{
			try
			{
				Directory.CreateDirectory(s_Dir);
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error creating the folder\n" + s_Dir + "\n" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Adds the files in the folder and in its subfolders down to s32_Depth levels that match
		/// one of the patterns ("*.sql|*.proc"). The paths keep the form of s_Dir.
		/// </summary>
		public static void EnumFiles(IList i_List, string s_Dir, string s_Patterns, int s32_Depth)
		{
			s_Dir = Terminate(s_Dir);
			if (!Directory.Exists(s_Dir))
				return;
			foreach (string s_Pattern in SplitEx(s_Patterns, '|'))
			{
				foreach (string s_File in Directory.GetFiles(s_Dir))
				{
					string s_Name = GetFileName(s_File);
					if (Matches(s_Name, s_Pattern))
						i_List.Add(s_Dir + s_Name);
				}
			}
			if (s32_Depth <= 0)
				return;
			foreach (string s_SubDir in Directory.GetDirectories(s_Dir))
				EnumFiles(i_List, s_Dir + GetFileName(s_SubDir) + "\\", s_Patterns, s32_Depth - 1);
		}

		/// <summary>
		/// "*.ext" or a whole name, without regard to case.
		/// </summary>
		private static bool Matches(string s_Name, string s_Pattern)
		{
			if (s_Pattern.StartsWith("*"))
				return s_Name.EndsWith(s_Pattern.Substring(1), StringComparison.OrdinalIgnoreCase);
			return string.Compare(s_Name, s_Pattern, true) == 0;
		}

		public static string ReadFileIntoString(IWin32Window owner, string s_Path)
		{
			try
			{
				return File.ReadAllText(s_Path, Encoding.Default);
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error reading the file\n" + s_Path + "\n" + ex.Message);
				return null;
			}
		}

		public static bool SaveStringToFile(IWin32Window owner, string s_Path, string s_Text, Encoding i_Encoding)
		{
			try
			{
				// the folder of a new database comes with its first file
				Directory.CreateDirectory(s_Path.Substring(0, Math.Max(s_Path.LastIndexOf('\\'), s_Path.LastIndexOf('/')) + 1));
				File.WriteAllText(s_Path, s_Text, i_Encoding);
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error saving the file\n" + s_Path + "\n" + ex.Message);
				return false;
			}
		}

		public static void SaveBinaryToFile(string s_Path, byte[] u8_Data)
		{
			File.WriteAllBytes(s_Path, u8_Data);
		}

		public static bool SaveAndOpenFile(IWin32Window owner, string s_Path, string s_Text, Encoding i_Encoding, ProcessWindowStyle e_Style)
		{
			if (!SaveStringToFile(owner, s_Path, s_Text, i_Encoding))
				return false;
			try
			{
				Execute(s_Path, e_Style);
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "The file has been saved but could not be opened:\n" + s_Path + "\n" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Asks for a file to save; null when the user cancels.
		/// </summary>
		public static string SaveFileDlg(IWin32Window owner, string s_Filter, string s_FileName)
		{
			using (SaveFileDialog dlg = new SaveFileDialog())
			{
				dlg.Filter = s_Filter;
				dlg.FileName = s_FileName;
				if (dlg.ShowDialog(owner) != DialogResult.OK)
					return null;
				return dlg.FileName;
			}
		}

		public static bool DeleteFile(IWin32Window owner, string s_Path)
		{
			try
			{
				File.Delete(s_Path);
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error deleting the file\n" + s_Path + "\n" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Moves the file to the recycle bin; true also when there is no file.
		/// </summary>
		public static bool MoveToRecycleBin(IWin32Window owner, string s_Path)
		{
			if (!File.Exists(s_Path))
				return true;
			try
			{
				Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(s_Path,
					Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
					Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error moving the file to the recycle bin\n" + s_Path + "\n" + ex.Message);
				return false;
			}
		}

		public static byte[] ReadBinaryResource(string s_Name)
		{
			using (Stream i_Stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(s_Name))
			{
				byte[] u8_Data = new byte[i_Stream.Length];
				i_Stream.Read(u8_Data, 0, u8_Data.Length);
				return u8_Data;
			}
		}

		/// <summary>
		/// Opens the file with the program the system has for it.
		/// </summary>
		public static void Execute(string s_Path, ProcessWindowStyle e_Style)
		{
			ProcessStartInfo i_Info = new ProcessStartInfo(s_Path);
			i_Info.UseShellExecute = true;
			i_Info.WindowStyle = e_Style;
			Process.Start(i_Info);
		}

		/// <summary>
		/// Puts a shortcut to the program on the desktop when there is none.
		/// </summary>
		public static void CreateShortcuts()
		{
			try
			{
				string s_Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				string s_Link = Path.Combine(s_Desktop, "SqlBuilder.url");
				if (File.Exists(s_Link))
					return;
				Directory.CreateDirectory(s_Desktop);
				File.WriteAllText(s_Link, "[InternetShortcut]\r\nURL=" + new Uri(Application.ExecutablePath).AbsoluteUri + "\r\nIconIndex=0\r\n");
			}
			catch (Exception)
			{
				// a desktop that can't be written gets no shortcut
			}
		}

		/// <summary>
		/// Registers the extension for the current user to open with the program and the argument.
		/// </summary>
		public static void RegisterFileExtension(string s_Ext, string s_MenuText, string s_ExePath, string s_Argument, string s_ProgId)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\." + s_Ext))
				key.SetValue("", s_ProgId);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + s_ProgId + "\\shell\\SqlBuilder"))
				key.SetValue("", s_MenuText);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + s_ProgId + "\\shell\\SqlBuilder\\command"))
				key.SetValue("", string.Format("\"{0}\" {1} \"%1\"", s_ExePath, s_Argument));
		}

		#endregion
	}
}
