/*
 * Shows each result table of an executed query in a grid, one table at a time, picked from a combo
 * box, and offers search, export and comparison from a toolbar. The constructor keeps the parser,
 * the dataset and the execution time text. OnLoad names each table "Table N", fills the combo box
 * and a parallel list of saved scroll positions, and then selects index 0, which loads the first
 * table. Switching tables restores that table's saved scroll position, while the scroll handler
 * records positions only when no table load is in progress. Closing detaches the grid and clears
 * the dataset.
 */
#region Using Directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using SqlBuilder.Controls;

#endregion

namespace SqlBuilder.Forms
{
    /// <summary>
    /// Displaying SQL data in a DataGrid and in an Excel/HTML file
    /// </summary>
    public class frmQuery : SqlBuilder.Forms.frmBaseForm
    {
        private Parser mi_Query;
        private DataSet mi_DataSet;
        private string ms_ExecuteTime;
        /// <summary>
        /// One saved grid scroll position per dataset table, at the same index as the table and its
        /// combo box entry; filled with (0,0) entries in OnLoad.
        /// </summary>
        private ArrayList mi_ScrollPos = new ArrayList();
        /// <summary>
        /// True while a table is being attached, so scroll events raised by the attach or by
        /// restoring positions don't overwrite the saved position; it starts true so scrolls before
        /// the first load are ignored.
        /// </summary>
        private bool mb_Reload = true;
        private SqlBuilder.Controls.DataGridEx dataGrid;
        private StatusInfo lblStatus;
        private System.Windows.Forms.ComboBox comboTables;
        private System.Windows.Forms.Label lblTableInfo;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolBar Toolbar;
        private System.Windows.Forms.ToolBarButton tbButtonSearch;
        private System.Windows.Forms.ToolBarButton tbButtonCompare;
        private System.Windows.Forms.ToolBarButton tbButtonExcel;
        private System.Windows.Forms.ToolBarButton tbButtonHtml;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ToolBarButton tbButtonHelp;
        private System.Windows.Forms.ToolBarButton tbButtonXml;


        #region Constructor and Destructor

        /// <summary>
        /// The dataset is kept by reference, so renaming it here and clearing it in OnClosed act on
        /// the caller's object.
        /// </summary>
        public frmQuery(Parser i_Query, DataSet i_DataSet, string s_ExecuteTime)
        {
            InitializeComponent();
            StoreWindowPos = true;
            mi_Query       = i_Query;
            mi_DataSet     = i_DataSet;
            mi_DataSet.DataSetName = "Query Results";
            ms_ExecuteTime = s_ExecuteTime;
            dataGrid.SelectionBackColor = Color.MediumAquamarine;
            // Gives the grid the status label to report into.
            dataGrid.StatusBar = lblStatus;
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            for (int i=0; i < mi_DataSet.Tables.Count; i++)
            {
                // One scroll entry is added per table so the index lookups in the selection
                // handler always find an entry.
                mi_ScrollPos.Add(new Point(0,0));
                DataTable table = mi_DataSet.Tables[i];
                string s = String.Format("Table {0}", i+1);
                table.TableName = s;
                comboTables.Items.Add(s);

                // Workaround for SQLExpress bug: returns an anonymous table with an Exception message
                object exc;
                // When the table counts as scalar or empty and its first column carries the
                // default name Column1, that column is renamed for display.
                if (SqlTable.IsTableScalarOrEmpty(table, out exc))
                if (table.Columns[0].ColumnName == "Column1")
                    table.Columns[0].ColumnName = "Scalar Value";
            }
            // Load SQL result into the DataGrid
            comboTables.SelectedIndex = 0;
        }
        /// <summary>
        /// The grid is detached before the dataset is cleared and released, and the main window is
        /// activated after the base close handling.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            dataGrid.DataSource = null;
            mi_DataSet.Clear();
            mi_DataSet = null;
            base.OnClosed(e);
            frmMain.Instance.Activate();
        }
        #endregion


