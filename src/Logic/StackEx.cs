using System;
using System.Collections;

namespace SqlBuilder
{
	/// <summary>
	/// The most recently used objects, newest first, without doubles. Objects are equal when their
	/// texts are (ToString); Rotate walks through them.
	/// </summary>
	public class StackEx
	{
		private ArrayList mi_Items = new ArrayList();
		private int ms32_Rotate = 0;

		public int Count
		{
			get { return mi_Items.Count; }
		}

		private int IndexOf(object o_Item)
		{
			for (int i = 0; i < mi_Items.Count; i++)
				if (string.Compare(mi_Items[i].ToString(), o_Item.ToString(), true) == 0)
					return i;
			return -1;
		}

		/// <summary>
		/// Puts the object on top, removing an equal one, and starts the rotation anew.
		/// </summary>
		public void PushUnique(object o_Item)
		{
			Remove(o_Item);
			mi_Items.Insert(0, o_Item);
			ms32_Rotate = 0;
		}

		public void Remove(object o_Item)
		{
			int s32_Index = IndexOf(o_Item);
			if (s32_Index >= 0)
				mi_Items.RemoveAt(s32_Index);
			if (ms32_Rotate >= mi_Items.Count)
				ms32_Rotate = 0;
		}

		/// <summary>
		/// Each read gives the next older object, after the oldest the newest again; null when empty.
		/// </summary>
		public object Rotate
		{
			get
			{
				if (mi_Items.Count == 0)
					return null;
				ms32_Rotate = (ms32_Rotate + 1) % mi_Items.Count;
				return mi_Items[ms32_Rotate];
			}
		}

		/// <summary>
		/// The texts of the newest s32_Max objects, joined by the separator.
		/// </summary>
		public string Serialize(char c_Separator, int s32_Max)
		{
			string s_Text = "";
			for (int i = 0; i < Math.Min(s32_Max, mi_Items.Count); i++)
			{
				if (i > 0)
					s_Text += c_Separator;
				s_Text += mi_Items[i].ToString();
			}
			return s_Text;
		}

		/// <summary>
		/// Builds the stack from a serialized text; each part goes to the constructor of the type.
		/// </summary>
		public void DeSerialize(string s_Text, Type t_Type, char c_Separator)
		{
			mi_Items.Clear();
			ms32_Rotate = 0;
			foreach (string s_Part in Functions.SplitEx(s_Text, c_Separator))
				mi_Items.Add(Activator.CreateInstance(t_Type, new object[] { s_Part }));
		}
	}
}
