/*
 * Cuts T-SQL into comment, string, keyword and text tokens and writes them back as plain SQL, RTF
 * or HTML. Parse must run first: it sets the options, stores the CR LF text and fills the token
 * list that GetRtf, HTML and AlterCreateCommand read; before that, all of them see empty code.
 * Every character falls into some token, so the token texts joined together give the LF text
 * again; ParsedText relies on this, and AlterCreateCommand uses it to find CREATE by its position.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlBuilder
{
	/// <summary>
	/// Splits SQL code into keywords, comments, strings and the rest, and gives it back as plain
	/// SQL, as highlighted RTF or as HTML.
	/// </summary>
	public class Parser
	{
		/// <summary>
		/// The numeric value of a type is its index in mc_Colors, and that index plus one is its
		/// entry in the RTF colour table.
		/// </summary>
		private enum eToken
		{
			Text,
			Keyword,
			Comment,
			String
		}

		private struct kToken
		{
			public eToken e_Type;
			public string s_Text;
		}

		/// <summary>
		/// Only the keys matter. Lookups ignore case, so "select" and "Select" are both keywords.
		/// </summary>
		private static readonly Hashtable mi_Keywords = new Hashtable(StringComparer.OrdinalIgnoreCase);
		private static readonly Color[] mc_Colors = { Color.Black, Color.Blue, Color.Green, Color.Red };

		private ArrayList mi_Tokens = new ArrayList();
		private string ms_Sql = "";
		private bool mb_Colors = true;
		private bool mb_LineNumbers = false;

		static Parser()
		{
			string s_Words =
				"ADD ALL ALTER AND ANY AS ASC AUTHORIZATION BACKUP BEGIN BETWEEN BREAK BY CASCADE CASE CHECK " +
				"CLOSE CLUSTERED COALESCE COLLATE COLUMN COMMIT CONSTRAINT CONTINUE CONVERT CREATE CROSS CURSOR " +
				"DATABASE DBCC DEALLOCATE DECLARE DEFAULT DELETE DESC DISTINCT DROP ELSE END ESCAPE EXCEPT EXEC " +
				"EXECUTE EXISTS FETCH FOR FOREIGN FROM FULL FUNCTION GO GOTO GRANT GROUP HAVING IDENTITY IF IN " +
				"INDEX INNER INSERT INTERSECT INTO IS JOIN KEY LEFT LIKE NOCOUNT NONCLUSTERED NOT NULL OF OFF ON " +
				"OPEN OR ORDER OUTER OUTPUT PRIMARY PRINT PROC PROCEDURE RAISERROR REFERENCES RETURN RETURNS " +
				"REVOKE RIGHT ROLLBACK SELECT SET TABLE THEN TOP TRAN TRANSACTION TRIGGER TRUNCATE UNION UNIQUE " +
				"UPDATE USE VALUES VARYING VIEW WHEN WHERE WHILE WITH " +
				"BIGINT BINARY BIT CHAR DATETIME DECIMAL FLOAT IMAGE INT MONEY NCHAR NTEXT NUMERIC NVARCHAR REAL " +
				"SMALLDATETIME SMALLINT TEXT TINYINT UNIQUEIDENTIFIER VARBINARY VARCHAR";
			foreach (string s in s_Words.Split(' '))
				mi_Keywords[s] = true;
		}

		/// <summary>
		/// The groups are tried in order: comment, string, word, text. The single "." in Text takes
		/// any character that the others can't start, such as a lone "-", so no character is
		/// skipped. An unclosed comment or string runs to the end. A bracketed name is Text, so
		/// [Table] is never a keyword.
		/// </summary>
		private static readonly Regex mi_TokenRegex = new Regex(
			@"(?<Comment>--[^\n]*|/\*.*?(\*/|$))|(?<String>N?'([^']|'')*('|$))|(?<Word>[@#]*[A-Za-z_][A-Za-z0-9_@#$]*)|(?<Text>\[[^\]\n]*\]?|[^-/'A-Za-z_@#\[]+|.)",
			RegexOptions.Singleline | RegexOptions.Compiled);

		/// <summary>
		/// Parses the code. Line breaks become CR LF and a GO on the last line is cut off.
		/// b_Colors: RTF and HTML are highlighted; b_LineNumbers: HTML numbers the lines.
		/// </summary>
		public void Parse(string s_Code, bool b_Colors, bool b_LineNumbers)
		{
			mb_Colors = b_Colors;
			mb_LineNumbers = b_LineNumbers;
			if (s_Code == null)
				s_Code = "";
			// Lone CR and CR LF both become LF, so the regexes below see only one kind of line
			// break.
			s_Code = s_Code.Replace("\r\n", "\n").Replace("\r", "\n");
			// Drops a last line made only of GO, along with any trailing whitespace, and keeps the
			// line break before it. A GO with no line break before it is kept.
			s_Code = Regex.Replace(s_Code, @"\n[ \t]*GO[ \t]*\s*$", "\n", RegexOptions.IgnoreCase);
			ms_Sql = s_Code.Replace("\n", "\r\n");

			mi_Tokens.Clear();
			// Matches follow each other with no gap, since no alternative can match an empty
			// string.
			foreach (Match m in mi_TokenRegex.Matches(s_Code))
			{
				kToken k_Token;
				k_Token.s_Text = m.Value;
				if (m.Groups["Comment"].Success)
					k_Token.e_Type = eToken.Comment;
				else if (m.Groups["String"].Success)
					k_Token.e_Type = eToken.String;
				else if (m.Groups["Word"].Success && mi_Keywords.ContainsKey(m.Value))
					k_Token.e_Type = eToken.Keyword;
				else
					k_Token.e_Type = eToken.Text;
				mi_Tokens.Add(k_Token);
			}
		}

		/// <summary>
		/// The code as parsed, with CR LF line breaks.
		/// </summary>
		public string SQL
		{
			get { return ms_Sql; }
		}

		public string GetRtf(Font i_Font)
		{
			StringBuilder sb = new StringBuilder(ms_Sql.Length * 2 + 200);
			// The colour table starts with an empty entry (index 0, the default colour), so Black
			// is \cf1 and Red is \cf4.
			sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fmodern " + i_Font.Name + @";}}{\colortbl ;");
			foreach (Color c in mc_Colors)
				sb.AppendFormat(@"\red{0}\green{1}\blue{2};", c.R, c.G, c.B);
			// \fs counts half points: a 9.5 pt font gives \fs19.
			sb.AppendFormat(@"}}\f0\fs{0} ", (int) Math.Round(i_Font.SizeInPoints * 2));
			int s32_Last = 0;
			foreach (kToken k_Token in mi_Tokens)
			{
				// only where the colour changes: Mono's RichTextBox switches late after a short run
				int s32_Color = mb_Colors ? (int) k_Token.e_Type + 1 : 1;
				if (s32_Color != s32_Last)
					sb.Append(@"\cf" + s32_Color + " ");
				s32_Last = s32_Color;
				foreach (char c in k_Token.s_Text)
				{
					if (c == '\\' || c == '{' || c == '}')
						sb.Append('\\').Append(c);
					else if (c == '\n')
						sb.Append("\\par\r\n");
					else if (c == '\t')
						sb.Append(@"\tab ");
					else if (c > 127)
						sb.Append(@"\u" + (short) c + "?");
					else
						sb.Append(c);
				}
			}
			sb.Append("}");
			return sb.ToString();
		}

		/// <summary>
		/// The code as HTML, highlighted, its lines numbered when parsed with b_LineNumbers.
		/// </summary>
		public string HTML
		{
			get
			{
				StringBuilder sb = new StringBuilder(ms_Sql.Length * 2 + 100);
				int s32_Line = 1;
				sb.Append("<div style=\"font-family:Courier New; font-size:13px; font-weight:normal\">");
				if (mb_LineNumbers)
					sb.AppendFormat("<span style=\"color:#999999\">{0,4}: </span>", s32_Line);
				foreach (kToken k_Token in mi_Tokens)
				{
					// Each LF inside a token starts a new output line, so a comment or string
					// spanning lines also advances the line numbers.
					string[] s_Lines = k_Token.s_Text.Split('\n');
					for (int i = 0; i < s_Lines.Length; i++)
					{
						if (i > 0)
						{
							sb.Append("<br>\r\n");
							if (mb_LineNumbers)
								sb.AppendFormat("<span style=\"color:#999999\">{0,4}: </span>", ++s32_Line);
						}
						// Empty parts come from a token that starts or ends with LF; they add no
						// span.
						if (s_Lines[i].Length == 0)
							continue;
						// Escaping comes first, so the &amp;nbsp; entities it adds stay as they
						// are. A tab becomes four spaces.
						string s_Html = System.Security.SecurityElement.Escape(s_Lines[i]).Replace(" ", "&nbsp;").Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;");
						Color c = mc_Colors[(int) k_Token.e_Type];
						if (mb_Colors && k_Token.e_Type != eToken.Text)
							sb.AppendFormat("<span style=\"color:#{0:X2}{1:X2}{2:X2}\">{3}</span>", c.R, c.G, c.B, s_Html);
						else
							sb.Append(s_Html);
					}
				}
				sb.Append("</div>");
				return sb.ToString();
			}
		}

		/// <summary>
		/// When the code starts with "CREATE &lt;type&gt; &lt;name&gt;" (after comments), the code with
		/// ALTER in place of CREATE; otherwise null.
		/// </summary>
		public string AlterCreateCommand(string s_Type, string s_Name)
		{
			int s32_Create = -1;
			ArrayList i_Words = new ArrayList();
			int s32_Pos = 0;
			foreach (kToken k_Token in mi_Tokens)
			{
				// Skips comments and whitespace-only tokens but still counts their length, so
				// s32_Pos stays an offset into the LF text.
				if (k_Token.e_Type == eToken.Comment || k_Token.s_Text.Trim().Length == 0)
				{
					s32_Pos += k_Token.s_Text.Length;
					continue;
				}
				if (s32_Create < 0)
					s32_Create = s32_Pos;
				i_Words.Add(k_Token.s_Text);
				s32_Pos += k_Token.s_Text.Length;
				if (i_Words.Count == 2)
					break;
			}
			// The first word must be CREATE, so it is exactly 6 characters long; the +6 below
			// relies on that.
			if (s32_Create < 0 || i_Words.Count < 2 || ((string) i_Words[0]).ToUpper() != "CREATE")
				return null;
			string s_Word = ((string) i_Words[1]).ToUpper();
			string s_Want = s_Type.ToUpper();
			if (s_Word != s_Want && !(s_Want == "PROCEDURE" && s_Word == "PROC"))
				return null;

			// the name follows, maybe with owner and brackets: [dbo].[Name]
			string s_Rest = ParsedText().Substring(s32_Create + 6).TrimStart();
			s_Rest = s_Rest.Substring(((string) i_Words[1]).Length);
			// Needs whitespace after the type, then an optional owner and a dot, then the name,
			// with or without brackets. In "PROC [dbo].[Foo]", the name is Foo. Names are compared
			// without regard to case.
			Match m = Regex.Match(s_Rest, @"^\s+((\[[^\]]+\]|\w+)\.)?(\[(?<name>[^\]]+)\]|(?<name>[\w@#$]+))");
			if (!m.Success || string.Compare(m.Groups["name"].Value, s_Name, true) != 0)
				return null;

			string s_Code = ParsedText();
			// Only the six letters of CREATE are replaced, so the comments before it and the
			// layout are kept.
			return (s_Code.Substring(0, s32_Create) + "ALTER" + s_Code.Substring(s32_Create + 6)).Replace("\n", "\r\n");
		}

		private string ParsedText()
		{
			StringBuilder sb = new StringBuilder();
			foreach (kToken k_Token in mi_Tokens)
				sb.Append(k_Token.s_Text);
			return sb.ToString();
		}
	}
}