        #region CallBacks

        /// <summary>
        /// Also called directly with null arguments after a comparison deletes rows, to rebind the
        /// grid and refresh the column and row counts. mb_Reload is set first and reset last so
        /// scroll events fired in between don't overwrite the saved position.
        /// </summary>
        private void OnComboTablesSelectedIndexChanged(object sender, EventArgs e)
        {
            mb_Reload = true;
            DataTable table = mi_DataSet.Tables[comboTables.SelectedIndex];
            dataGrid.AttachTable(table);
            Point point = (Point)mi_ScrollPos[comboTables.SelectedIndex];
            dataGrid.HorScrollPos  = point.X;
            dataGrid.VertScrollPos = point.Y;
            lblTableInfo.Text = String.Format("{0} columns,  {1} rows,  Total SQL Execution time: {2} seconds", table.Columns.Count, table.Rows.Count, ms_ExecuteTime);
            mb_Reload = false;
        }

        private void OnDataGridScroll(object sender, EventArgs e)
        {
            // Saves the position under the currently selected table's index.
            if (!mb_Reload)
                mi_ScrollPos[comboTables.SelectedIndex] = new Point(dataGrid.HorScrollPos, dataGrid.VertScrollPos);
        }


        #region ToolBarButtons
        /// <summary>
        /// Dispatches on the Tag string assigned to each button in InitializeComponent; a tag not
        /// listed here does nothing.
        /// </summary>
        private void OnToolbarButton(object sender, ToolBarButtonClickEventArgs e)
        {
            switch ((string)e.Button.Tag)
            {
                case "Search":  dataGrid.Find(true, true, true);  break;
                case "Html":    OnButtonHtml();                   break;
                case "Excel":   OnButtonExcel();                  break;
                case "Xml":     OnButtonXml();                    break;
                case "Compare": OnButtonCompare();                break;
                case "Help":    
                    frmMsgBox.Info(this, 
                        "Keyboard shortcuts for Result View:\n\n" +
                        "CTRL + F -> Find text\n" +
                        "F3   -> Find next\n" +
                        "F4   -> Find previous\n\n");
                    break;
            }
        }

