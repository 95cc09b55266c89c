using System;
using System.Windows.Forms;

namespace SqlBuilder.Controls
{
	/// <summary>
	/// A password box that hands out and takes its text plain or crypted.
	/// </summary>
	public class PasswordTextBox : TextBox
	{
		private const string CRYPT_KEY = "CRYPT_KEY_PLACEHOLDER";

		public PasswordTextBox()
		{
			PasswordChar = '*';
		}

		public string GetText(bool b_Crypted)
		{
			return b_Crypted ? Functions.Crypt(Text, CRYPT_KEY, true) : Text;
		}

		public void SetText(string s_Text, bool b_Crypted)
		{
			Text = b_Crypted ? Functions.Crypt(s_Text, CRYPT_KEY, false) : s_Text;
		}
	}
}
