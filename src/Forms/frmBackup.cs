/*
 * Exports the source of the chosen databases' system objects into .sql files under the backup
 * directory, with one folder per database and object type. On load it reads the database list from
 * the server and restores the check marks from a pipe-separated registry value, which
 * OnListBoxMouseUp rewrites after each key or mouse release in the list. Backup first deletes the
 * XML marker and every old .sql file, then writes each object and stamps the file with the
 * original object's date. The marker, holding the date and server, is written only after a
 * complete run. The mb_Abort flag is set by the button, OnClosing or OnClosed and is polled
 * between steps, while Application.DoEvents keeps the form responsive.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using Microsoft.Win32;
using SqlBuilder.Controls;

namespace SqlBuilder.Forms
{
	public class frmBackup : frmBaseForm
	{
		private System.Windows.Forms.CheckedListBox ListBoxDataBases;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnStart;
		private System.Windows.Forms.Label label2;
		private StatusInfo lblStatus;
		private System.Windows.Forms.Label lblBackupDir;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label lblSysObject;
		private System.Windows.Forms.Label lblDataBase;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private string ms_BackupDir;
		private string ms_BackupXml;
		/// <summary>
		/// Set by the Abort button or by closing the form, and polled by Backup between steps;
		/// Backup resets it to false when it starts.
		/// </summary>
		private bool mb_Abort = false;

		private System.ComponentModel.Container components = null;

		public frmBackup( string s_BackupDir, string s_BackupXml )
		{
			InitializeComponent();
			StoreWindowPos = true;
			ms_BackupDir = s_BackupDir;
			ms_BackupXml = s_BackupXml;
			lblBackupDir.Text = ms_BackupDir;
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			// Stays disabled until OnLoadDelayed has filled the list, so no backup can start
			// before the databases are known.
			btnStart.Enabled = false;
		}

		protected override void OnLoadDelayed()
		{
			// liest alle User-DataBases vom Server im frmMain
			SQL i_Sql = new SQL( this, frmMain.Server, "master", frmMain.User, frmMain.Password );
			string[] s_DataBases = i_Sql.ListAllDataBases();
			// A null list means the server could not be read, so the form closes without ever
			// enabling the button.
			if ( s_DataBases == null )
			{
				Close();
				return;
			}
			btnStart.Enabled = true;
			// die in der Registry gemerkten DataBases werden standardmaessig gesichert
			string s_Backup = "|" + Functions.RegistryRead( Functions.eReg.WorkDir, "BackupBases", "GPPROD" ) + "|";
			foreach ( string s_DataBase in s_DataBases )
			{
				bool b_Checked = s_Backup.IndexOf( "|" + s_DataBase + "|" ) >= 0;
				ListBoxDataBases.Items.Add( s_DataBase, b_Checked );
			}
		}

		protected override void OnClosed( EventArgs e )
		{
			mb_Abort = true;
			base.OnClosed( e );
		}

		private void OnButtonStart( object sender, EventArgs e )
		{
			// While Backup runs, Application.DoEvents lets a second click arrive here with the
			// caption reading Abort, so this click only sets the flag that the running Backup
			// polls.
			if ( btnStart.Text == "Abort" )
			{
				mb_Abort = true;
				return;
			}
			btnStart.Text = "Abort";
			Backup();
			btnStart.Text = "Backup";
		}

		private void Backup()
		{
			// speichert alle selektierten DataBases in das Backup Directory

			if ( ListBoxDataBases.CheckedItems.Count == 0 )
			{
				frmMsgBox.Err( this, "Select the databases to be backed up!" );
				return;
			}
			// Cleared so that an abort left over from an earlier run or a close attempt does not
			// stop this run at once.
			mb_Abort = false;		
			// Counts the saved objects per object type, summed over all databases, for the final
			// message.
			Hashtable ht_TotalCount = new Hashtable();
			// The XML marker is removed before anything else and is rewritten only at the very
			// end, so an interrupted or partial run leaves no marker.
			lblStatus.Text = "Deleting old files...";

			// bei nur teilweiser Sicherung koennen die Backup Infos nur veraltet sein = loeschen
			if ( File.Exists( ms_BackupXml ) && !Functions.DeleteFile( this, ms_BackupXml ) )
			{
				ShowAborted();
				return;
			}

			// manuell alle alten SQL Files loeschen
			ArrayList i_SqlFiles = new ArrayList();
			Functions.EnumFiles( i_SqlFiles, ms_BackupDir, "*.sql", 3 );
			// Any abort or failed delete ends the run; files already deleted stay deleted.
			foreach ( string s_FullPath in i_SqlFiles )
			{
				if ( mb_Abort )
				{
					ShowAborted();
					return;
				}
				if ( !Functions.DeleteFile( this, s_FullPath ) )
				{
					ShowAborted();
					return;
				}
				Application.DoEvents();
			}

			// Sichern aller SysObjexts der selektierten DataBases

			foreach ( string s_DataBase in ListBoxDataBases.CheckedItems )
			{
				if ( mb_Abort )
				{
					ShowAborted();
					return;
				}
				if ( s_DataBase == "" )
					continue;

				// gewaehlte DataBase
				lblDataBase.Text = s_DataBase;
				lblStatus.Text = "Reading SysObjects from " + s_DataBase;
				Application.DoEvents();
				SQL i_Sql = new SQL( this, frmMain.Server, s_DataBase, frmMain.User, frmMain.Password );
				Hashtable ht_SysObjects = i_Sql.ReadAllSysObjects( true, true, true, true, true, true );
				if ( ht_SysObjects == null )
				{
					ShowAborted();
					return;
				}
				// The "Dates" entry holds change dates keyed by object name and is taken out
				// before the loop, so it is not treated as an object type and the table is not
				// changed during enumeration.
				Hashtable ht_Dates = (Hashtable)ht_SysObjects[ "Dates" ];
				ht_SysObjects.Remove( "Dates" );

				// diverse SysObjects der gewaehlten DataBase
				foreach ( string s_SysObject in ht_SysObjects.Keys )
				{
					if ( mb_Abort )
					{
						ShowAborted();
						return;
					}

					lblSysObject.Text = s_SysObject;
					Application.DoEvents();

					// ein Hashtable von Dateinamen mit ihrem Inhalt
					Hashtable ht_FileContents = (Hashtable)ht_SysObjects[ s_SysObject ];
					// Example: two databases with 5 and 3 Views give a total of 8 for "Views".
					ht_TotalCount[ s_SysObject ] = Functions.ToInt( ht_TotalCount[ s_SysObject ] ) + ht_FileContents.Count;

					// im Backup Directory wird ein Verzeichnis erstellt
					// Directory\DataBase\SysObject\
					string s_SysObjectDir = ms_BackupDir + s_DataBase + "\\" + s_SysObject + "\\";
					// ms_BackupDir is concatenated without a separator, so it must end with one;
					// database Sales and type Views give <BackupDir>Sales\Views\.
					if ( !Functions.CreateFolderTree( this, s_SysObjectDir ) )
					{
						ShowAborted();
						return;
					}

					// ein SysObject Type, das Tabellen Definitionen liefert
					foreach ( string s_Name in ht_FileContents.Keys )
					{
						if ( mb_Abort )
						{
							ShowAborted();
							return;
						}

						// Defaults
						string s_Source;			// der Inhalt im Backup File
						DateTime t_FileDate;		// letztes Update auf original SysObject
						string s_FilePath;			// VollPfad des BackupFiles

						// Tables hold TableDef objects whose create command is generated, and
						// every other type holds its source text as a string.
						if ( s_SysObject == "Tables" )
						{
							// enthaelt Definition einer Tabelle als Hashtable mit Spaltennamen und Spaltendefinitionen
							TableDef i_Table = (TableDef)ht_FileContents[ s_Name ];
							// fertigt eine Kopie der Originalen Tabelle an incl. aller Indexe und Constraints
							s_Source = i_Table.BuildCreateCommand();
						}
						else
						{
							// enthaelt den Quellcode des Objects
							s_Source = (string)ht_FileContents[ s_Name ];
						}
						lblStatus.Text = "Backup: " + s_Name;
						Application.DoEvents();

						// der Name des BackupFiles
						s_FilePath = GetBackupFileName( s_SysObjectDir + s_Name + ".sql" );
						// speichert die Tabellen oder das DbObject
						if ( !Functions.SaveStringToFile( this, s_FilePath, s_Source, Encoding.Unicode ) )
						{
							ShowAborted();
							return;
						}
						// gleicht die BackupFile Create/Update Daten auf das Original ab
						object o_FileDate = ht_Dates[ s_Name ];
						// Objects without an entry in the date table keep the time at which the
						// file was written.
						if ( o_FileDate != null )
						{
							t_FileDate = (DateTime)o_FileDate;
							File.SetCreationTime( s_FilePath, t_FileDate );
							File.SetLastWriteTime( s_FilePath, t_FileDate );
						}
					}
				}
				lblDataBase.Text = "";
				lblSysObject.Text = "";
			}
			lblStatus.SetTransientText( "Ready !" );

			// Ende erfolgreicher Backup
			string s_Msg = "Saved: (total)\n\n";
			foreach ( string s_Key in ht_TotalCount.Keys )
			{
				s_Msg += String.Format( "{0}  \t{1}\n", ht_TotalCount[ s_Key ], s_Key );
			}
			frmMsgBox.Info( this, s_Msg );
			// frmBuildScript reads both keys and offers the backup as a source only when both are
			// non-empty.
			XML.Write( this, ms_BackupXml, "Date", DateTime.Today.ToString( "dd.MM.yyyy" ) );
			XML.Write( this, ms_BackupXml, "Server", frmMain.Server );
		}

		/// <summary>
		/// Clears the progress labels; the callers return right after, leaving the files written so
		/// far in place.
		/// </summary>
		private void ShowAborted()
		{
			lblDataBase.Text = "";
			lblSysObject.Text = "";
			lblStatus.SetTransientText( "Aborted." );
		}

		/// <summary>
		/// Replaces '/' and '*' with '_' anywhere in the path, so "Views\a/b*.sql" becomes
		/// "Views\a_b_.sql"; frmBuildScript calls it too, so the path it reads matches the file
		/// written here.
		/// </summary>
		public static string GetBackupFileName( string s_File )
		{
			// im Folder dürfen normal keine dieser Zeichen vorkommen
			s_File = s_File.Replace( "/", "_" );
			s_File = s_File.Replace( "*", "_" );
			return s_File;
		}

		protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
		{
			mb_Abort = true;
			base.OnClosing( e );
		}

		private void OnListBoxKeyUp( object sender, System.Windows.Forms.KeyEventArgs e )
		{
			// Key and mouse releases both rewrite the registry list; the handler never reads its
			// null arguments.
			OnListBoxMouseUp( null, null );
		}

		private void OnListBoxMouseUp( object sender, System.Windows.Forms.MouseEventArgs e )
		{
			// die markierten Datenbasen in die Registry nachführen
			string s_Backup = "";
			// Joins the checked names with '|', e.g. "Sales|Stock", which is the format
			// OnLoadDelayed matches against.
			foreach ( object o in ListBoxDataBases.CheckedItems )
			{
				if ( s_Backup.Length > 0 )
					s_Backup += "|";
				s_Backup += o.ToString();
			}
			Functions.RegistryWrite( Functions.eReg.WorkDir, "BackupBases", s_Backup );
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Creates the controls and wires the button Click and the list KeyUp and MouseUp events to
		/// the handlers above; CheckOnClick lets a single click toggle a check mark before MouseUp
		/// saves it.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( frmBackup ) );
			this.lblStatus = new SqlBuilder.Controls.StatusInfo();
			this.btnStart = new System.Windows.Forms.Button();
			this.ListBoxDataBases = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.lblBackupDir = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.lblSysObject = new System.Windows.Forms.Label();
			this.lblDataBase = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left )
			 | System.Windows.Forms.AnchorStyles.Right ) );
			this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblStatus.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.lblStatus.ForeColor = System.Drawing.Color.Blue;
			this.lblStatus.Location = new System.Drawing.Point( 12, 342 );
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size( 380, 20 );
			this.lblStatus.TabIndex = 3;
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnStart
			// 
			this.btnStart.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right )
			 ) );
			this.btnStart.Location = new System.Drawing.Point( 308, 300 );
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size( 82, 26 );
			this.btnStart.TabIndex = 0;
			this.btnStart.Text = "Backup";
			this.btnStart.Click += new System.EventHandler( this.OnButtonStart );
			// 
			// ListBoxDataBases
			// 
			this.ListBoxDataBases.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
			 | System.Windows.Forms.AnchorStyles.Left )
			 | System.Windows.Forms.AnchorStyles.Right ) ) );
			this.ListBoxDataBases.CheckOnClick = true;
			this.ListBoxDataBases.Location = new System.Drawing.Point( 12, 26 );
			this.ListBoxDataBases.Name = "ListBoxDataBases";
			this.ListBoxDataBases.Size = new System.Drawing.Size( 162, 304 );
			this.ListBoxDataBases.TabIndex = 1;
			this.ListBoxDataBases.KeyUp += new System.Windows.Forms.KeyEventHandler( this.OnListBoxKeyUp );
			this.ListBoxDataBases.MouseUp += new System.Windows.Forms.MouseEventHandler( this.OnListBoxMouseUp );
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point( 12, 8 );
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size( 154, 14 );
			this.label1.TabIndex = 2;
			this.label1.Text = "Databases to be backed up:";
			// 
			// label2
			// 
			this.label2.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right )
			 ) );
			this.label2.Location = new System.Drawing.Point( 186, 28 );
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size( 202, 66 );
			this.label2.TabIndex = 5;
			this.label2.Text = "This Backup stores the contents of all stored procedures, triggers, views, functio" +
				"ns and table definitions into text files in a subfolder in the current working " +
				"directory:";
			// 
			// lblBackupDir
			// 
			this.lblBackupDir.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right )
			 ) );
			this.lblBackupDir.ForeColor = System.Drawing.Color.FromArgb( 0, 0, 192 );
			this.lblBackupDir.Location = new System.Drawing.Point( 186, 102 );
			this.lblBackupDir.Name = "lblBackupDir";
			this.lblBackupDir.Size = new System.Drawing.Size( 202, 74 );
			this.lblBackupDir.TabIndex = 6;
			this.lblBackupDir.Text = "Path";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right )
			 ) );
			this.groupBox1.Controls.Add( this.lblSysObject );
			this.groupBox1.Controls.Add( this.lblDataBase );
			this.groupBox1.Controls.Add( this.label4 );
			this.groupBox1.Controls.Add( this.label3 );
			this.groupBox1.Location = new System.Drawing.Point( 186, 202 );
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size( 210, 80 );
			this.groupBox1.TabIndex = 11;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "  Backup Status  ";
			// 
			// lblSysObject
			// 
			this.lblSysObject.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblSysObject.Location = new System.Drawing.Point( 76, 48 );
			this.lblSysObject.Name = "lblSysObject";
			this.lblSysObject.Size = new System.Drawing.Size( 124, 18 );
			this.lblSysObject.TabIndex = 14;
			this.lblSysObject.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblDataBase
			// 
			this.lblDataBase.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lblDataBase.Location = new System.Drawing.Point( 76, 22 );
			this.lblDataBase.Name = "lblDataBase";
			this.lblDataBase.Size = new System.Drawing.Size( 124, 18 );
			this.lblDataBase.TabIndex = 13;
			this.lblDataBase.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point( 6, 50 );
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size( 66, 14 );
			this.label4.TabIndex = 12;
			this.label4.Text = "SysObjects:";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point( 6, 24 );
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size( 58, 14 );
			this.label3.TabIndex = 11;
			this.label3.Text = "Database:";
			// 
			// frmBackup
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 402, 373 );
			this.Controls.Add( this.groupBox1 );
			this.Controls.Add( this.lblBackupDir );
			this.Controls.Add( this.label2 );
			this.Controls.Add( this.lblStatus );
			this.Controls.Add( this.label1 );
			this.Controls.Add( this.ListBoxDataBases );
			this.Controls.Add( this.btnStart );
			this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size( 410, 400 );
			this.Name = "frmBackup";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = " Database Backup";
			this.groupBox1.ResumeLayout( false );
			this.ResumeLayout( false );

		}
	}
}
