/*
 * Hosts the program's entry point and its main window for managing SQL scripts and database
 * objects per working directory. Main starts either a single-file editor or this form, and each
 * path is limited by a named mutex. Choosing a working directory derives its Scripts and
 * DatabaseBackup folders, reads connection settings from an XML file there and fills the file list
 * in its saved order. Selecting an item loads its text from the file or, for procedures, views,
 * functions and triggers, from the server. SaveChanges runs before anything that leaves the
 * current item: it stores the item's undo buffer and cursor, then saves the file or executes the
 * edit. Static properties give other forms the one instance's connection data.
 */
#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using SqlBuilder;
using SqlBuilder.Controls;
using SqlBuilder.Forms;
#endregion

namespace SqlBuilder.Forms
{
	/// <summary>
	/// Main form of the application.
	/// </summary>
	public class frmMain : frmBaseForm
	{

		#region Private Member Variables
		/// <summary>
		/// Set by the constructor. Every static property dereferences it, so they only work once a
		/// frmMain exists; on the file-editor path of Main it stays null.
		/// </summary>
		private static frmMain mi_This = null;
		/// <summary>
		/// Kept in a static field so the named mutex, created as initially owned, stays referenced
		/// while the application runs.
		/// </summary>
		private static Mutex mi_Mutex = null;

		/// <summary>
		/// Last result window opened by ExecuteSql, which closes it before opening a new one, so
		/// this form keeps at most one open.
		/// </summary>
		private frmQuery mi_QueryWnd = null;
		/// <summary>
		/// The working directory and the folder paths below are all set in
		/// OnComboWorkDirSelectedIndexChanged; they stay null until a directory has loaded.
		/// </summary>
		private string ms_WorkDir = null;
		private string ms_BackupDir = null;
		private string ms_ScriptDir = null;
		private string ms_ScriptXml = null;
		private string ms_BackupXml = null;
		/// <summary>
		/// Target path of the compound script, handed to frmBuildScript.
		/// </summary>
		private string ms_CompoundSql = null;
		/// <summary>
		/// One-shot handoff: AddSysObjectToList sets it before the new item is selected, and
		/// OnFileListSelectedIndexChanged shows it instead of reading the server, then clears it.
		/// </summary>
		private string ms_CreateCode = null;

		/// <summary>
		/// One-time hint flags: each is cleared after its message is shown once, for the lifetime
		/// of the form.
		/// </summary>
		private bool mb_ExecMsgOnce = true;
		private bool mb_SaveMsgOnce = true;
		/// <summary>
		/// True from the CTRL+Tab key-down until Control is released, so items reached by toggling
		/// are not pushed onto the toggle stack one by one.
		/// </summary>
		private bool mb_ControlDown = false;
        private bool mb_ServerChangeMsgOnce = true;

		/// <summary>
		/// Undo buffers of the editor, keyed by the upper-cased full path of each item (see
		/// SaveWorkState and RestoreWorkState).
		/// </summary>
		private Hashtable mi_UndoHash = new Hashtable();
		/// <summary>
		/// Recently selected items, persisted in the registry under "ToggleStack" and rotated by
		/// CTRL+Tab.
		/// </summary>
		private StackEx mi_ToglStack = new StackEx();
        UpdateCheck mi_UpdateCheck = null;

		private System.ComponentModel.IContainer components;
		private SqlBuilder.Controls.ListViewEx listFiles;
		private SqlBuilder.Controls.RichTextBoxParser rtfBox;
		private SqlBuilder.Controls.StatusInfo lblStatus;
		private SqlBuilder.Controls.PasswordTextBox txtPassword;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox txtUser;
		private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.CheckBox checkTrusted;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox txtComment;
		private System.Windows.Forms.Label lblComment;
		private System.Windows.Forms.Label lblRtfHeading;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cmbWorkDir;
		private System.Windows.Forms.Panel MainPanel;
		private System.Windows.Forms.Panel LeftPanel;
		private System.Windows.Forms.Splitter SplitterBar;
		private System.Windows.Forms.Panel RightPanel;
		private System.Windows.Forms.ToolBar toolbarFileList;
		private System.Windows.Forms.ToolBar toolbarWorkDir;
		private System.Windows.Forms.ImageList imageListToolbar;
		private System.Windows.Forms.ToolBarButton tbButtonAdd;
		private System.Windows.Forms.ToolBarButton tbButtonDelete;
		private System.Windows.Forms.ToolBarButton tbButtonSearch;
		private System.Windows.Forms.ToolBarButton tbButtonSort;
		private System.Windows.Forms.ToolBarButton tbSeparator;
		private System.Windows.Forms.ToolBarButton tbButtonBuildScript;
		private System.Windows.Forms.ToolBarButton tbButtonDatabaseBackup;
		private System.Windows.Forms.ToolBarButton tbButtonEditTable;
		private System.Windows.Forms.ToolBarButton tbButtonEditTable10;
		private System.Windows.Forms.ToolBarButton tbButtonAddDir;
		private System.Windows.Forms.ToolBarButton tbButtonDelDir;
		private System.Windows.Forms.ToolBarButton tbButtonKeyboard;
		private System.Windows.Forms.ToolBarButton tbButtonHelp;

		#endregion private members

		#region Constructor

		/// <summary>
		/// Windows Forms and its common dialogs need a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// check if file is to open in file editor
			bool          b_StartFileEditor = false;
			string        s_Arg0 = null;
			bool          b_NoInstance;
			string        s_FileName;
			// The file editor starts only for exactly two arguments: "-open" or "-edit" (in any
			// case) plus an existing .sql or .tabl file. For example "-OPEN C:\x\a.sql" opens the
			// editor; any other input starts the main window.
			if (args.Length == 2)
			{
				s_Arg0 = args[0].ToUpper();
				if (s_Arg0 == "-OPEN" || s_Arg0 == "-EDIT")
				{
					if (File.Exists(args[1]))
					{
						switch (Path.GetExtension(args[1]).ToUpper())
						{
							case ".SQL":
							case ".TABL":
								b_StartFileEditor = true;
								break;
						}
					}
				}
			}

