using System;
using System.Data;
using System.Windows.Forms;
using System.Drawing;

namespace SqlBuilder.Controls
{
  /// <summary>
  /// Grid column that paints its own cells, cycles bool cells as checkboxes, and stores typed
  /// "(NULL)" as DBNull on commit.
  /// </summary>
  class CustomGridColumn : CrackedTextBoxColumn
  {
    System.Type mt_DataType;
    Color mc_BackColor;
    Brush mi_BackBrush;
    Brush mi_SelBrush;
    Brush mi_ForeBrush;
    Brush mi_ErrorBrush;
    Brush mi_NullBrush;
    DataGridEx mi_Grid;
    int ms32_Column;
    object mo_OldValue;
    StringFormat mi_Trimming = new StringFormat();
    bool mb_HasDefault = false;
    bool mb_Identity = false;
    bool mb_Nullable = true;
    int ms32_EditRow = -1;

    public CustomGridColumn(DataGridEx i_Grid, DataColumn i_Column, TableCol i_ColDef)
    : base(i_Grid)
    {
      // constructed for each column of the source
      mi_Grid = i_Grid;
      mt_DataType = i_Column.DataType;
      ms32_Column = i_Column.Ordinal;

      // BLOB cannot yet be displayed
      if (mt_DataType == typeof(Byte[]))
      {
        ReadOnly = true;
      }

      // check if anything could be changed
      bool b_Readonly = ReadOnly || mi_Grid.ReadOnly;

      // our editor of choice
      TextBox = new CustomTextBox(i_Grid);
      // The editor is read-only when either the column or the grid is.
      TextBox.ReadOnly = b_Readonly;

      // wire up events handled right here
      mi_Grid.MouseDown += OnGridMouseDown;
      // These handlers hold this column through the grid's events; DetachHandler must run before
      // the column is dropped, or the old column keeps reacting to clicks and Space.
      mi_Grid.KeyDown += OnGridKeyDown;

      string s_Type;
      if (i_ColDef == null)
      {
        // if this grid is used for reporting queries there are no column definitions
        s_Type = Functions.CutBeginAt(i_Column.DataType.FullName, "System.");
        mc_BackColor = Defaults.BkgColControl;
      }
      else
      {
        // in other situations we have used our column definition
        s_Type = i_ColDef.s_FullType;
        mb_Identity = i_ColDef.b_Identity;
        mb_Nullable = i_ColDef.b_Nullable;
        // A non-empty default text counts as having a default, which suppresses the not-allowed
        // marker.
        mb_HasDefault = (i_ColDef.s_Default.Length > 0);
        mc_BackColor = Defaults.GridBackColor(i_ColDef.b_Primary, i_ColDef.b_Unique, false);
      }

      // setup drawing objects
      mi_BackBrush = new SolidBrush(mc_BackColor);
      mi_ForeBrush = new SolidBrush(Defaults.GridForeColor(mt_DataType));
      mi_SelBrush = new SolidBrush(Defaults.GridSelectedBackColor(b_Readonly));
      mi_NullBrush = new SolidBrush(Defaults.GridForeColor(typeof(System.DBNull)));
      mi_ErrorBrush = new SolidBrush(Defaults.GridForeColor(typeof(System.Exception)));

      // make text end in '...' if too long
      mi_Trimming.Trimming = StringTrimming.EllipsisCharacter;
      // Only whole lines are drawn, so the ellipsis shows where text is cut.
      mi_Trimming.FormatFlags = StringFormatFlags.LineLimit;

      // individual rules for some types
      Width = (mt_DataType == typeof(string)) ? 200 : 100; // setup for char/text fields
      if (mt_DataType == typeof(bool))
      {
        // setup for checkbox fields
        Width = 60;
        mi_Trimming.Alignment = StringAlignment.Center;
      }

      // make a nice header text
      HeaderText = String.Format("{0} -- {1}", i_Column.Caption, s_Type);

      MappingName = i_Column.ColumnName;
      // Same text that Commit turns into DBNull.
      NullText = "(NULL)";
    }

    public void DetachHandler()
    {
      mi_Grid.MouseDown -= OnGridMouseDown;
      mi_Grid.KeyDown -= OnGridKeyDown;
    }

    public Color BackColor
    {
      get { return mc_BackColor; }
    }

    public int ColIndex
    {
      get { return ms32_Column; }
    }

