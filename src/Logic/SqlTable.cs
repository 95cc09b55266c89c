using System;
using System.Collections;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SqlBuilder
{
	/// <summary>
	/// Checks on query results: scalar values and the comparison of two tables by row hashes.
	/// </summary>
	public class SqlTable
	{
		/// <summary>
		/// true when there is no table, no row, or one column with one row; o_Scalar is that value
		/// ("" for none).
		/// </summary>
		public static bool IsTableScalarOrEmpty(DataTable i_Table, out object o_Scalar)
		{
			o_Scalar = "";
			if (i_Table == null || i_Table.Columns.Count == 0 || i_Table.Rows.Count == 0)
				return true;
			if (i_Table.Columns.Count == 1 && i_Table.Rows.Count == 1)
			{
				o_Scalar = i_Table.Rows[0][0];
				return true;
			}
			return false;
		}

		/// <summary>
		/// For each of the two tables the hash of each row, built from the values of the columns
		/// given; null after an error.
		/// </summary>
		public static ArrayList[] CalculateTableHashes(IWin32Window owner, DataTable i_Table1, DataTable i_Table2, ArrayListEx i_Columns)
		{
			try
			{
				ArrayList[] i_Hashes = { new ArrayList(), new ArrayList() };
				DataTable[] i_Tables = { i_Table1, i_Table2 };
				using (MD5 i_Md5 = MD5.Create())
				{
					for (int t = 0; t < 2; t++)
					{
						foreach (DataRow i_Row in i_Tables[t].Rows)
						{
							StringBuilder sb = new StringBuilder();
							foreach (string s_Col in i_Columns)
							{
								object o_Value = i_Row[s_Col];
								// the length keeps "ab","c" apart from "a","bc"; NULL is not ""
								string s_Value = o_Value is DBNull ? "\0NULL" : Convert.ToString(o_Value, System.Globalization.CultureInfo.InvariantCulture);
								sb.Append(s_Value.Length).Append(':').Append(s_Value).Append('|');
							}
							i_Hashes[t].Add(Convert.ToBase64String(i_Md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))));
						}
					}
				}
				return i_Hashes;
			}
			catch (Exception ex)
			{
				frmMsgBox.Err(owner, "Error comparing the tables:\n" + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// For each table the indexes of the rows that have no identical row in the other table;
		/// each row matches one row only.
		/// </summary>
		public static ArrayList[] CompareTableHashes(IWin32Window owner, ArrayList[] i_Hashes)
		{
			ArrayList[] i_Diff = { new ArrayList(), new ArrayList() };
			for (int t = 0; t < 2; t++)
			{
				Hashtable ht_Count = new Hashtable();
				foreach (string s_Hash in i_Hashes[1 - t])
					ht_Count[s_Hash] = Functions.ToInt(ht_Count[s_Hash]) + 1;
				for (int i = 0; i < i_Hashes[t].Count; i++)
				{
					string s_Hash = (string) i_Hashes[t][i];
					int s32_Left = Functions.ToInt(ht_Count[s_Hash]);
					if (s32_Left > 0)
						ht_Count[s_Hash] = s32_Left - 1;
					else
						i_Diff[t].Add(i);
				}
			}
			return i_Diff;
		}
	}
}
