/*
 * A dialog for picking a database on the server held by frmMain, then an object kind or a plain
 * file, then a name that may be existing or new. OnLoad disables every input. OnLoadDelayed fills
 * the database list and restores the last choice from the registry. Choosing a database enables
 * the kind radios, and a radio either loads the matching object names or shows the file name box.
 * OnButtonAdd checks the input, then sets AddedItem and, for a new object, CreateCode before
 * closing with OK. Callers should read the three properties only after an OK result.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace SqlBuilder.Forms
{
    public class frmAddFile : SqlBuilder.Forms.frmBaseForm
    {
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RadioButton radioProcedure;
        private System.Windows.Forms.RadioButton radioFunction;
        private System.Windows.Forms.RadioButton radioView;
        private System.Windows.Forms.RadioButton radioTrigger;
        private System.Windows.Forms.ComboBox cmbObjName;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.ComboBox cmbDatabase;
        private System.Windows.Forms.TextBox txtComment;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.RadioButton radioFile;
        private System.Windows.Forms.TextBox txtFileName;
        private System.Windows.Forms.RadioButton radioTable;
        /// <summary>
        /// Stays null until OnButtonAdd succeeds, which is the only place it is set.
        /// </summary>
        private string ms_AddedItem= null;
        /// <summary>
        /// Stays null for file entries and for names found in the list; it is set only when the
        /// user confirms creating a new object of a kind that has a template.
        /// </summary>
        private string ms_CreateCode= null;
        /// <summary>
        /// Invalid until a radio is checked, and reset on every radio change; OnButtonAdd refuses
        /// to go on while it is Invalid.
        /// </summary>
        private SqlBuilder.Controls.ListViewEx.eType me_ObjType= SqlBuilder.Controls.ListViewEx.eType.Invalid;
        private string ms_WorkDir= "";
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// DialogResult starts as Cancel, so closing by Escape or the window frame reports Cancel;
        /// only OnButtonAdd sets OK.
        /// </summary>
        public frmAddFile(string s_WorkDir)
        {
            InitializeComponent();
            StoreWindowPos= true;
            ms_WorkDir= s_WorkDir;
            this.DialogResult= DialogResult.Cancel;
        }
        public string AddedItem{ get{ return ms_AddedItem; } }
        /// <summary>
        /// Read live from the text box, so it holds text even after a cancelled dialog.
        /// </summary>
        public string Comment{ get{ return txtComment.Text; } }
        public string CreateCode{ get{ return ms_CreateCode; } }

        /// <summary>
        /// Inputs stay locked until the database list is loaded; the file name box is hidden
        /// because it sits at the same spot as the name combo.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.radioProcedure.Enabled=false;
            this.radioFunction.Enabled=false;
            this.radioView.Enabled=false;
            this.radioTrigger.Enabled=false;
            this.radioFile.Enabled=false;
            this.radioTable.Enabled=false;
            this.cmbObjName.Enabled=false;
            this.cmbDatabase.Enabled=false;
            this.btnAdd.Enabled=false;
            this.txtComment.Enabled=false;
            this.txtFileName.Visible=false;
        }

        /// <summary>
        /// The query passes a null database because it lists databases for the whole server; a null
        /// result closes the dialog. Turning Sorted off keeps the server's order despite the
        /// designer setting. The text restored from the registry selects the matching item in the
        /// drop-down list, which fires OnComboDatabaseSelChanged and enables the radios.
        /// </summary>
        protected override void OnLoadDelayed()
        {
            SQL oSql= new SQL(this, frmMain.Server, null, frmMain.User, frmMain.Password);
            string[] aDatabase= oSql.ListAllDataBases();
            if( aDatabase == null ) { this.Close(); return; }
            cmbDatabase.Sorted= false;
            cmbDatabase.Enabled= true;
            cmbDatabase.MaxDropDownItems= 25;
            cmbDatabase.Items.AddRange( aDatabase );
            cmbDatabase.Text= (string) Functions.RegistryRead( Functions.eReg.WorkDir, "AddedDatabase", "" ); 
        }
        /// <summary>
        /// Saves the choice so the next dialog restores it, then clears every radio so a kind must
        /// be chosen again for the new database.
        /// </summary>
        private void OnComboDatabaseSelChanged(object sender, System.EventArgs e)
        {
            Functions.RegistryWrite( Functions.eReg.WorkDir, "AddedDatabase", cmbDatabase.Text );
            this.cmbObjName.Enabled=false;
            if( cmbDatabase.Text.Length > 0 )
            {
                this.radioProcedure.Enabled=true; this.radioProcedure.Checked=false;
                this.radioFunction.Enabled=true; this.radioFunction.Checked=false;
                this.radioView.Enabled=true; this.radioView.Checked=false;
                this.radioTrigger.Enabled=true; this.radioTrigger.Checked=false;
                this.radioFile.Enabled=true; this.radioFile.Checked=false;
                this.radioTable.Enabled=true; this.radioTable.Checked=false;
            }
        }
        /// <summary>
        /// Shared by all radios and run on every check and uncheck. It resets all state first and
        /// then reads the current Checked values, so the last call leaves the form matching the
        /// checked radio.
        /// </summary>
        private void OnRadioChanged(object sender, System.EventArgs e)
        {
            me_ObjType= SqlBuilder.Controls.ListViewEx.eType.Invalid;
            this.cmbObjName.Enabled=false;
            this.txtComment.Enabled=false;
            this.cmbObjName.Items.Clear();
            this.cmbObjName.Text= "";
            this.lblName.Text= "Name:";
            if( radioFile.Checked )
            {
                // The file branch returns before any server query; Add stays disabled until text
                // is typed.
                me_ObjType= SqlBuilder.Controls.ListViewEx.eType.SQL;
                this.txtComment.Text= "";
                this.cmbObjName.Visible=false;
                this.txtFileName.Visible=true;
                this.txtFileName.Focus();
                return;
            }
            if( radioFunction.Checked ) { me_ObjType= SqlBuilder.Controls.ListViewEx.eType.FUNCTION; }
            if( radioView.Checked ) { me_ObjType= SqlBuilder.Controls.ListViewEx.eType.VIEW; }
            if( radioTrigger.Checked ) { me_ObjType= SqlBuilder.Controls.ListViewEx.eType.TRIGGER; }
            if( radioProcedure.Checked ) { me_ObjType= SqlBuilder.Controls.ListViewEx.eType.PROCEDURE; }
            if( radioTable.Checked ) { me_ObjType= SqlBuilder.Controls.ListViewEx.eType.TABLE; }
            this.txtFileName.Visible=false;
            this.cmbObjName.Visible=true;

            // If the list comes back null, the combo stays disabled and the label stays "Name:".
            SQL oSql= new SQL(this, frmMain.Server, cmbDatabase.Text, frmMain.User, frmMain.Password);
            string [] aObjects= oSql.ListAllSysObjects(me_ObjType);
            if( aObjects == null ) { return; }
            // For example, 12 objects give "Name:  12 Items".
            lblName.Text= "Name:  " + aObjects.Length + " Items";
            // The designer sets Sorted; turning it off keeps the order the server returned. With no
            // objects the combo is enabled all the same, so that the first one can be typed in.
            cmbObjName.Sorted= false;
            cmbObjName.Enabled=true;
            cmbObjName.DropDownWidth= 450;
            cmbObjName.MaxDropDownItems= 25;
            cmbObjName.Items.AddRange( aObjects );
            cmbObjName.Focus();
        }

        /// <summary>
        /// Typing a new name changes no selection, so KeyUp is forwarded to keep Add and the
        /// comment box in step with the text.
        /// </summary>
        private void OnComboObjNameKeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            OnComboNameSelChanged( sender, e );
        }

        private void OnComboNameSelChanged(object sender, System.EventArgs e)
        {
            // A name of only spaces counts as empty and disables both.
            this.btnAdd.Enabled= (cmbObjName.Text.Trim().Length > 0);
            this.txtComment.Enabled= (cmbObjName.Text.Trim().Length > 0);
        }

        private void OnTxtFileNameTextChanged(object sender, System.EventArgs e)
        {
            // Any change enables Add, including clearing the box; OnButtonAdd checks again for an
            // empty name.
            this.btnAdd.Enabled= true;
        }
        private void OnButtonAdd(object sender, System.EventArgs e)
        {
            // Only the visible input is validated, since the combo and the file box are never
            // shown together.
            if( me_ObjType == SqlBuilder.Controls.ListViewEx.eType.Invalid
                || (cmbObjName.Visible && cmbObjName.Text.Trim().Length == 0 )
                || (txtFileName.Visible && txtFileName.Text.Trim().Length == 0) )
            {
                frmMsgBox.Err( this, "Invalid settings!" ); 
                return;
            }

            string s_Obj= "";
            if( cmbObjName.Visible )
            {
                s_Obj= cmbObjName.Text.Trim();
                // A name not found in the list is treated as a new object, also one that begins an
                // existing entry.
                if( cmbObjName.FindStringExact( s_Obj ) == -1 )
                {
                    // The kind appears lowercased, as in "new procedure 'X'". Answering no leaves
                    // the dialog open.
                    if( !frmMsgBox.Ask( this, string.Format("Do you want to create a new {0} '{1}'?", me_ObjType.ToString().ToLower(), s_Obj) ) ) { return; }

                    // Each template refers to a table named Table. For example, PROCEDURE with the
                    // name GetUsers yields "CREATE PROCEDURE GetUsers AS\r\nSELECT * from
                    // Table\r\n".
                    switch( me_ObjType )
                    {
                        case SqlBuilder.Controls.ListViewEx.eType.FUNCTION:
                            ms_CreateCode= string.Format("CREATE FUNCTION {0} (@Param as int)\r\nRETURNS int\r\nAS\r\nBEGIN\r\nRETURN 0\r\nEND\r\n", s_Obj);
                            break;
                        case SqlBuilder.Controls.ListViewEx.eType.VIEW:
                            ms_CreateCode= string.Format("CREATE VIEW {0}\r\nAS\r\nSELECT * from Table\r\n", s_Obj);
                            break;
                        case SqlBuilder.Controls.ListViewEx.eType.PROCEDURE:
                            ms_CreateCode= string.Format("CREATE PROCEDURE {0} AS\r\nSELECT * from Table\r\n", s_Obj);
                            break;
                        case SqlBuilder.Controls.ListViewEx.eType.TRIGGER:
                            ms_CreateCode= string.Format("CREATE TRIGGER {0} ON Table\r\nFOR UPDATE,INSERT\r\nAS\r\n", s_Obj);
                            break;
                        case SqlBuilder.Controls.ListViewEx.eType.TABLE:
                            // The name fills both {0} slots, so the table is created only when
                            // object_id finds no object of that name; GO closes the batch.
                            ms_CreateCode= string.Format("IF object_id('{0}') IS NULL\r\nCREATE TABLE {0}\r\n(\r\nID int IDENTITY(1,1) NOT NULL,\r\nName varchar(30) PRIMARY KEY NOT NULL\r\n)\r\nGO\r\n", s_Obj);
                            break;
                    }
                }
            }
            // Only file entries show txtFileName; text left there when another type is chosen is
            // not checked.
            if( txtFileName.Visible && (txtFileName.Text.IndexOf("/") >= 0 || txtFileName.Text.IndexOf("\\") >= 0) ) { frmMsgBox.Err( this, "Enter ONLY a filename!" ); return; }
            if( txtFileName.Visible ) { s_Obj= Functions.CutEndReverseAt( txtFileName.Text, ".sql" ); }
            // The item is the database, a backslash, the name, a dot, then Functions.Left applied
            // to the lowercased kind with 4. For example, database Sales with procedure GetUsers
            // begins "Sales\GetUsers.".
            ms_AddedItem= cmbDatabase.Text + "\\" + s_Obj + "." + Functions.Left(me_ObjType.ToString().ToLower(),4);
            this.DialogResult= DialogResult.OK;
            this.Close();
        }
        /// <summary>
        /// Wired to the name combo, the comment box and the file name box. Enter runs the same
        /// checks as the Add button, and Escape closes with the preset Cancel. Keys held with Ctrl
        /// or Alt are ignored.
        /// </summary>
        private void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if( e.Control || e.Alt ) { return; }
            if( e.KeyCode == System.Windows.Forms.Keys.Return ) { OnButtonAdd(sender, e); }
            if( e.KeyCode == System.Windows.Forms.Keys.Escape ) { this.Close(); }
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// cmbDatabase is a DropDownList, so only listed databases can be picked; cmbObjName and
        /// txtFileName share the location (20, 214) and are swapped by visibility.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmAddFile));
            this.radioProcedure = new System.Windows.Forms.RadioButton();
            this.radioFunction = new System.Windows.Forms.RadioButton();
            this.radioView = new System.Windows.Forms.RadioButton();
            this.radioTrigger = new System.Windows.Forms.RadioButton();
            this.lblName = new System.Windows.Forms.Label();
            this.cmbObjName = new System.Windows.Forms.ComboBox();
            this.btnAdd = new System.Windows.Forms.Button();
            this.cmbDatabase = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtComment = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.radioFile = new System.Windows.Forms.RadioButton();
            this.txtFileName = new System.Windows.Forms.TextBox();
            this.radioTable = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // radioProcedure
            // 
            this.radioProcedure.Location = new System.Drawing.Point(20, 66);
            this.radioProcedure.Name = "radioProcedure";
            this.radioProcedure.Size = new System.Drawing.Size(102, 16);
            this.radioProcedure.TabIndex = 2;
            this.radioProcedure.Text = "Procedure";
            this.radioProcedure.CheckedChanged += new System.EventHandler(this.OnRadioChanged);
            // 
            // radioFunction
            // 
            this.radioFunction.Location = new System.Drawing.Point(20, 88);
            this.radioFunction.Name = "radioFunction";
            this.radioFunction.Size = new System.Drawing.Size(104, 16);
            this.radioFunction.TabIndex = 3;
            this.radioFunction.Text = "Function";
            this.radioFunction.CheckedChanged += new System.EventHandler(this.OnRadioChanged);
            // 
            // radioView
            // 
            this.radioView.Location = new System.Drawing.Point(20, 110);
            this.radioView.Name = "radioView";
            this.radioView.Size = new System.Drawing.Size(104, 16);
            this.radioView.TabIndex = 4;
            this.radioView.Text = "View";
            this.radioView.CheckedChanged += new System.EventHandler(this.OnRadioChanged);
            // 
            // radioTrigger
            // 
            this.radioTrigger.Location = new System.Drawing.Point(20, 132);
            this.radioTrigger.Name = "radioTrigger";
            this.radioTrigger.Size = new System.Drawing.Size(104, 16);
            this.radioTrigger.TabIndex = 5;
            this.radioTrigger.Text = "Trigger";
            this.radioTrigger.CheckedChanged += new System.EventHandler(this.OnRadioChanged);
            // 
            // lblName
            // 
            this.lblName.Location = new System.Drawing.Point(20, 200);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(100, 14);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "Name:";
            // 
            // cmbObjName
            // 
            this.cmbObjName.ItemHeight = 13;
            this.cmbObjName.Location = new System.Drawing.Point(20, 214);
            this.cmbObjName.Name = "cmbObjName";
            this.cmbObjName.Size = new System.Drawing.Size(368, 21);
            this.cmbObjName.Sorted = true;
            this.cmbObjName.TabIndex = 7;
            this.cmbObjName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            this.cmbObjName.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnComboObjNameKeyUp);
            this.cmbObjName.SelectedIndexChanged += new System.EventHandler(this.OnComboNameSelChanged);
            // 
            // btnAdd
            // 
            this.btnAdd.Location = new System.Drawing.Point(166, 286);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.TabIndex = 10;
            this.btnAdd.Text = "Add";
            this.btnAdd.Click += new System.EventHandler(this.OnButtonAdd);
            // 
            // cmbDatabase
            // 
            this.cmbDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDatabase.Location = new System.Drawing.Point(20, 32);
            this.cmbDatabase.Name = "cmbDatabase";
            this.cmbDatabase.Size = new System.Drawing.Size(168, 21);
            this.cmbDatabase.Sorted = true;
            this.cmbDatabase.TabIndex = 8;
            this.cmbDatabase.SelectedIndexChanged += new System.EventHandler(this.OnComboDatabaseSelChanged);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(20, 18);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 14);
            this.label2.TabIndex = 0;
            this.label2.Text = "Database:";
            // 
            // txtComment
            // 
            this.txtComment.Location = new System.Drawing.Point(20, 256);
            this.txtComment.Name = "txtComment";
            this.txtComment.Size = new System.Drawing.Size(368, 20);
            this.txtComment.TabIndex = 9;
            this.txtComment.Text = "";
            this.txtComment.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(20, 242);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(100, 14);
            this.label3.TabIndex = 0;
            this.label3.Text = "Comment:";
            // 
            // radioFile
            // 
            this.radioFile.Location = new System.Drawing.Point(20, 176);
            this.radioFile.Name = "radioFile";
            this.radioFile.Size = new System.Drawing.Size(104, 16);
            this.radioFile.TabIndex = 7;
            this.radioFile.Text = "File";
            this.radioFile.CheckedChanged += new System.EventHandler(this.OnRadioChanged);
            // 
            // txtFileName
            // 
            this.txtFileName.Location = new System.Drawing.Point(20, 214);
            this.txtFileName.Name = "txtFileName";
            this.txtFileName.Size = new System.Drawing.Size(368, 20);
            this.txtFileName.TabIndex = 8;
            this.txtFileName.Text = "";
            this.txtFileName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            this.txtFileName.TextChanged += new System.EventHandler(this.OnTxtFileNameTextChanged);
            // 
            // radioTable
            // 
            this.radioTable.Location = new System.Drawing.Point(20, 154);
            this.radioTable.Name = "radioTable";
            this.radioTable.Size = new System.Drawing.Size(104, 16);
            this.radioTable.TabIndex = 6;
            this.radioTable.Text = "Table";
            this.radioTable.CheckedChanged += new System.EventHandler(this.OnRadioChanged);
            // 
            // frmAddFile
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(404, 317);
            this.Controls.Add(this.radioTable);
            this.Controls.Add(this.txtFileName);
            this.Controls.Add(this.txtComment);
            this.Controls.Add(this.radioFile);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cmbDatabase);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.cmbObjName);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.radioTrigger);
            this.Controls.Add(this.radioView);
            this.Controls.Add(this.radioFunction);
            this.Controls.Add(this.radioProcedure);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(410, 342);
            this.Name = "frmAddFile";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = " Add";
            this.ResumeLayout(false);
        }
        #endregion
        protected override void Dispose( bool disposing )
        {
            // components is the designer container; the form's controls are released by
            // base.Dispose.
            if( disposing )
            {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
    }
}