    protected override void Paint(Graphics i_Graph, Rectangle k_Bounds, CurrencyManager i_DataSource, int s32_Row, Brush i_BkBrush, Brush i_ForeBrush, bool b_RightAlign)
    {
      // call base class paint: has turned out to be cumbersome
      // we want paint our own way for {edith, noll, chekechs and queries] so here it goes...

      // for easy handling
      object o_SqlValue = GetColumnValueAtRow(i_DataSource, s32_Row);
      string s_Text = Functions.DbValueForDisplay(o_SqlValue, false);

      // some conditions
      bool b_HaveCheckBox = (mt_DataType == typeof(bool) && !(o_SqlValue is System.DBNull));
      bool b_IsSelected = (mi_Grid.CurrentCell.ColumnNumber == ms32_Column && mi_Grid.CurrentRowIndex == s32_Row);

      // pick the correct background brush
      i_BkBrush = b_IsSelected ? mi_SelBrush : mi_BackBrush;

      // fill our rect even tho the editor isnt displayed
      i_Graph.FillRectangle(i_BkBrush, k_Bounds);

      if (b_HaveCheckBox)
      {
        // MS has forgotten horizontal centering on the checkbox...
        int x = k_Bounds.X + ((Width - 16) / 2);

        // set the checkmark
        ButtonState e_State = (bool)(o_SqlValue) ? ButtonState.Checked : ButtonState.Normal;

        // draw ours
        ControlPaint.DrawCheckBox(i_Graph, x, k_Bounds.Y, 16, 16, e_State);
        // Only non-null bools get a checkbox; a NULL bool falls through and is drawn as text.
        return;
      }

      // prepare text display
      RectangleF i_Rect = new RectangleF(
        k_Bounds.X + 1,
        k_Bounds.Y + 1,
        k_Bounds.Width,
        k_Bounds.Height);

      // default to normal brush
      i_ForeBrush = mi_ForeBrush;

      // Identity cells show "(IDENT)" in the normal brush. Other nulls get the null brush, or the
      // error brush when the column is neither nullable nor has a default.
      if (o_SqlValue is System.DBNull)
      {
        // handle condition we cant even have a trailing '...'
        if (mb_Identity)
        {
          s_Text = "(IDENT)";
        }
        else
        {
          // default to display of 'null'
          i_ForeBrush = mi_NullBrush;

          // test if null is not allowed
          if (!mb_Nullable && !mb_HasDefault)
          {
            // ..to see where we hit it
            i_ForeBrush = mi_ErrorBrush;
            s_Text += " !not allowed here!";
          }
        }
      }

      // draw the text
      i_Graph.DrawString(Functions.ShortenText(s_Text, 5000), mi_Grid.Font, i_ForeBrush, i_Rect, mi_Trimming);
    }

    void OnGridMouseDown(object sender, MouseEventArgs e)
    {
      // test if a cell is klicked
      DataGrid.HitTestInfo eHit = mi_Grid.HitTest(e.X, e.Y);

      // if not a cell in this column
      if (eHit.Column != ms32_Column)
      {
        return;
      }

      // if not a cell in the selected cell
      if (mi_Grid.CurrentCell.ColumnNumber != eHit.Column ||
          mi_Grid.CurrentCell.RowNumber != eHit.Row)
      {
        // Toggles only when the clicked cell is already the current cell.
        return;
      }

      // toggle content
      ToggleValue();
    }

    void OnGridKeyDown(object sender, KeyEventArgs e)
    {
      // test if [space] is pressed
      if (e.KeyCode != Keys.Space || e.Alt || e.Control || e.Shift)
      {
        return;
      }

      // not our column
      if (mi_Grid.CurrentCell.ColumnNumber != ms32_Column)
      {
        return;
      }

      // else toggle content
      ToggleValue();
    }

    void ToggleValue()
    {
      // guard
      if (mt_DataType != typeof(bool) || ReadOnly || mi_Grid.ReadOnly)
      {
        return;
      }

      int s32_Row = mi_Grid.CurrentCell.RowNumber;
      object o_New = mi_Grid[s32_Row, ms32_Column];

      // check if we will be blocked
      if (!mi_Grid.IsEditAllowed(s32_Row, ms32_Column))
      {
        return;
      }

      // Nullable cycles NULL -> FALSE -> TRUE -> NULL. Non-nullable treats NULL as false and then
      // inverts it, so a NULL cell becomes true on the first toggle.
      if (mb_Nullable)
      {
        // rotate between: NULL, FALSE, TRUE
        if (o_New is System.DBNull)
        {
          // this means MOVE TO FALSE
          o_New = false;
        }
        else if (!(bool)o_New)
        {
          // this means MOVE TO TRUE
          o_New = true;
        }
        else if ((bool)o_New)
        {
          // this means MOVE TO NULL
          o_New = System.DBNull.Value;
        }
      }
      else
      {
        // rotate between: FALSE, TRUE
        if (o_New is System.DBNull)
        {
          // this is a quick invalid value
          o_New = false;
        }

        // just invert what we have
        o_New = !(bool)o_New;
      }

      // set the value
      mi_Grid[s32_Row, ms32_Column] = o_New;

      // update to paint the checkmark immediately
      Invalidate();
    }