			if (b_StartFileEditor)
			{
				// The mutex name is built from the path, because a mutex name may not contain
				// backslashes: "C:\DB\a.sql" becomes "C_DB_A.SQL". Opening the same file a second
				// time therefore finds the mutex and stops.
				s_FileName = args[1].ToUpper().Replace(":", "").Replace("\\", "_");
				mi_Mutex = new Mutex(true, "SqlEditorUniqueMutex_" + s_FileName, out b_NoInstance);
				// b_NoInstance is true only when this call created the mutex, which means no other
				// process holds the same name.
				if (!b_NoInstance)
				{
					frmMsgBox.Err(null, "The file is already open in SqlEditor:\n" + args[1]);
					return;
				}
				Application.Run(new frmEditor(args[1]));
			}
			else
			{
				// allow only one instance here
				mi_Mutex = new Mutex(true, "SqlBuilderUniqueMutex", out b_NoInstance);
				if (!b_NoInstance)
				{
					frmMsgBox.Err(null, "SqlBuilder is already running!");
					return;
				}
				Application.Run(new frmMain());
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public frmMain()
		{
			mi_This = this;			//this is important for event handling afterwards

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.StoreWindowPos = true;
			this.Text += " version 5.4";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
            this.listFiles = new SqlBuilder.Controls.ListViewEx();
            this.rtfBox = new SqlBuilder.Controls.RichTextBoxParser();
            this.lblStatus = new SqlBuilder.Controls.StatusInfo();
            this.txtPassword = new SqlBuilder.Controls.PasswordTextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkTrusted = new System.Windows.Forms.CheckBox();
            this.txtComment = new System.Windows.Forms.TextBox();
            this.lblComment = new System.Windows.Forms.Label();
            this.lblRtfHeading = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cmbWorkDir = new System.Windows.Forms.ComboBox();
            this.MainPanel = new System.Windows.Forms.Panel();
            this.RightPanel = new System.Windows.Forms.Panel();
            this.SplitterBar = new System.Windows.Forms.Splitter();
            this.LeftPanel = new System.Windows.Forms.Panel();
            this.toolbarFileList = new System.Windows.Forms.ToolBar();
            this.tbButtonAdd = new System.Windows.Forms.ToolBarButton();
            this.tbButtonDelete = new System.Windows.Forms.ToolBarButton();
            this.tbButtonSearch = new System.Windows.Forms.ToolBarButton();
            this.tbButtonSort = new System.Windows.Forms.ToolBarButton();
            this.tbButtonEditTable = new System.Windows.Forms.ToolBarButton();
            this.tbButtonEditTable10 = new System.Windows.Forms.ToolBarButton();
            this.tbSeparator = new System.Windows.Forms.ToolBarButton();
            this.tbButtonBuildScript = new System.Windows.Forms.ToolBarButton();
            this.tbButtonDatabaseBackup = new System.Windows.Forms.ToolBarButton();
            this.imageListToolbar = new System.Windows.Forms.ImageList(this.components);
            this.toolbarWorkDir = new System.Windows.Forms.ToolBar();
            this.tbButtonAddDir = new System.Windows.Forms.ToolBarButton();
            this.tbButtonDelDir = new System.Windows.Forms.ToolBarButton();
            this.tbButtonKeyboard = new System.Windows.Forms.ToolBarButton();
            this.tbButtonHelp = new System.Windows.Forms.ToolBarButton();
            this.groupBox1.SuspendLayout();
            this.MainPanel.SuspendLayout();
            this.RightPanel.SuspendLayout();
            this.LeftPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // listFiles
            // 
            this.listFiles.AllowDrop = true;
            this.listFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listFiles.BackColor = System.Drawing.Color.White;
            this.listFiles.FullRowSelect = true;
            this.listFiles.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listFiles.HideSelection = false;
            this.listFiles.Location = new System.Drawing.Point(8, 20);
            this.listFiles.MultiSelect = false;
            this.listFiles.Name = "listFiles";
            this.listFiles.SelectedItemIndex = -1;
            this.listFiles.Size = new System.Drawing.Size(242, 378);
            this.listFiles.TabIndex = 2;
            this.listFiles.View = System.Windows.Forms.View.Details;
            this.listFiles.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnFileListKeyDown);
            this.listFiles.BeforeClick += new SqlBuilder.Controls.ListViewEx.BeforeClickHandler(this.OnBeforeListFilesClick);
            this.listFiles.DragDrop += new System.Windows.Forms.DragEventHandler(this.OnFileListDragDrop);
            this.listFiles.SelectedIndexChanged += new System.EventHandler(this.OnFileListSelectedIndexChanged);
            this.listFiles.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnFileListMouseUp);
            this.listFiles.AfterClick += new SqlBuilder.Controls.ListViewEx.AfterClickHandler(this.OnAfterListFilesClick);
            // 
            // rtfBox
            // 
            this.rtfBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtfBox.BackColor = System.Drawing.Color.White;
            this.rtfBox.DetectUrls = false;
            this.rtfBox.FirstVisibleLine = 1;
            this.rtfBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.rtfBox.HideSelection = false;
            this.rtfBox.Location = new System.Drawing.Point(0, 20);
            this.rtfBox.Name = "rtfBox";
            this.rtfBox.Size = new System.Drawing.Size(527, 490);
            this.rtfBox.StatusBar = null;
            this.rtfBox.TabIndex = 1;
            this.rtfBox.Text = "";
            this.rtfBox.TextModified = false;
            this.rtfBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnRtfBoxKeyDown);
            this.rtfBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnRtfBoxMouseDown);
            this.rtfBox.TextChanged += new System.EventHandler(this.OnRtfBoxTextChanged);
            this.rtfBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnRtfBoxKeyUp);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.lblStatus.ForeColor = System.Drawing.Color.Blue;
            this.lblStatus.Location = new System.Drawing.Point(10, 576);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(770, 20);
            this.lblStatus.TabIndex = 14;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtPassword
            // 
            this.txtPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtPassword.Location = new System.Drawing.Point(80, 84);
            this.txtPassword.MaxLength = 50;
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new System.Drawing.Size(144, 20);
            this.txtPassword.TabIndex = 12;
            this.txtPassword.Text = "";
            this.txtPassword.TextChanged += new System.EventHandler(this.OnTxtPasswordTextChanged);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label1.BackColor = System.Drawing.SystemColors.Info;
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label1.ForeColor = System.Drawing.SystemColors.InfoText;
            this.label1.Location = new System.Drawing.Point(8, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(242, 18);
            this.label1.TabIndex = 6;
            this.label1.Text = "Filelist  (use Drag and Drop to put in order)";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label5
            // 
            this.label5.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label5.Location = new System.Drawing.Point(12, 86);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(60, 16);
            this.label5.TabIndex = 11;
            this.label5.Text = "Password:";
            // 
            // label4
            // 
            this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label4.Location = new System.Drawing.Point(12, 62);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(64, 16);
            this.label4.TabIndex = 9;
            this.label4.Text = "Username:";
            // 
            // txtUser
            // 
            this.txtUser.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtUser.Location = new System.Drawing.Point(80, 60);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(144, 20);
            this.txtUser.TabIndex = 10;
            this.txtUser.Text = "";
            this.txtUser.TextChanged += new System.EventHandler(this.OnTxtUserTextChanged);
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label3.Location = new System.Drawing.Point(12, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(66, 16);
            this.label3.TabIndex = 6;
            this.label3.Text = "SQL Server:";
            // 
            // txtServer
            // 
            this.txtServer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.txtServer.Location = new System.Drawing.Point(80, 14);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(144, 20);
            this.txtServer.TabIndex = 7;
            this.txtServer.Text = "";
            this.txtServer.TextChanged += new System.EventHandler(this.OnTxtServerTextChanged);
            this.txtServer.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnTxtServerKeyUp);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox1.Controls.Add(this.checkTrusted);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.txtPassword);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.txtUser);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.txtServer);
            this.groupBox1.Location = new System.Drawing.Point(8, 424);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(240, 112);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // checkTrusted
            // 
            this.checkTrusted.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkTrusted.Location = new System.Drawing.Point(14, 40);
            this.checkTrusted.Name = "checkTrusted";
            this.checkTrusted.Size = new System.Drawing.Size(132, 14);
            this.checkTrusted.TabIndex = 8;
            this.checkTrusted.Text = "&Trusted connection";
            this.checkTrusted.CheckedChanged += new System.EventHandler(this.OnCheckTrustedConnection);
            // 
            // txtComment
            // 
            this.txtComment.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtComment.Location = new System.Drawing.Point(66, 516);
            this.txtComment.Name = "txtComment";
            this.txtComment.Size = new System.Drawing.Size(462, 20);
            this.txtComment.TabIndex = 16;
            this.txtComment.Text = "";
            this.txtComment.KeyUp += new System.Windows.Forms.KeyEventHandler(this.OnTextCommentKeyUp);
            // 
            // lblComment
            // 
            this.lblComment.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblComment.BackColor = System.Drawing.SystemColors.Info;
            this.lblComment.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblComment.ForeColor = System.Drawing.SystemColors.InfoText;
            this.lblComment.Location = new System.Drawing.Point(2, 516);
            this.lblComment.Name = "lblComment";
            this.lblComment.Size = new System.Drawing.Size(58, 20);
            this.lblComment.TabIndex = 15;
            this.lblComment.Text = "Comment:";
            this.lblComment.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblRtfHeading
            // 
            this.lblRtfHeading.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblRtfHeading.BackColor = System.Drawing.SystemColors.Info;
            this.lblRtfHeading.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lblRtfHeading.ForeColor = System.Drawing.SystemColors.InfoText;
            this.lblRtfHeading.Location = new System.Drawing.Point(0, 0);
            this.lblRtfHeading.Name = "lblRtfHeading";
            this.lblRtfHeading.Size = new System.Drawing.Size(528, 18);
            this.lblRtfHeading.TabIndex = 6;
            this.lblRtfHeading.Text = "SQL commands:";
            this.lblRtfHeading.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 10);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 14);
            this.label2.TabIndex = 17;
            this.label2.Text = "&Working Directory";
            // 
            // cmbWorkDir
            // 
            this.cmbWorkDir.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbWorkDir.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbWorkDir.Location = new System.Drawing.Point(116, 6);
            this.cmbWorkDir.MaxDropDownItems = 25;
            this.cmbWorkDir.Name = "cmbWorkDir";
            this.cmbWorkDir.Size = new System.Drawing.Size(556, 21);
            this.cmbWorkDir.TabIndex = 18;
            this.cmbWorkDir.SelectedIndexChanged += new System.EventHandler(this.OnComboWorkDirSelectedIndexChanged);
            // 
            // MainPanel
            // 
            this.MainPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MainPanel.Controls.Add(this.RightPanel);
            this.MainPanel.Controls.Add(this.SplitterBar);
            this.MainPanel.Controls.Add(this.LeftPanel);
            this.MainPanel.Location = new System.Drawing.Point(2, 32);
            this.MainPanel.Name = "MainPanel";
            this.MainPanel.Size = new System.Drawing.Size(788, 542);
            this.MainPanel.TabIndex = 0;
            // 
            // RightPanel
            // 
            this.RightPanel.Controls.Add(this.rtfBox);
            this.RightPanel.Controls.Add(this.lblRtfHeading);
            this.RightPanel.Controls.Add(this.txtComment);
            this.RightPanel.Controls.Add(this.lblComment);
            this.RightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RightPanel.Location = new System.Drawing.Point(257, 0);
            this.RightPanel.Name = "RightPanel";
            this.RightPanel.Size = new System.Drawing.Size(531, 542);
            this.RightPanel.TabIndex = 0;
            // 
            // SplitterBar
            // 
            this.SplitterBar.Location = new System.Drawing.Point(252, 0);
            this.SplitterBar.MinSize = 252;
            this.SplitterBar.Name = "SplitterBar";
            this.SplitterBar.Size = new System.Drawing.Size(5, 542);
            this.SplitterBar.TabIndex = 0;
            this.SplitterBar.TabStop = false;
            // 
            // LeftPanel
            // 
            this.LeftPanel.Controls.Add(this.toolbarFileList);
            this.LeftPanel.Controls.Add(this.listFiles);
            this.LeftPanel.Controls.Add(this.label1);
            this.LeftPanel.Controls.Add(this.groupBox1);
            this.LeftPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.LeftPanel.Location = new System.Drawing.Point(0, 0);
            this.LeftPanel.Name = "LeftPanel";
            this.LeftPanel.Size = new System.Drawing.Size(252, 542);
            this.LeftPanel.TabIndex = 0;
            // 
            // toolbarFileList
            // 
            this.toolbarFileList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.toolbarFileList.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
                                                                                                this.tbButtonAdd,
                                                                                                this.tbButtonDelete,
                                                                                                this.tbButtonSearch,
                                                                                                this.tbButtonSort,
                                                                                                this.tbButtonEditTable,
                                                                                                this.tbButtonEditTable10,
                                                                                                this.tbSeparator,
                                                                                                this.tbSeparator,
                                                                                                this.tbSeparator,
                                                                                                this.tbSeparator,
                                                                                                this.tbSeparator,
                                                                                                this.tbButtonBuildScript,
                                                                                                this.tbButtonDatabaseBackup});
            this.toolbarFileList.Divider = false;
            this.toolbarFileList.Dock = System.Windows.Forms.DockStyle.None;
            this.toolbarFileList.DropDownArrows = true;
            this.toolbarFileList.ImageList = this.imageListToolbar;
            this.toolbarFileList.Location = new System.Drawing.Point(10, 400);
            this.toolbarFileList.Name = "toolbarFileList";
            this.toolbarFileList.ShowToolTips = true;
            this.toolbarFileList.Size = new System.Drawing.Size(234, 26);
            this.toolbarFileList.TabIndex = 7;
            this.toolbarFileList.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.OnClickToolbarFileList);
            // 
            // tbButtonAdd
            // 
            this.tbButtonAdd.ImageIndex = 0;
            this.tbButtonAdd.Tag = "Add";
            this.tbButtonAdd.ToolTipText = "Add a new Sql file or system object to the Filelist";
            // 
            // tbButtonDelete
            // 
            this.tbButtonDelete.ImageIndex = 1;
            this.tbButtonDelete.Tag = "Delete";
            this.tbButtonDelete.ToolTipText = "Delete the seletcted item from the Filelist (and optionally from the server)";
            // 
            // tbButtonSearch
            // 
            this.tbButtonSearch.ImageIndex = 2;
            this.tbButtonSearch.Tag = "Search";
            this.tbButtonSearch.ToolTipText = "Search a system object in the database";
            // 
            // tbButtonSort
            // 
            this.tbButtonSort.ImageIndex = 3;
            this.tbButtonSort.Tag = "Sort";
            this.tbButtonSort.ToolTipText = "Sort all items in FileList by 1. database, 2. type and 3. alphabet";
            // 
            // tbButtonEditTable
            // 
            this.tbButtonEditTable.ImageIndex = 6;
            this.tbButtonEditTable.Tag = "EditTable";
            this.tbButtonEditTable.ToolTipText = "Load the selected table with all rows in the Table Editor";
            // 
            // tbButtonEditTable10
            // 
            this.tbButtonEditTable10.ImageIndex = 7;
            this.tbButtonEditTable10.Tag = "EditTable10";
            this.tbButtonEditTable10.ToolTipText = "Load the TOP 10 rows of the selected table into the Table Editor";
            // 
            // tbSeparator
            // 
            this.tbSeparator.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            // 
            // tbButtonBuildScript
            // 
            this.tbButtonBuildScript.ImageIndex = 4;
            this.tbButtonBuildScript.Tag = "BuildScript";
            this.tbButtonBuildScript.ToolTipText = "Build the compound script from all items in the above list";
            // 
            // tbButtonDatabaseBackup
            // 
            this.tbButtonDatabaseBackup.ImageIndex = 5;
            this.tbButtonDatabaseBackup.Tag = "Backup";
            this.tbButtonDatabaseBackup.ToolTipText = "Backup all system objects into SQL files in the folder \"DatabaseBackup\"";
            // 
            // imageListToolbar
            // 
            this.imageListToolbar.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListToolbar.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListToolbar.ImageStream")));
            this.imageListToolbar.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // toolbarWorkDir
            // 
            this.toolbarWorkDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.toolbarWorkDir.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
                                                                                               this.tbButtonAddDir,
                                                                                               this.tbButtonDelDir,
                                                                                               this.tbButtonKeyboard,
                                                                                               this.tbSeparator,
                                                                                               this.tbSeparator,
                                                                                               this.tbSeparator,
                                                                                               this.tbButtonHelp});
            this.toolbarWorkDir.Divider = false;
            this.toolbarWorkDir.Dock = System.Windows.Forms.DockStyle.None;
            this.toolbarWorkDir.DropDownArrows = true;
            this.toolbarWorkDir.ImageList = this.imageListToolbar;
            this.toolbarWorkDir.Location = new System.Drawing.Point(680, 4);
            this.toolbarWorkDir.Name = "toolbarWorkDir";
            this.toolbarWorkDir.ShowToolTips = true;
            this.toolbarWorkDir.Size = new System.Drawing.Size(108, 26);
            this.toolbarWorkDir.TabIndex = 22;
            this.toolbarWorkDir.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.OnClickToolbarWorkDir);
            // 
            // tbButtonAddDir
            // 
            this.tbButtonAddDir.ImageIndex = 10;
            this.tbButtonAddDir.Tag = "AddWorkDir";
            this.tbButtonAddDir.ToolTipText = "Add a new working directory";
            // 
            // tbButtonDelDir
            // 
            this.tbButtonDelDir.ImageIndex = 1;
            this.tbButtonDelDir.Tag = "DelWorkDir";
            this.tbButtonDelDir.ToolTipText = "Remove the current working directory";
            // 
            // tbButtonKeyboard
            // 
            this.tbButtonKeyboard.ImageIndex = 8;
            this.tbButtonKeyboard.Tag = "Keyboard";
            this.tbButtonKeyboard.ToolTipText = "Show the keybord shortcuts for the SQL editor";
            // 
            // tbButtonHelp
            // 
            this.tbButtonHelp.ImageIndex = 9;
            this.tbButtonHelp.Tag = "Help";
            this.tbButtonHelp.ToolTipText = "Show the help file";
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(796, 601);
            this.Controls.Add(this.toolbarWorkDir);
            this.Controls.Add(this.MainPanel);
            this.Controls.Add(this.cmbWorkDir);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(592, 464);
            this.Name = "frmMain";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = " SqlBuilder";
            this.groupBox1.ResumeLayout(false);
            this.MainPanel.ResumeLayout(false);
            this.RightPanel.ResumeLayout(false);
            this.LeftPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region Form Overrides

        /// <summary>
        /// Everything starts disabled. OnLoadDelayed fills the working directory list, and
        /// selecting a directory enables the rest.
        /// </summary>
        protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			EnableGUI(false);
			EnableWorkDir(false);
		}

		/// <summary>
		/// 
		/// </summary>
		protected override void OnLoadDelayed()
		{
			// Form.Load is to early to connect the status bar!
			this.rtfBox.StatusBar = lblStatus;

			// Clears the toggle stack once per day before it is read back below.
			CleanupRegistry(false, true);

			string        s_Toggle = (string) Functions.RegistryRead(Functions.eReg.Main, "ToggleStack", "");
			// Restores the recently selected items as cItem objects from the '|'-separated string.
			mi_ToglStack.DeSerialize(s_Toggle, typeof(ListViewEx.cItem), '|');

			// Sorted is set before the items are added, so each Add inserts at its sorted
			// position.
			cmbWorkDir.Sorted = true;
			// add all entries to the list							
			string[]      s_WorkDirs = Functions.GetWorkDirectories();
			// Stored directories that no longer exist on disk are removed from the stored list
			// instead of being shown.
			foreach (string s_Dir in s_WorkDirs)
			{
				if (Directory.Exists(s_Dir))
				{
					cmbWorkDir.Items.Add(s_Dir);
				}
				else
				{
					Functions.AddRemoveWorkDir(false, s_Dir);
				}
			}
			// select 
			string        s_WorkDir = (string) Functions.RegistryRead(Functions.eReg.Main, "WorkDirSelected", "");
			// FindStringExact returns -1 when the remembered directory is gone, which leaves
			// nothing selected. Otherwise the assignment raises
			// OnComboWorkDirSelectedIndexChanged, which loads that directory.
			cmbWorkDir.SelectedIndex = cmbWorkDir.FindStringExact(s_WorkDir);

			EnableWorkDir(true);

			Functions.CreateShortcuts();
			// Both extensions launch this executable with "-open", which is the argument Main
			// checks for when it starts the file editor.
			Functions.RegisterFileExtension("sql",  "Open with SqlBuilder", Application.ExecutablePath, "-open", "SqlBuilder.Editor");
			Functions.RegisterFileExtension("tabl", "Open with SqlBuilder", Application.ExecutablePath, "-open", "SqlBuilder.Editor");

            mi_UpdateCheck = new UpdateCheck();
        }

		#endregion Form Overrides

		#region Public Properties

		/// <summary>
		/// 
		/// </summary>
		public static Form Instance
		{
			get { return mi_This; }
		}

		/// <summary>
		/// 
		/// </summary>
		public static ListViewEx.cItem SelectedFile
		{
			// Reads the list of the single instance, so callers need a constructed frmMain.
			get { return mi_This.listFiles.SelectedItem; }
		}

		/// <summary>
		/// 
		/// </summary>
		public static string WorkDir
		{
			get { return mi_This.ms_WorkDir; }
		}

		/// <summary>
		/// 
		/// </summary>
		public static string Server
		{
			get { return mi_This.txtServer.Text.Trim(); }
		}

		/// <summary>
		/// 
		/// </summary>
		public static string User
		{
			// Null when the trusted connection is checked, so the SQL helper gets no credentials
			// in that mode; Password below follows the same rule.
			get { return mi_This.checkTrusted.Checked ? null : mi_This.txtUser.Text.Trim(); }
		}
		/// <summary>
		/// 
		/// </summary>
		public static string Password
		{
			get { return mi_This.checkTrusted.Checked ? null : mi_This.txtPassword.GetText(false); }
		}
		#endregion Public Properties

		#region Private methods

		#region Workdir

		private void OnClickToolbarWorkDir(object sender, ToolBarButtonClickEventArgs e)
		{
			// Dispatches on the Tag strings assigned in InitializeComponent; a Tag renamed there
			// must also be renamed here.
			switch ((string) e.Button.Tag)
			{
				case "AddWorkDir":
					OnToolbarAddWorkDir();
					break;

				case "DelWorkDir":
					OnToolbarDelWorkDir();
					break;

				case "Keyboard":
					OnToolbarKeyboard();
					break;

				case "Help":
					OnToolbarHelp();
					break;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarAddWorkDir()
		{
			FolderBrowserDialog	fd = new FolderBrowserDialog();
			fd.SelectedPath = cmbWorkDir.Text;
			if (fd.ShowDialog(this) == DialogResult.Cancel)
				return;

			// The path is passed through Functions.Terminate before the duplicate check, so the
			// check compares it in the same form as the entries written by this method.
			string  s_NewWorkDir = Functions.Terminate(fd.SelectedPath);
			if (cmbWorkDir.FindStringExact(s_NewWorkDir) >= 0)
			{
				frmMsgBox.Err(this, "The directory already exists in the list!");
				return;
			}

			// The subfolder names are appended directly to the chosen path; the same two folders
			// are created later in OnComboWorkDirSelectedIndexChanged.
			string	s_FileInquiry = string.Format("SqlBuilder will create two folders:\n\n{0}\n{1}\n\nIs the working directory chosen correctly?",
				s_NewWorkDir + "Scripts\\" , 
				s_NewWorkDir + "DatabaseBackup\\");
			if (! frmMsgBox.Ask(this, s_FileInquiry))
				return;

			Functions.AddRemoveWorkDir(true, s_NewWorkDir);
			// On the sorted combo, Add returns the sorted position. Selecting it raises the
			// selection handler, which loads the new directory.
			int	i_Index = cmbWorkDir.Items.Add(s_NewWorkDir);
			cmbWorkDir.SelectedIndex = i_Index;
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarDelWorkDir()
		{
			string	s_Dir = (string) cmbWorkDir.SelectedItem;
			if (s_Dir == null)
				return;

			if (! frmMsgBox.Ask(this, "Are you sure that you want to remove the working directory from the list?\n" + s_Dir))
				return;

			Functions.AddRemoveWorkDir(false, s_Dir);
			cmbWorkDir.Items.Remove(s_Dir);
			// Clearing the selection and disabling the GUI empties the file list and the editor,
			// so nothing from the removed directory stays on screen.
			cmbWorkDir.SelectedIndex = -1;
			EnableGUI(false);
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnComboWorkDirSelectedIndexChanged(object sender, EventArgs e)
		{
			// If the user cancels leaving the current item, the combo is set back to the directory
			// still loaded, and nothing else changes.
			if (! SaveChanges())
			{
				cmbWorkDir.Text = ms_WorkDir;
				return;
			}

			// The UI is cleared before loading. An empty selection, as after OnToolbarDelWorkDir,
			// leaves it disabled.
			EnableGUI(false);

			if (cmbWorkDir.Text.Length == 0)
				return;

			ms_WorkDir         = Functions.Terminate(cmbWorkDir.Text);
			ms_ScriptDir       = Functions.Terminate(ms_WorkDir + "Scripts\\");
			ms_BackupDir       = Functions.Terminate(ms_WorkDir + "DatabaseBackup\\");
			
			// The selection is written to the registry before the folders are created, so it is
			// remembered even if creating them fails.
			Functions.RegistryWrite(Functions.eReg.Main, "WorkDirSelected", ms_WorkDir);
			
			// Both subfolders must exist. If either cannot be created, the GUI stays disabled and
			// the XML and list are not read.
			if (! Functions.CreateFolderTree(this, ms_ScriptDir) || 
				! Functions.CreateFolderTree(this, ms_BackupDir))
				return;

			ms_CompoundSql     = ms_ScriptDir + "CompoundScript.sql";
			ms_ScriptXml       = ms_ScriptDir + "SqlBuilder.xml";
			ms_BackupXml       = ms_BackupDir + "Backup.xml";
			
			// Clears the stored work state of this directory at most once per day.
			CleanupRegistry(true, false);
		
			// read working directory settings

			listFiles.SetBaseDir(ms_ScriptDir);

			// Used only as the value when the XML file has no "Passwd" entry.
			string	s_PwdDefValue = Functions.Crypt("sa", "CRYPT_KEY_PLACEHOLDER", true);
			txtPassword.SetText(XML.Read(this, ms_ScriptXml, "Passwd", s_PwdDefValue), true);
			// Setting these controls raises their TextChanged or CheckedChanged handlers, which
			// write the values back to the same XML file.
			this.txtServer.Text = XML.Read(this, ms_ScriptXml, "Server", "Sql Server");
			this.txtUser.Text   = XML.Read(this, ms_ScriptXml, "User", "sa");
			this.checkTrusted.Checked = XML.Read(this, ms_ScriptXml, "Trusted", false);
			// Called directly so the user and password boxes take the enabled state that matches
			// the loaded Trusted value.
			OnCheckTrustedConnection(null, null);

			
			// fill filelist

			ArrayListEx	list = new ArrayListEx();
			// Only these six extensions are listed; the last argument of EnumFiles is 1.
			Functions.EnumFiles(list, ms_ScriptDir, "*.SQL|*.FUNC|*.PROC|*.VIEW|*.TRIG|*.TABL", 1);
			list.SortByFileDate();		// fills all items not referenced in "FileOrder!
			
            // FileOrder holds "database\file" entries joined by '|', as written by SaveFileOrder,
            // e.g. "Db1\a.sql|Db1\b.proc". Those files are added first in that order, then the
            // rest in date order.
            string	s_FileOrder   = (string) Functions.RegistryRead(Functions.eReg.WorkDir, "FileOrder", "");
			string[] s_SortedFiles = Functions.SplitEx(s_FileOrder, '|');

			// Add all files from the last sort order first
			foreach (string s_File in s_SortedFiles)
			{
				string   s_FullPath = ms_ScriptDir + s_File;
				if (File.Exists(s_FullPath))
				{
					// Taken out of the date-sorted list so the second loop does not add it a
					// second time.
					if (list.Contains(s_FullPath))
						list.Remove(s_FullPath);
					listFiles.AddItem(s_FullPath, false);
				}
			}
			// now Add files not referenced in "FileOrder" ordered by date 
			foreach (string s_File in list)
				listFiles.AddItem(s_File, false);

			string s_SelectedFile = (string) Functions.RegistryRead(Functions.eReg.WorkDir, "SelectedFile", "");
			// Selecting the remembered item raises OnFileListSelectedIndexChanged, which loads its
			// content.
			listFiles.SelectItem(s_SelectedFile);

			// Rewrites FileOrder at once, so entries for files that no longer exist are dropped.
			SaveFileOrder();
			EnableGUI(true);
		}

		/// <summary>
		/// 
		/// </summary>
		private void EnableGUI(bool b_Enable)
		{
			// reset
			if (! b_Enable)
			{
				// Disabling also empties the list, editor, comment and heading, so no content from
				// a previous directory stays on screen.
				this.listFiles.Items.Clear();
				this.rtfBox.Text = "";
				this.txtComment.Text = "";
				this.lblRtfHeading.Text = "SQL commands:";
			}

			rtfBox.ReadOnly      = ! b_Enable;
			txtComment.ReadOnly  = ! b_Enable;
			this.toolbarFileList.Enabled = b_Enable;
			this.txtServer.Enabled       = b_Enable;
			this.checkTrusted.Enabled    = b_Enable;
			// User and password are enabled only when the GUI is enabled and the trusted
			// connection is off.
			this.txtPassword.Enabled     = b_Enable && ! checkTrusted.Checked;
			this.txtUser.Enabled         = b_Enable && ! checkTrusted.Checked;
		}

		/// <summary>
		/// 
		/// </summary>
		private void EnableWorkDir(bool b_Enable)
		{
			this.cmbWorkDir.Enabled = b_Enable;
			this.toolbarWorkDir.Enabled = b_Enable;
		}

		/// <summary>
		/// 
		/// </summary>
		private void SaveFileOrder()
		{
			// Builds the '|'-joined order from the list's current order and skips invalid items.
			// Two items give "Db1\a.sql|Db1\b.proc", the format that
			// OnComboWorkDirSelectedIndexChanged reads back.
			string	s_FileOrder = "";
			for (int i = 0; i < listFiles.Items.Count; i++)
			{
				ListViewEx.cItem  item = listFiles.GetItemData(i);
				if (item.b_Valid)
				{
					if (s_FileOrder.Length > 0)
						s_FileOrder += "|";
                    s_FileOrder += item.s_DataBase + "\\" + item.s_FileName;
				}
			}
			Functions.RegistryWrite(Functions.eReg.WorkDir, "FileOrder", s_FileOrder);
		}

		#endregion WorkDir

		#region Toolbar

		/// <summary>
		/// 
		/// </summary>
		private void OnClickToolbarFileList(object sender, ToolBarButtonClickEventArgs e)
		{
			switch ((string) e.Button.Tag)
			{
				case "Add":
					OnToolbarAddFileList();
					break;

				case "Delete":
					OnToolbarDelFileList();
					break;

				case "Search":
					OnToolbarSearch();
					break;

				case "Sort":
					OnToolbarSort();
					break;

				case "BuildScript":
					OnToolbarBuildScript();
					break;

				case "Backup":
					OnToolbarBackup();
					break;

				case "EditTable":
				case "EditTable10":
					// The table buttons require a table to be selected; any other item gets an
					// explanation instead.
					if (listFiles.SelectedItem.e_Type != ListViewEx.eType.TABLE)
					{
						frmMsgBox.Err(this, "To open a table in the table editor you first have to select it in the list.\nInstead of using this button you can also double click the table directly in the list.");
						break;
					}
					// The "EditTable10" tag loads the first 10 rows; "EditTable" loads all rows.
					OnToolbarEditTable((string) e.Button.Tag == "EditTable10");
					break;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarAddFileList()
		{
			// Pending edits are resolved first; if the user cancels, the dialog does not open.
			if (! SaveChanges())
				return;

			frmAddFile	f = new frmAddFile(ms_ScriptDir);
			if (f.ShowDialog(this) != DialogResult.OK)
				return;
			// The dialog's create code is passed on, so the new object shows its generated code
			// when it is first selected.
			this.AddSysObjectToList(f.AddedItem, f.CreateCode, f.Comment);
		}

		/// <summary>
		/// 
		/// </summary>
		public static void AddSysObjectToList(string s_RelPath)
		{
			// Static entry point for other forms. It uses no create code and an empty comment, so
			// selecting the new item reads the object from the server.
			mi_This.AddSysObjectToList(s_RelPath, null, "");
		}
		
		/// <summary>
		/// 
		/// </summary>
		public void AddSysObjectToList(string s_RelPath, string s_CreateCode, string s_Comment)
		{
			// s_RelPath is relative to the Scripts folder, as "database\file".
			string	s_FullPath = ms_ScriptDir + s_RelPath;
			ListViewItem   item;
			// An existing file counts as already added: the error is shown, but the existing list
			// item is still scrolled to and selected.
			if (File.Exists(s_FullPath))
			{
				frmMsgBox.Err(this, "The specified object has already been added!");
				item = listFiles.FindByRelPath(s_RelPath);
			}
			else
			{
				// Must be set before AddItem and before the item is selected, because the
				// selection handler consumes it. It is reset when the file cannot be written, so a
				// later selection does not pick it up.
				ms_CreateCode = s_CreateCode;
				// For a system object the file holds only its comment followed by a space;
				// OnTextCommentKeyUp writes it the same way.
				if (! Functions.SaveStringToFile(this, s_FullPath, s_Comment + " ", System.Text.Encoding.Unicode))
				{
					ms_CreateCode = null;
					return;
				}
				item = listFiles.AddItem(s_FullPath, true);
			}
			listFiles.EnsureVisible(item.Index);
			this.listFiles.Focus();
			// Selecting raises OnFileListSelectedIndexChanged; SaveFileOrder then records the new
			// position.
			item.Selected = true;

			SaveFileOrder();
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarDelFileList()
		{
			if (listFiles.SelectedItems.Count == 0)
			{
				frmMsgBox.Err(this, "Select the item to remove!");
				return;
			}
			ListViewEx.cItem     	item = listFiles.SelectedItem;
			if (! item.b_Valid)
				return;

			// Script and table items only need a confirmation, and only when their file exists.
			// For system objects the server is asked whether the object still exists.
			if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
			{
				if (File.Exists(item.s_FullPath))
					if (! frmMsgBox.Ask(this, "Are you sure that want to move the file \n" + item.s_FullPath + " to the recycle bin?"))
						return;
			}
			else
			{
				SQL     	ado = new SQL(this, Server, item.s_DataBase, User, Password);
				object  	o_Exists = ado.SysObjectExists(item.s_SysObject);
				// A null result means the existence check failed, and the delete stops without
				// touching the list.
				if (o_Exists == null)
					return;		// error
				string   	s_Type = item.e_Type.ToString().ToLower();
				if ((bool) o_Exists)
				{
					if (frmMsgBox.AskAlarm(this, "Do you also want to premanently delete the " + s_Type + " \"" + item.s_SysObject + "\" from the server?"))
					{
						if (frmMsgBox.AskAlarm(this, "Are you really sure that you want to remove the " + s_Type + " \"" + item.s_SysObject + "\" forever?"))
						{
							// save the script into db recycle bin first
							ado = new SQL(this, Server, item.s_DataBase, User, Password);
							string   s_CreateCode = ado.ReadSysObject(item.s_SysObject, item.e_Type);
							if (s_CreateCode == null)
								return;		// error
							string   s_RecycleDir = ms_ScriptDir + "DeletedSysObjects\\";
							if (! Functions.CreateFolderTree(this, s_RecycleDir))
								return;
							string   s_DeletedFile = s_RecycleDir + item.s_FileName + ".deleted.sql";
							if (! Functions.SaveStringToFile(this, s_DeletedFile, s_CreateCode, System.Text.Encoding.Unicode))
								return;
							if (! Functions.MoveToRecycleBin(this, s_DeletedFile))
								return;
							frmMsgBox.Info(this, string.Format("The content of the {0} has been moved to the recycle bin as \"{1}\"", s_Type, Functions.GetFileName(s_DeletedFile))); 

							// now do the real job
							ado = new SQL(this, Server, item.s_DataBase, User, Password);
							if (ado.ExecuteSQL(SQL.BuildDeleteSysObjectCommand(item.s_SysObject, item.e_Type), -1) == null)
								return;		// error
						}
					}
				}
			}

			// Now Remove file
			if (! Functions.MoveToRecycleBin(this, item.s_FullPath))
				return;
			int      	i = listFiles.SelectedItemIndex;
			listFiles.Items.RemoveAt(i);
			this.rtfBox.Text = "";
			this.lblRtfHeading.Text = "SQL commands:";
			// Keeps the selection at the same position, or at the new last item: removing index 4
			// of 5 gives Min(4, 3) = 3, and an emptied list gives -1.
			listFiles.SelectedItemIndex = Math.Min(i, listFiles.Items.Count - 1);
			 
			SaveFileOrder();
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarSearch()
		{
			if (! SaveChanges())
				return;

			frmSearch dlg = new frmSearch();
			dlg.ShowDialog(this);
			// A result window opens only when the search found something.
			if (dlg.Result.Count > 0)
			{
				frmSearchResult	frm = new frmSearchResult(dlg.Result, dlg.FindParam);
				frm.Show();
			}
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarSort()
		{
			if (! SaveChanges())
				return;

			// Sorting changes the list order, so FileOrder is saved again afterwards.
			listFiles.Sort();
			SaveFileOrder();
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarBackup()
		{
			frmBackup      f = new frmBackup(ms_BackupDir, ms_BackupXml);
			f.ShowDialog(this);
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarBuildScript()
		{
			if (! SaveChanges())
				return;
			// An empty list has nothing to build from, so the dialog is not opened.
			if (listFiles.Items.Count == 0)
				return;

			frmBuildScript   f = new frmBuildScript(listFiles, ms_BackupDir, ms_BackupXml, ms_CompoundSql);
			f.ShowDialog(this);
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnAfterListFilesClick(bool b_DoubleClick)
		{
			// A double-click opens a table with all rows; OnToolbarEditTable ignores other item
			// types without a message.
			if (b_DoubleClick)
				OnToolbarEditTable(false);
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarEditTable(bool b_Top10)
		{
			ListViewEx.cItem      	item = listFiles.SelectedItem;
			
			// Silent return: CTRL+T and double-clicks on non-table items do nothing, while the
			// toolbar path shows an error before it gets here.
			if (item.e_Type != ListViewEx.eType.TABLE)
				return;

			frmTableEditor   		f = new frmTableEditor(item, b_Top10);
			f.ShowDialog(this);
			
			// SQL produced by the table editor is added two line breaks after the current text.
			// The whole text is parsed again and given to ReplaceRtf with the current selection.
			if (f.SqlChanges.Length > 0)
			{
				Parser   parser = new Parser();
				parser.Parse(rtfBox.Text + "\r\n\r\n" + f.SqlChanges, true, true);
				rtfBox.ReplaceRtf(parser.GetRtf(rtfBox.Font), rtfBox.SelectionStart, rtfBox.SelectionLength);				
			}
		}

		#endregion Toolbar

		#region ListFiles

		/// <summary>
		/// 
		/// </summary>
		private void OnFileListSelectedIndexChanged(object sender, EventArgs e)
		{
			// Invalid items load nothing, and the editor keeps its current state.
			ListViewEx.cItem    item = listFiles.SelectedItem;
			if (! item.b_Valid)
				return;

			// Captured before ms_CreateCode is cleared below, because later steps still need to
			// know that this load showed generated code.
			bool   b_CreateCodePresent = (ms_CreateCode != null);
			
			string   s_Content = null;

			// The editor is read-only while it is cleared and filled, and is made writable again
			// at the end or on a read error.
			rtfBox.ReadOnly = true;
			rtfBox.Text = "";
			txtComment.Text = "";
			lblRtfHeading.Text = item.s_DisplayType + ": " + item.s_DisplayName;

			// because when saving the filelist, we need the last selected file:
			Functions.RegistryWrite(Functions.eReg.WorkDir, "SelectedFile", item.s_DataBase + "\\" + item.s_FileName);

			// The new object's generated code is shown instead of the file. TextModified is set to
			// true further down, so leaving the item prompts to execute it.
			if (b_CreateCodePresent)
			{
				s_Content = ms_CreateCode;
				ms_CreateCode = null;

				frmMsgBox.Info(this, string.Format("The {0} {1} does not yet exist on the server.\nYou must hit CTRL + E to create it!", item.e_Type.ToString().ToLower(), item.s_SysObject));
			}
			else
			{
				s_Content = Functions.ReadFileIntoString(this, item.s_FullPath);
				// If the file cannot be read, the editor is left empty but writable.
				if (s_Content == null)
				{
					rtfBox.ReadOnly = false;
					return;
				}
			}

			// For scripts and tables the comment box shows execution results. For system objects
			// the file content is the comment, and the code is read from the server.
			if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
				lblComment.Text = "Result:";
			else
			{
				lblComment.Text = "Comment:";
				if (! b_CreateCodePresent)
				{
					// Flattens the comment to one line: "\r" is removed and "\n" becomes a space,
					// so "a\r\nb" becomes "a b".
					txtComment.Text = s_Content.Trim().Replace("\r", "").Replace("\n", " ");

					// now go read script from server
					SQL     	sql = new SQL(this, Server, item.s_DataBase, User, Password);
					s_Content = sql.ReadSysObject(item.s_SysObject, item.e_Type);
				}
			}
				
			Parser   		parser = new Parser();
			parser.Parse(s_Content, true, true);
			rtfBox.Rtf = parser.GetRtf(rtfBox.Font);
			
			// Only unsaved generated code counts as modified; loaded text starts clean.
			rtfBox.TextModified = b_CreateCodePresent;
			
			// Restores this item's undo buffer and the stored cursor and scroll position after the
			// new text is in place.
			RestoreWorkState(item);

			// During a CTRL+Tab cycle the stack is left alone; OnRtfBoxKeyUp pushes the final item
			// when Control is released.
			if (! mb_ControlDown)		// save toggle stack
			{
				mi_ToglStack.PushUnique(item);
				Functions.RegistryWrite(Functions.eReg.Main, "ToggleStack", mi_ToglStack.Serialize('|', 5));
			}

			// Size is counted at two bytes per character, so a 3000-character text passes 6000 to
			// FormatSize.
			if (rtfBox.Lines.Length > 1)
				this.lblRtfHeading.Text += string.Format("  ({0} lines, {1})", rtfBox.Lines.Length, Functions.FormatSize(this.rtfBox.Text.Length * 2));
			rtfBox.ReadOnly = false;
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnFileListMouseUp(object sender, MouseEventArgs e)
		{
			this.rtfBox.Focus();
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnFileListDragDrop(object sender, DragEventArgs e)
		{
			SaveFileOrder();
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnTxtPasswordTextChanged(object sender, EventArgs e)
		{
			// Each settings box first resolves pending edits; if the user cancels, the new value
			// is not written to the XML file. Writes happen on every change, character by
			// character.
			if (! SaveChanges())
				return;

			XML.Write(this, ms_ScriptXml, "Passwd", txtPassword.GetText(true));
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnTxtUserTextChanged(object sender, EventArgs e)
		{
			if (! SaveChanges())
				return;

			XML.Write(this, ms_ScriptXml, "User", this.txtUser.Text);
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnTxtServerTextChanged(object sender, EventArgs e)
		{
			if (! SaveChanges())
				return; 

			XML.Write(this, ms_ScriptXml, "Server", this.txtServer.Text);
		}

        /// <summary>
        /// 
        /// </summary>
		private void OnTxtServerKeyUp(object sender, KeyEventArgs e)
		{
            // Warns only on the first non-Tab key typed into the server box in this session.
            if (this.mb_ServerChangeMsgOnce && e.KeyCode != Keys.Tab)
            {
                this.mb_ServerChangeMsgOnce = false;
                frmMsgBox.Warn(this, "ATTENTION:\nIf you change the server you do this for ALL objects in the filelist.\nIf you want to work with multiple servers at once, create a Working Directory for each server!");
            }
        }

		/// <summary>
		/// 
		/// </summary>
		private void OnCheckTrustedConnection(object sender, EventArgs e)
		{
			// Also called directly from OnComboWorkDirSelectedIndexChanged with null arguments.
			if (! SaveChanges())
				return;
			XML.Write(this, ms_ScriptXml, "Trusted", this.checkTrusted.Checked);
			// Uses the check box's own Enabled, which follows EnableGUI, so user and password stay
			// disabled while the whole GUI is off.
			this.txtPassword.Enabled = this.checkTrusted.Enabled && ! this.checkTrusted.Checked;
			this.txtUser.Enabled     = this.checkTrusted.Enabled && ! this.checkTrusted.Checked;
		}

		/// <summary>
		/// 
		/// </summary>
		private void OnTextCommentKeyUp(object sender, KeyEventArgs e)
		{
			// For system objects the comment box is the file content and is written to disk on
			// every key release; for scripts and tables it only shows results, so it is not saved.
			ListViewEx.cItem     	item = listFiles.SelectedItem;
			
			if (! item.b_Valid)
				return;
			if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
				return;
			
			Functions.SaveStringToFile(this, item.s_FullPath, txtComment.Text + " ", System.Text.Encoding.Unicode);
		}

		/// <summary>
		/// automatic modification of sysobjects must not be saved
		/// </summary>
		private void OnRtfBoxTextChanged(object sender, EventArgs e)
		{
			ListViewEx.cItem     	item = listFiles.SelectedItem;
			
			if (item.b_Valid)
			{
				// Editing a script or table clears the previous execution result shown in the
				// comment box.
				if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
					this.txtComment.Text = "";		
			}
		}

		#endregion ListFiles

		#region RtfBox

		/// <summary>
		/// 
		/// </summary>
		private void OnFileListKeyDown(object sender, KeyEventArgs e)
		{
			this.rtfBox.Focus();
		}

		private void OnRtfBoxKeyDown(object sender, KeyEventArgs e)
		{
			// Alt and Shift combinations are left to the editor control.
			if (e.Alt || e.Shift)
				return;

			if (e.Control)
			{
				switch (e.KeyCode)
				{
					case Keys.H:
						e.Handled = true;
						this.OnToolbarKeyboard();
						break;

					case Keys.E:
						e.Handled = true;
						this.ExecuteSql(false);
						break;

					case Keys.T:
						e.Handled = true;
						OnToolbarEditTable(false);
						break;

					case Keys.B:		// CTRL-B
						e.Handled = true;
						this.ExecuteSql(true);
						break;

					case Keys.Tab:		// CTRL-Tab
						e.Handled = true;
						this.mb_ControlDown = true;
						this.ToggleFileList();
						break;
				}
				// Every Control combination returns here, so unlisted shortcuts go on to the
				// editor control.
				return;
			}

			switch (e.KeyCode)
			{
				case Keys.F5:
					e.Handled = true;	// dont want the Form.Load-Event
					if (rtfBox.TextModified && ! frmMsgBox.Ask(this, "Are you sure that you want to undo all your changes\nand reload the SQL code?"))
						break;
					// Reloads by running the selection handler again, which replaces the text and
					// the undo buffer with the stored state.
					this.OnFileListSelectedIndexChanged(sender, e);
					break;
			}
		}

		private void OnRtfBoxKeyUp(object sender, KeyEventArgs e)
		{
			// Releasing Control ends a toggle cycle: the item reached is pushed onto the stack and
			// ordinary selections push again.
			if (e.KeyCode == Keys.ControlKey)
			{
				mi_ToglStack.PushUnique(listFiles.SelectedItem);
				this.mb_ControlDown = false;
			}
		}

		private void ToggleFileList()
		{
			// Switching items needs pending edits resolved; if the user cancels, nothing is
			// toggled.
			if (! SaveChanges())
				return;

			ListViewEx.cItem		this_file = listFiles.SelectedItem;
			ListViewEx.cItem		file = null;
			while (true)
			{
				// Rotate yields the next stack entry. The search stops if it yields null or if
				// fewer than two entries remain; entries whose files have gone are removed, and
				// the current item is skipped.
				file = (ListViewEx.cItem) mi_ToglStack.Rotate;
				if (file == null || mi_ToglStack.Count < 2)
					return;
				// if file has been externally removed
				if (! File.Exists(file.s_FullPath))
					mi_ToglStack.Remove(file);
				else if (this_file.s_FullPath != file.s_FullPath)
					break;
			}
			
			// The target's working directory is taken from its base directory by CutEndReverseAt
			// at "Scripts\\". Setting the combo may load another directory before the item is
			// selected by its relative path.
			string	s_WorkDir = Functions.CutEndReverseAt(file.s_BaseDir, "Scripts\\");
			cmbWorkDir.SelectedItem = s_WorkDir;
			this.listFiles.SelectItem(file.s_RelPath);
		}

		private void OnRtfBoxMouseDown(object sender, MouseEventArgs e)
		{
			// Right-click in the editor shows the shortcut list.
			if (e.Button == MouseButtons.Right)
				this.OnToolbarKeyboard();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Closing is cancelled when pending edits cannot be saved or the user cancels.
			e.Cancel = ! SaveChanges();
			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// The process is ended directly once the form has closed.
			Process.GetCurrentProcess().Kill();
		}

		#endregion RtfBox
		#endregion Private methods

		#region CheckStatus
		/// <summary>
		/// 
		/// </summary>
		private void OnBeforeListFilesClick(ref bool b_Cancel)
		{
			// Cancels a click in the file list when pending edits are not resolved, so the
			// selection stays on the current item.
			b_Cancel = ! SaveChanges();
		}

		/// <summary>
		/// returns true, if saving was O.K. or if nothing to do
		/// </summary>
		private bool SaveChanges()
		{
			// Returns true when there is nothing to save, the save succeeded, or the user
			// discarded the edits; false keeps the caller on the current item.
			ListViewEx.cItem	item = listFiles.SelectedItem;
			if (! item.b_Valid)
				return true;

			// Work state is stored even when the text is unchanged, because leaving the item hands
			// its undo buffer to mi_UndoHash.
			SaveWorkState(item);
			
			if (! rtfBox.TextModified)
				return true;
			
			if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
			{
				// do not change the original SQL
				Parser   parser = new Parser();
				// Fills the parser from the whole editor text, the same call ExecuteSql makes when
				// nothing is selected; the parsed SQL plus a trailing space is then saved.
				rtfBox.ReplaceRtf(parser, true);
				
				if (! Functions.SaveStringToFile(this, item.s_FullPath, parser.SQL + " ", System.Text.Encoding.Unicode))
					return false;

				this.rtfBox.TextModified = false;
				return true;
			}
			else
			{
				// System objects live on the server, so edits are executed, kept by Cancel, or
				// discarded. Discarding keeps them in the undo buffer, which the one-time hint
				// refers to.
				DialogResult   o_Result = frmMsgBox.Ask3(this, "Do you want to execute your modifications on the server?");
				if (o_Result == DialogResult.Cancel)			// Ask3 
					return false;
				else if (o_Result == DialogResult.Yes)
					return this.ExecuteSql(false);				// store first and then alter sys object
				else		// No, Discard changes
				{
					if (this.mb_SaveMsgOnce && this.rtfBox.Text.Trim().Length > 0)
					{
						this.mb_SaveMsgOnce = false;
						frmMsgBox.Info(this, string.Format("You can later go on working on this {0}. Your changes are not lost.\nSimply hit CTRL+Z and all your latest changes are back on the screen!", item.e_Type.ToString().ToLower()));
					}
				}
			}
			return true;		// Discard Changes
		}

		/// <summary>
		/// 
		/// </summary>
		private void SaveWorkState(ListViewEx.cItem  i_Item)
		{
			// The buffer goes into the hash under an upper-cased path key, so keys ignore case;
			// the editor's reference is then dropped and the hash owns the buffer.
			rtfBox.UndoRedoBuffer.SetNewText();
			this.mi_UndoHash[i_Item.s_FullPath.ToUpper()] = rtfBox.UndoRedoBuffer;	// becomes own lifetime
			rtfBox.UndoRedoBuffer = null;
			// Selection and scroll position are stored in one set of WorkState values, not per
			// item, so each save overwrites the previous item's values.
			Functions.RegistryWrite(Functions.eReg.WorkState, "SelStart", rtfBox.SelectionStart);
			Functions.RegistryWrite(Functions.eReg.WorkState, "SelLength", rtfBox.SelectionLength);
			Functions.RegistryWrite(Functions.eReg.WorkState, "FirstLine", rtfBox.FirstVisibleLine);
		}

		/// <summary>
		/// 
		/// </summary>
		private void RestoreWorkState(ListViewEx.cItem	i_Item)
		{
			// Looks the buffer up with the same upper-cased key that SaveWorkState uses; an empty
			// buffer is given the current text as its starting point.
			rtfBox.UndoRedoBuffer = (RichTextBoxEx.UndoBuffer) mi_UndoHash[i_Item.s_FullPath.ToUpper()];
			if (rtfBox.UndoRedoBuffer.IsEmpty)
				rtfBox.UndoRedoBuffer.SetNewText();
			rtfBox.SelectionStart = (int) Functions.RegistryRead(Functions.eReg.WorkState, "SelStart", 0);
			rtfBox.SelectionLength = (int) Functions.RegistryRead(Functions.eReg.WorkState, "SelLength", 0);
			rtfBox.FirstVisibleLine = (int) Functions.RegistryRead(Functions.eReg.WorkState, "FirstLine", 1);
		}

		/// <summary>
		/// 
		/// </summary>
		private void CleanupRegistry(bool b_Workstate, bool b_ToggleStack)
		{
			DateTime    	t_Today = DateTime.Today;
			// Encodes today as year*10000 + month*100 + day, so month 3, day 5 gives year*10000 +
			// 305. Later days give larger numbers, and "<" means the last write was on an earlier
			// day.
			int         	i_Days = t_Today.Day + 100 * t_Today.Month + 10000 * t_Today.Year;

			if (b_Workstate)
			{
				int			i_LastWrite =  (int) Functions.RegistryRead(Functions.eReg.WorkDir, "WorkStateLastWrite", 0);
				if (i_LastWrite < i_Days)
				{
					// Work state of the current directory is removed at most once per day.
					Functions.RemoveWorkState(true);
					Functions.RegistryWrite(Functions.eReg.WorkDir, "WorkStateLastWrite", i_Days);
				}
			}

			if (b_ToggleStack)
			{
				int	 i_LastWrite = (int) Functions.RegistryRead(Functions.eReg.Main, "ToggleLastWrite", 0);
                if (i_LastWrite < i_Days)
				{
					// The toggle stack is reset at most once per day.
					Functions.RegistryWrite(Functions.eReg.Main, "ToggleStack", "");
					Functions.RegistryWrite(Functions.eReg.Main, "ToggleLastWrite", i_Days);
				}
			}
		}

		#endregion CheckStatus

		#region SQL execution

		/// <summary>
		/// 
		/// </summary>
		private bool ExecuteSql(bool b_ClearServerCache)
		{
			ListViewEx.cItem	item = listFiles.SelectedItem;
			// An invalid item or a blank editor counts as success, so SaveChanges can return the
			// result directly.
			if (! item.b_Valid || this.rtfBox.Text.Trim().Length == 0)
				return true;

			// The wait cursor is reset in the finally block on every return path.
			this.Cursor = Cursors.WaitCursor;
			try
			{
				this.lblStatus.Text = ""; 
				int     			i_ServerLine = 1;
				bool    			b_Saved = true;

				// Captured before ReplaceRtf, which is told to use the whole text only when
				// nothing is selected.
				string   			s_SelectedText = this.rtfBox.SelectedText;
				Parser   			parser = new Parser();
				this.rtfBox.ReplaceRtf(parser, s_SelectedText.Length == 0);
				string   			s_Command = parser.SQL;
		
				if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
				{
					// CTRL+B clears the server caches first; a failure is only reported, and
					// execution goes on.
					if (b_ClearServerCache)
					{
						SQL			ado = new SQL(this, Server, item.s_DataBase, User, Password);
						if (ado.ExecuteSQL("DBCC FREEPROCCACHE \n DBCC DROPCLEANBUFFERS", -1) == null)
							frmMsgBox.Err(this, "Error clearing server cache!");
					}
				
					// The parsed text is saved to the file before execution; b_Saved decides below
					// whether the text can be marked unmodified.
					b_Saved = Functions.SaveStringToFile(this, item.s_FullPath, s_Command, System.Text.Encoding.Unicode);
				
					if (s_SelectedText.Length > 0)
					{
						s_Command = s_SelectedText;
						// Only the selection is sent, and the line where it starts is passed in
						// place of 1.
						i_ServerLine = this.rtfBox.GetLineFromChar(this.rtfBox.SelectionStart);
					}
				}
				else
				{
					if (this.mb_ExecMsgOnce && (b_ClearServerCache || s_SelectedText.Length > 0))
					{
						this.mb_ExecMsgOnce = false;
						frmMsgBox.Info(this, "If you want to execute only the selected SQL code or if you want to measure execution time, please put the code into a file.\nProcedures, Views, Functions and Triggers can not be executed partially. They are always stored entirely.");
					}

					// AlterCreateCommand returns null unless the text starts with CREATE for this
					// type and name. When the object already exists on the server, the ALTER form
					// is run instead of the CREATE text.
					string  s_Alter = parser.AlterCreateCommand(item.e_Type.ToString(), item.s_SysObject);
					if (s_Alter == null)
					{
						frmMsgBox.Err(this, "The SQL command must start with:\nCREATE " + item.e_Type + " " + item.s_SysObject);
					 	return false;
					}
					SQL			ado = new SQL(this, Server, item.s_DataBase, User, Password);
					object      ob_Exists = ado.SysObjectExists(item.s_SysObject);
					if (ob_Exists == null)
						return false;
					if ((bool) ob_Exists)
						s_Command = s_Alter;
				}

				SQL			adoExec = new SQL(this, Server, item.s_DataBase, User, Password);
				DataSet		ds = adoExec.ExecuteSQL(s_Command, i_ServerLine);
				// A null DataSet means failure; returning false keeps the user on the item when
				// called from SaveChanges.
				if (ds == null)
					return false;
			   
				if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)
					lblStatus.SetTransientText(string.Format("Executed successfully.    (Time: {0} seconds)",	adoExec.ExecuteTime));
				else
					lblStatus.SetTransientText(string.Format("The {0} was stored successfully.", item.e_Type.ToString().ToLower()));

				// if execution was successfull, there is nothing to save, unless the file could not be saved
				if (s_SelectedText.Length == 0 && b_Saved)
					this.rtfBox.TextModified = false;

				DataTable		table = null;
				// Only a single table that is scalar or empty counts as a plain value, shown in
				// the comment box for scripts and tables. Multiple or larger results open a new
				// query window.
				if (ds.Tables.Count == 1)
					table = ds.Tables[0];
				object   o_Scalar;
				if (ds.Tables.Count <= 1 && SqlTable.IsTableScalarOrEmpty(table, out o_Scalar))
				{
					if (item.e_Type == ListViewEx.eType.SQL || item.e_Type == ListViewEx.eType.TABLE)		// put result value
						this.txtComment.Text = Functions.DbValueForDisplay(o_Scalar, false);
				}
				else
				{
					if (this.mi_QueryWnd != null)
						mi_QueryWnd.Close();
					// With a selection, the parser is filled again with just that text, so the
					// query window shows what actually ran.
					if (s_SelectedText.Length > 0)
						parser.Parse(s_SelectedText, true, false);		// no linenumbers in query window
					this.mi_QueryWnd = new frmQuery(parser, ds, adoExec.ExecuteTime);
					this.mi_QueryWnd.Show();
				}
				return true;
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}
		#endregion SQL execution

		#region Toolbar Help
		/// <summary>
		/// Open help.chm file from embedded resouce
		/// </summary>
		private void OnToolbarHelp()
		{
			// The help file is written from the embedded resource next to the executable,
			// replacing any older copy, then opened maximized. Any exception is caught and
			// ignored, so nothing opens.
			string		s_Path = Functions.ExePath + "Help.chm";
			try
			{
				if (File.Exists(s_Path))
					File.Delete(s_Path);

				byte[]  b_Bytes = Functions.ReadBinaryResource("SqlBuilder.Help.Help.chm");
				Functions.SaveBinaryToFile(s_Path, b_Bytes);

				Functions.Execute(s_Path, ProcessWindowStyle.Maximized);
			}
			catch
			{
			}
		}
		/// <summary>
		/// 
		/// </summary>
		private void OnToolbarKeyboard()
		{
			// Also shown by CTRL+H, by right-click in the editor and by the toolbar button.
			frmMsgBox.Info(this, "Keyboard shortcuts for SQL editor:\n\n" +
				"CTRL + H -> Show this help\n" +
				"CTRL + TAB -> Toggle between the last selected entries in the FileList\n\n" +
				"CTRL + E -> Execute selected SQL code\n" +
				"CTRL + B -> Clear server buffer then execute selected SQL\n" +
				"                     (For exact time measurement)\n\n" +
				"CTRL + T -> Open Table\n" +
				"CTRL + P -> Parse Linebreaks\n" +
				"CTRL + A -> Select All\n" +
				"CTRL + C,X,V -> Copy + Paste\n" +
				"CTRL + Z -> Undo\n" +
				"CTRL + Y -> Redo\n\n" +
				"CTRL + G -> Goto line\n" +
				"CTRL + F,R -> Find / Replace text\n" +
				"F3   -> Find next\n" +
				"F4   -> Find previous\n\n" +
				"F5   -> Reload content from server / file\n\n" +
				"Right / double click SQL files in Explorer -> Open with SqlBuilder\n");
		}

		#endregion Toolbar Help


	}
}
