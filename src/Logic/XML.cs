/*
 * Reads and writes single settings as child elements of the root element of an XML file. Each call
 * loads the whole file again, and each write saves it again. A load or save error is shown to the
 * user in a message box and turned into the default value or false. WriteSubNode and SaveXmlFile
 * serve callers that build their own document and save it indented in a chosen encoding.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace SqlBuilder
{
	/// <summary>
	/// Settings kept as elements below the root of a small XML file:
	/// &lt;SqlBuilder&gt;&lt;Server&gt;...&lt;/Server&gt;&lt;/SqlBuilder&gt;
	/// </summary>
	public class XML
	{
		public static string Read(IWin32Window owner, string s_File, string s_Key, string s_Default)
		{
			if (s_File == null || !File.Exists(s_File))
				return s_Default;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(s_File);
				// s_Key is an XPath expression relative to the root, so a plain element name picks
				// the first child of that name. A key that is not valid XPath throws and is
				// reported like a load error.
				XmlNode node = doc.DocumentElement.SelectSingleNode(s_Key);
				return node == null ? s_Default : node.InnerText;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error reading the file\n" + s_File + "\n" + ex.Message);
				return s_Default;
			}
		}

		public static bool Read(IWin32Window owner, string s_File, string s_Key, bool b_Default)
		{
			// A bool is stored as bool.ToString(), which is "True" or "False". Any other stored
			// text, including "true" in lower case, reads as false.
			return Read(owner, s_File, s_Key, b_Default.ToString()) == true.ToString();
		}

		public static bool Write(IWin32Window owner, string s_File, string s_Key, string s_Value)
		{
			if (s_File == null)
				return false;	// no working directory selected yet
			try
			{
				XmlDocument doc = new XmlDocument();
				if (File.Exists(s_File))
					doc.Load(s_File);
				else
					doc.LoadXml("<SqlBuilder />");
				XmlNode node = doc.DocumentElement.SelectSingleNode(s_Key);
				if (node == null)
					node = doc.DocumentElement.AppendChild(doc.CreateElement(s_Key));
				node.InnerText = s_Value;
				doc.Save(s_File);
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error writing the file\n" + s_File + "\n" + ex.Message);
				return false;
			}
		}

		public static bool Write(IWin32Window owner, string s_File, string s_Key, bool b_Value)
		{
			return Write(owner, s_File, s_Key, b_Value.ToString());
		}

		/// <summary>
		/// Appends &lt;s_Name&gt;s_Text&lt;/s_Name&gt; to the node.
		/// </summary>
		public static XmlNode WriteSubNode(XmlNode i_Parent, string s_Name, string s_Text)
		{
			XmlNode node = i_Parent.AppendChild(i_Parent.OwnerDocument.CreateElement(s_Name));
			node.InnerText = s_Text;
			return node;
		}

		public static bool SaveXmlFile(IWin32Window owner, string s_File, XmlNode i_Node, Encoding i_Encoding)
		{
			try
			{
				using (XmlTextWriter i_Writer = new XmlTextWriter(s_File, i_Encoding))
				{
					i_Writer.Formatting = Formatting.Indented;
					i_Writer.WriteStartDocument();
					i_Node.WriteTo(i_Writer);
				}
				return true;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error writing the file\n" + s_File + "\n" + ex.Message);
				return false;
			}
		}
	}
}