        /// <summary>
        /// The content written is HTML containing every table; only the file name in the temp
        /// folder carries the .xls extension, and the same path is used on every export.
        /// </summary>
        private void OnButtonExcel()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(50000);
            sb.Append("<html><body>\r\n");
            for (int t=0; t < mi_DataSet.Tables.Count; t++)
                dataGrid.ExportHtml(sb, mi_DataSet.Tables[t], true);
            sb.Append("</body></html>");
            string s_File = Functions.Terminate(Path.GetTempPath()) + "QueryResult.xls";
            Functions.SaveAndOpenFile(this, s_File, sb.ToString(), System.Text.Encoding.UTF8, ProcessWindowStyle.Maximized);
        }

        /// <summary>
        /// The page holds the query's HTML text, a horizontal rule, then each table followed by a
        /// spacing paragraph, saved to a fixed file name in the temp folder.
        /// </summary>
        private void OnButtonHtml()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(50000);
            sb.Append(
                "<html>\r\n" +
                "<head>\r\n" +
                "<title>SqlBuilder Html Export</title>\r\n" +
                "<style>div {font-size:13px; font-family:Arial; font-weight:bold;}</style>\r\n" +
                "</head>\r\n" +
                "<body>\r\n");
            sb.Append(mi_Query.HTML);
            sb.Append("\r\n<p><hr size=3 color=#AAAAAA><p>\r\n");
            for (int t=0; t < mi_DataSet.Tables.Count; t++)
            {
                dataGrid.ExportHtml(sb, mi_DataSet.Tables[t], false);
                sb.Append("<p>&nbsp;<p>\r\n");
            }
            sb.Append("</body></html>");
            string s_File = Functions.Terminate(Path.GetTempPath()) + "QueryResult.htm";
            Functions.SaveAndOpenFile(this, s_File, sb.ToString(), System.Text.Encoding.UTF8, ProcessWindowStyle.Maximized);
        }

        /// <summary>
        /// The document is built with the root element Xml, a SqlQuery child holding the query text
        /// and the grid's serialized data; it is built before the save dialog, and a null file name
        /// from the dialog means nothing is saved. The file is written as UTF-16.
        /// </summary>
        private void OnButtonXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Xml />");
            XmlNode node = doc.FirstChild;
            XML.WriteSubNode(node, "SqlQuery", mi_Query.SQL);
            dataGrid.Serialize(node);
            string s_File = Functions.SaveFileDlg(this, "XML files|*.xml", "QueryExport.xml");
            if (s_File == null) return;
            XML.SaveXmlFile(this, s_File, doc.FirstChild, System.Text.Encoding.Unicode);
        }

        /// <summary>
        /// Compares two datasets concerning the number of rows, columns, datatypes and (rows) contents.
        /// Identical contents is checked by converting the values of each row to a string and
        /// generating a hash + checksum for two rows of different tables based on these strings.
        /// </summary>
        private void OnButtonCompare()
        {
            string s_Hint = "\nTo compare two query results you must execute two SQL commands at once " +
                       "which return two identical tables. Then you can compare the contents " +
                       "of the tables to check if both queries return the same data.";

            // Exactly two tables are required; any other count shows the hint and stops.
            if (mi_DataSet.Tables.Count != 2)
            {
                frmMsgBox.Err(this, String.Format("The query result contains {0} tables.", mi_DataSet.Tables.Count)+s_Hint);
                comboTables.Focus();
                return;
            }
            DataRowCollection rows1  = mi_DataSet.Tables[0].Rows;
            DataRowCollection rows2  = mi_DataSet.Tables[1].Rows;
            DataColumnCollection c1  = mi_DataSet.Tables[0].Columns;
            DataColumnCollection c2  = mi_DataSet.Tables[1].Columns;
            ArrayListEx commoncols = new ArrayListEx();

            // Common columns are collected by name in the column order of table 1.
            foreach(DataColumn c in c1) 
                if (c2.IndexOf(c.ColumnName) >= 0)
                    commoncols.Add(c.ColumnName);

            if (commoncols.Count == 0)
            {
                frmMsgBox.Err(this, "The two tables don't have even one column in common." + s_Hint);
                comboTables.Focus();
                return;
            }
            // Every common column must have the same data type in both tables before any row is
            // compared.
            foreach (string name in commoncols)
            {
                if (c1[name].DataType != c2[name].DataType)
                {
                    frmMsgBox.Err(this, "The two tables don't have an identical datatype in column '" + name + "'." + s_Hint);
                    comboTables.Focus();
                    return;
                }
            }
            // Differing column counts only produce a notice; the comparison goes on with the
            // common columns.
            if (commoncols.Count < c1.Count || commoncols.Count < c2.Count)
            {
                frmMsgBox.Info(this, 
                    String.Format("Table 1 has {0} columns. Table 2 has {1} columns." +
                    "\nOnly the following columns will be compared which both tables have in common :\n{2}", 
                    c1.Count, c2.Count, commoncols.ToList(", ")));
            }
            if (rows1.Count == 0 || rows2.Count == 0)
            {
                frmMsgBox.Err(this, "You cannot compare an empty query result!");
                comboTables.Focus();
                return;            
            }
            // hash[t] has one entry per row of table t, and diff[t] holds the indices of the rows
            // in table t without a match, which the deletion loop below relies on.
            ArrayList[] hash = SqlTable.CalculateTableHashes(this, mi_DataSet.Tables[0], mi_DataSet.Tables[1], commoncols);
            ArrayList[] diff = SqlTable.CompareTableHashes(this, hash);

            int i_Incorrect = diff[0].Count + diff[1].Count;
            // Matched rows come in pairs, so the matched total is halved. Example: 10 and 12 rows
            // with 1 and 3 unmatched gives i_Incorrect = 4 and i_Correct = (22 - 4) / 2 = 9.
            int i_Correct   = ((hash[0].Count + hash[1].Count) - i_Incorrect) / 2;

            if (i_Incorrect == 0)
            { 
                frmMsgBox.Info(this, "The contents of the compared columns in the two tables are exactly identical."); 
                comboTables.Focus();
                return; 
            }
            if (i_Correct == 0) 
            { 
                frmMsgBox.Err (this, "There is not even one row in the two tables which is identical."); 
                comboTables.Focus();
                return; 
            }

            // Yes to the first question keeps only the different rows; no leads to a second
            // question that keeps only the identical rows; no to both cancels without changes.
            bool DeleteIdentical = false;
            if (frmMsgBox.Ask(this, String.Format("There are {0} rows which are different in the two tables."+
                "\nDo you want to delete all the identical rows to see only the different rows?", i_Incorrect)))
                DeleteIdentical = true;
            else if (!frmMsgBox.Ask(this, String.Format("There are {0} rows which are identical in the two tables." +
                "\nDo you want to delete all the different rows to see only the identical rows?", i_Correct)))
                return;

            this.Cursor = Cursors.WaitCursor;
            // Rows are removed from the highest index down so each RemoveAt leaves the indices of
            // rows not yet visited unchanged, keeping them aligned with the hash and diff entries.
            for (int t=0; t < 2; t++)
                for (int i = hash[t].Count-1; i >= 0; i--)
                    if (diff[t].Contains(i) != DeleteIdentical)
                        mi_DataSet.Tables[t].Rows.RemoveAt(i);
            // Rebinds the current table so the grid and the info label show the reduced row
            // counts.
            OnComboTablesSelectedIndexChanged(null, null);
            comboTables.Focus();
            this.Cursor = Cursors.Arrow;
        }
        #endregion
        #endregion


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmQuery));
            this.lblStatus = new SqlBuilder.Controls.StatusInfo();
            this.dataGrid = new SqlBuilder.Controls.DataGridEx();
            this.comboTables = new System.Windows.Forms.ComboBox();
            this.lblTableInfo = new System.Windows.Forms.Label();
            this.Toolbar = new System.Windows.Forms.ToolBar();
            this.tbButtonSearch = new System.Windows.Forms.ToolBarButton();
            this.tbButtonCompare = new System.Windows.Forms.ToolBarButton();
            this.tbButtonExcel = new System.Windows.Forms.ToolBarButton();
            this.tbButtonHtml = new System.Windows.Forms.ToolBarButton();
            this.tbButtonXml = new System.Windows.Forms.ToolBarButton();
            this.tbButtonHelp = new System.Windows.Forms.ToolBarButton();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) 
                | AnchorStyles.Right)));
            this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblStatus.ForeColor = System.Drawing.Color.Blue;
            this.lblStatus.Location = new System.Drawing.Point(12, 552);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(870, 20);
            this.lblStatus.TabIndex = 7;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // dataGrid
            // 
            this.dataGrid.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
                | AnchorStyles.Left) 
                | AnchorStyles.Right)));
            this.dataGrid.BackColor = System.Drawing.Color.White;
            this.dataGrid.CaptionText = "Data Table";
            this.dataGrid.CaptionVisible = false;
            this.dataGrid.DataMember = "";
            this.dataGrid.HeaderForeColor = System.Drawing.SystemColors.ControlText;
            this.dataGrid.HorScrollPos = 0;
            this.dataGrid.Location = new System.Drawing.Point(12, 38);
            this.dataGrid.Name = "dataGrid";
            this.dataGrid.Size = new System.Drawing.Size(870, 508);
            this.dataGrid.TabIndex = 2;
            this.dataGrid.VertScrollPos = 0;
            this.dataGrid.Scroll += new System.EventHandler(this.OnDataGridScroll);
            // 
            // comboTables
            // 
            this.comboTables.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboTables.Location = new System.Drawing.Point(166, 8);
            this.comboTables.MaxDropDownItems = 25;
            this.comboTables.Name = "comboTables";
            this.comboTables.Size = new System.Drawing.Size(168, 21);
            this.comboTables.TabIndex = 1;
            this.comboTables.SelectedIndexChanged += new System.EventHandler(this.OnComboTablesSelectedIndexChanged);
            // 
            // lblTableInfo
            // 
            this.lblTableInfo.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) 
                | AnchorStyles.Right));
            this.lblTableInfo.BackColor = System.Drawing.SystemColors.Info;
            this.lblTableInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblTableInfo.ForeColor = System.Drawing.SystemColors.InfoText;
            this.lblTableInfo.Location = new System.Drawing.Point(342, 10);
            this.lblTableInfo.Name = "lblTableInfo";
            this.lblTableInfo.Size = new System.Drawing.Size(540, 18);
            this.lblTableInfo.TabIndex = 5;
            this.lblTableInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // Toolbar
            // 
            this.Toolbar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.tbButtonSearch,
            this.tbButtonCompare,
            this.tbButtonExcel,
            this.tbButtonHtml,
            this.tbButtonXml,
            this.tbButtonHelp});
            this.Toolbar.Divider = false;
            this.Toolbar.Dock = DockStyle.None;
            this.Toolbar.DropDownArrows = true;
            this.Toolbar.ImageList = this.imageList;
            this.Toolbar.Location = new System.Drawing.Point(14, 6);
            this.Toolbar.Name = "Toolbar";
            this.Toolbar.ShowToolTips = true;
            this.Toolbar.Size = new System.Drawing.Size(146, 26);
            this.Toolbar.TabIndex = 9;
            this.Toolbar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.OnToolbarButton);
            // 
            // tbButtonSearch
            // 
            this.tbButtonSearch.ImageIndex = 0;
            this.tbButtonSearch.Tag = "Search";
            this.tbButtonSearch.ToolTipText = "(CTRL + F) Search in the returned data";
            // 
            // tbButtonCompare
            // 
            this.tbButtonCompare.ImageIndex = 1;
            this.tbButtonCompare.Tag = "Compare";
            this.tbButtonCompare.ToolTipText = "Compare two query results (in one dataset) for identical content";
            // 
            // tbButtonExcel
            // 
            this.tbButtonExcel.ImageIndex = 2;
            this.tbButtonExcel.Tag = "Excel";
            this.tbButtonExcel.ToolTipText = "Store the data into an Excel table";
            // 
            // tbButtonHtml
            // 
            this.tbButtonHtml.ImageIndex = 3;
            this.tbButtonHtml.Tag = "Html";
            this.tbButtonHtml.ToolTipText = "Store the data into a HTML file";
            // 
            // tbButtonXml
            // 
            this.tbButtonXml.ImageIndex = 5;
            this.tbButtonXml.Tag = "Xml";
            this.tbButtonXml.ToolTipText = "Export data to XML file";
            // 
            // tbButtonHelp
            // 
            this.tbButtonHelp.ImageIndex = 4;
            this.tbButtonHelp.Tag = "Help";
            this.tbButtonHelp.ToolTipText = "Show keyboard shortcuts for this window";
            // 
            // imageList
            // 
            this.imageList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // frmQuery
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(894, 577);
            this.Controls.Add(this.Toolbar);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblTableInfo);
            this.Controls.Add(this.comboTables);
            this.Controls.Add(this.dataGrid);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmQuery";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = " SQL Result View";
            ((System.ComponentModel.ISupportInitialize)(this.dataGrid)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Disposes the designer container that owns the image list.
            if( disposing )
                if (components != null)
                    components.Dispose();
            base.Dispose( disposing );
        }
        #endregion
    }
}