    protected override void Edit(CurrencyManager i_DataSource, int s32_Row, Rectangle k_Bounds, bool b_ReadOnly, string s_InstantText, bool b_CellVisible)
    {
      // dont permit any editing if we are Read Only
      if (ReadOnly || mi_Grid.ReadOnly)
      {
        return;
      }

      // make sure the grid will update
      mi_Grid.Focus();

      // prepare for local check of close of edit session
      mo_OldValue = GetColumnValueAtRow(i_DataSource, s32_Row);
      // Commit compares against mo_OldValue only when it commits this same row.
      ms32_EditRow = s32_Row;

      // we need to do custom drawing in this class hehe, just prohibit wake-up of editor
      if (mt_DataType != typeof(bool))
      {
        // Bool columns never open the text editor; their value changes only through ToggleValue.
        base.Edit(i_DataSource, s32_Row, k_Bounds, b_ReadOnly, s_InstantText, b_CellVisible);
      }
    }

    protected override bool Commit(CurrencyManager i_DataSource, int s32_Row)
    {
      // A null data source returns false without touching base.Commit.
      if (i_DataSource == null)
      {
        // we might get invoked after grid disposed; see http://support.microsoft.com/kb/826704
        return false;
      }

      // The value is read back after the base commit, so it holds what the editor wrote.
      bool b_RowStatus = base.Commit(i_DataSource, s32_Row);

      // test if the string value should be treated as an SQL NULL
      object o_Value = GetColumnValueAtRow(i_DataSource, s32_Row);

      // for this block we always end as a SQL NULL
      if ((o_Value is String) && String.Compare(o_Value.ToString().Trim(), "(NULL)", true) == 0)
      {
        // The match is trimmed and case-insensitive, so " (null) " also becomes DBNull.
        o_Value = System.DBNull.Value;
        SetColumnValueAtRow(i_DataSource, s32_Row, System.DBNull.Value);
      }

      // if our edit is valid and changes the contents
      if (ms32_EditRow == s32_Row && !(Object.Equals(o_Value, mo_OldValue)))
      {
        // this cell is maybe illegal
        if (!mi_Grid.IsEditAllowed(s32_Row, ms32_Column))
        {
          // The grid refused this cell, so the value from edit start is put back.
          SetColumnValueAtRow(i_DataSource, s32_Row, mo_OldValue);
        }

        // tell UI
        mi_Grid.PushValue(false);
      }

      // -1 means no edit is open, so a later commit of another row skips the change check.
      ms32_EditRow = -1;
      return b_RowStatus;
    }

    private class CustomTextBox : DataGridTextBox
    {
      const int WM_KEYDOWN = 0x0100;
      const int MAPVK_VK_TO_CHAR = 2;

      DataGridEx mi_Grid;

      public CustomTextBox(DataGridEx i_Grid)
      {
        mi_Grid = i_Grid;
      }

      protected override void OnCreateControl()
      {
        base.OnCreateControl();
        BorderStyle = BorderStyle.None;

        // for constructed instance
        Multiline = true;
        AcceptsReturn = true;
        Visible = false;
        BackColor = Defaults.GridSelectedBackColor(false);
        HideSelection = false;
      }

      // need to trap [TAB] ourselves...
      public override bool PreProcessMessage(ref Message k_Msg)
      {
        if (k_Msg.Msg == WM_KEYDOWN)
        {
          // get the keys translated
          if (k_Msg.WParam == (IntPtr)(Keys.Tab))
          {
            mi_Grid.OnGridAction(new KeyEventArgs(Keys.Tab));
            // Tab and F5 go to the grid and are consumed here, so the text box never sees them.
            return (true);
          }
          else if (k_Msg.WParam == (IntPtr)(Keys.F5))
          {
            mi_Grid.OnGridAction(new KeyEventArgs(Keys.F5));
            return (true);
          }
          else
          {
            // Keys that map to a character return false so the text box receives them; the rest go
            // through the base handling.
            int s32_Char = Functions.MapVirtualKey(k_Msg.WParam.ToInt32(), MAPVK_VK_TO_CHAR);

            // if not translated
            if (s32_Char != 0)
            {
              // let call propagate
              return (false);
            }
          }
        }

        return (base.PreProcessMessage(ref k_Msg));
      }

      protected override void OnKeyDown(KeyEventArgs e)
      {
        base.OnKeyDown(e);
        // Every key also goes to the grid after the text box handles it.
        mi_Grid.OnGridAction(e);
      }
    }
  }
}
