using System;
using System.Drawing;

namespace SqlBuilder
{
	/// <summary>
	/// The colours of the grids.
	/// </summary>
	public class Defaults
	{
		/// <summary>
		/// Background of the columns of a query result.
		/// </summary>
		public static Color BkgColControl
		{
			get { return Color.FromArgb(250, 250, 245); }
		}

		/// <summary>
		/// Background of a table editor column: primary key, unique key or another column;
		/// b_ReadOnly darkens it.
		/// </summary>
		public static Color GridBackColor(bool b_Primary, bool b_Unique, bool b_ReadOnly)
		{
			Color c_Color = Color.White;
			if (b_Primary)
				c_Color = Color.FromArgb(255, 240, 200);
			else if (b_Unique)
				c_Color = Color.FromArgb(220, 240, 255);
			if (b_ReadOnly)
				c_Color = ControlPaintDark(c_Color);
			return c_Color;
		}

		private static Color ControlPaintDark(Color c_Color)
		{
			return Color.FromArgb(c_Color.R * 9 / 10, c_Color.G * 9 / 10, c_Color.B * 9 / 10);
		}

		/// <summary>
		/// Text colour by data type; DBNull for NULL values, Exception for values that are not allowed.
		/// </summary>
		public static Color GridForeColor(Type t_Type)
		{
			if (t_Type == typeof(DBNull))
				return Color.Gray;
			if (t_Type == typeof(Exception))
				return Color.Red;
			if (t_Type == typeof(string))
				return Color.Black;
			if (t_Type == typeof(DateTime))
				return Color.DarkGreen;
			if (t_Type == typeof(bool))
				return Color.Black;
			if (t_Type == typeof(byte[]))
				return Color.DarkGray;
			return Color.DarkBlue;	// numbers and others
		}

		public static Color GridSelectedBackColor(bool b_ReadOnly)
		{
			return b_ReadOnly ? Color.LightGray : Color.FromArgb(200, 255, 200);
		}
	}
}
