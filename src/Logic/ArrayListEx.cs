using System;
using System.Collections;
using System.IO;

namespace SqlBuilder
{
	public class ArrayListEx : ArrayList
	{
		private class FileDateComparer : IComparer
		{
			public int Compare(object a, object b)
			{
				return File.GetLastWriteTime((string) a).CompareTo(File.GetLastWriteTime((string) b));
			}
		}

		/// <summary>
		/// Sorts the file paths in the list by their date, oldest first.
		/// </summary>
		public void SortByFileDate()
		{
			Sort(new FileDateComparer());
		}

		public string ToList(string s_Separator)
		{
			return string.Join(s_Separator, (string[]) ToArray(typeof(string)));
		}
	}
}
