/*
 * Assembles one compound SQL script from the valid rows of a file list passed in by the caller,
 * then saves and opens it. Each row adds a banner, a USE line for its database and its source. The
 * source comes from a script file, from the backup directory written by frmBackup, or straight
 * from the server, and stored objects get a drop command first. The radio buttons choose between
 * server and backup, and the build button stays disabled until a usable source is chosen. Sources
 * that cannot be read are counted, replaced by a marker and reported, but the script is still
 * saved.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using SqlBuilder.Controls;

namespace SqlBuilder.Forms
{
	public class frmBuildScript : frmBaseForm
	{
		private ListViewEx mi_ListFiles;
		private StatusInfo lblStatus;
		private System.Windows.Forms.Button btnStart;
		private string ms_CompoundSql;
		private string ms_BackupDir;
		private string ms_BackupXml;
		private System.Windows.Forms.RadioButton radioServer;
		private System.Windows.Forms.RadioButton radioBackup;
		/// <summary>
		/// Stays null unless the backup XML holds both a date and a server; OnRadioBackupChecked
		/// refuses the backup option while it is null.
		/// </summary>
		private string ms_BackupSource = null;
		private System.ComponentModel.Container components = null;


		public frmBuildScript(
			ListViewEx i_ListFiles,
			string s_BackupDir,
			string s_BackupXml,
			string s_CompoundSql )
		{
			InitializeComponent();
			StoreWindowPos = true;
			// Params
			mi_ListFiles = i_ListFiles;
			ms_CompoundSql = s_CompoundSql;
			ms_BackupDir = s_BackupDir;
			ms_BackupXml = s_BackupXml;
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			// Only the radio handlers enable the button again, once a source has been picked.
			btnStart.Enabled = false;

			radioServer.Text = string.Format( "Build script directly from data on server {0}.", frmMain.Server.ToUpper() );

			string s_Date = XML.Read( this, ms_BackupXml, "Date", "" );
			string s_Server = XML.Read( this, ms_BackupXml, "Server", "" );
			if ( s_Date.Length > 0 && s_Server.Length > 0 )
			{
				// Backup information available
				ms_BackupSource = string.Format( "Backup created on {0} from server {1}.", s_Date, s_Server.ToUpper() );
				radioBackup.Text = "Build script from " + ms_BackupSource;
			}
		}

		private void OnRadioServerChecked( object sender, System.EventArgs e )
		{
			// CheckedChanged also fires when a button is unchecked, so only the newly checked
			// button acts.
			if ( !radioServer.Checked )
				return;
			btnStart.Enabled = true;
		}

		private void OnRadioBackupChecked( object sender, System.EventArgs e )
		{
			if ( !radioBackup.Checked )
				return;
			// Without a complete backup the button is disabled again, even if the server option
			// had enabled it before.
			if ( ms_BackupSource == null )
			{
				btnStart.Enabled = false;
				frmMsgBox.Err( this, 
					"There is no valid database backup available in the current working directory.\n" +
					"Please execute a database backup first!");
				return;
			}
			btnStart.Enabled = true;
		}

		private void OnButtonBuildScript( object sender, EventArgs e )
		{
			// The old compound file is moved to the recycle bin first; only that failure
			// re-enables the button, because a successful build closes the form.
			btnStart.Enabled = false;

			// alten CompoundFile loeschen
			if ( !Functions.MoveToRecycleBin( this, ms_CompoundSql ) )
			{
				lblStatus.SetTransientText( "Build Failed." );
				btnStart.Enabled = true;
				return;
			}

			Parser i_Parser = new Parser();
			// CompoundFile vorbereiten
			StringBuilder i_CompoundScript = new StringBuilder( 10000 );
			// The header lines start with "--", so the saved script stays valid SQL.
			i_CompoundScript.Append( "-- Script Creation: " + DateTime.Today.ToString( "dd.MM.yyyy" ) + "\r\n" );
			i_CompoundScript.Append("-- Script Source: ");
			// optional Backup Date ausgeben
			if ( radioBackup.Checked )
			{
				i_CompoundScript.Append( ms_BackupSource );
			}
			else
			{
				i_CompoundScript.Append( frmMain.Server.ToUpper() );
			}
			i_CompoundScript.Append( "\r\n\r\n" );

			// verarbeiten der FileListElemente
			int i_MissCount = 0;
			for ( int i = 0; i < mi_ListFiles.Items.Count; i++ )
			{
				// Rows whose b_Valid is false are skipped.
				ListViewEx.cItem i_Item = mi_ListFiles.GetItemData( i );

				// nur markierte Zeilen verarbeiten		
				if ( !i_Item.b_Valid )
					continue;

				string s_Source = null;
				lblStatus.Text = i_Item.s_FileName;
				Application.DoEvents();

				// Container im CompoundSource vorbereiten
				const int i_BannerWidth = 120;
				i_CompoundScript.Append( "\r\n\r\n--" );
				i_CompoundScript.Append( '*', i_BannerWidth );
				i_CompoundScript.Append( "\r\n--\r\n--" );
				// Centres type and name in the banner: with width 120, type "View" (4) and name
				// "Orders" (6) get (120-4-6)/2 = 55 spaces; Math.Max prevents a negative count
				// when the two together are longer than 120.
				i_CompoundScript.Append( ' ', Math.Max( 0, ( i_BannerWidth - i_Item.s_DisplayName.Length - i_Item.s_DisplayType.Length ) / 2 ) );
				i_CompoundScript.Append( i_Item.s_DisplayType );
				i_CompoundScript.Append( "  " );
				i_CompoundScript.Append( i_Item.s_DisplayName );
				i_CompoundScript.Append( "\r\n--\r\n--" );
				i_CompoundScript.Append( '*', i_BannerWidth );
				i_CompoundScript.Append( "\r\n\r\n" );

				// DataBase in den CompoundScript setzen
				i_CompoundScript.Append( "USE [" + i_Item.s_DataBase + "]\r\n" );

				// SQL and TABLE rows always come from their script file, whichever radio button is
				// checked.
				if ( i_Item.e_Type == ListViewEx.eType.SQL || i_Item.e_Type == ListViewEx.eType.TABLE )
				{
					// Quelle ist ein Scriptdatei
					s_Source = Functions.ReadFileIntoString( this, i_Item.s_FullPath );
				}
				else
				{
					// SysObject ist in DataBase gespeichert

					// zuerst aus BackupDirectory lesen
					if ( radioBackup.Checked )
					{
						// Uses the same character mapping as frmBackup, so the path matches the
						// file that the backup wrote.
						string s_FilePath = frmBackup.GetBackupFileName(  ms_BackupDir + i_Item.s_BackupPath );
						s_Source = Functions.ReadFileIntoString( this, s_FilePath );
					}
					// alternativ vom Server lesen
					else
					{
						// neue Verbindung auf gewaehlte DataBase
						SQL i_Sql = new SQL( this, frmMain.Server, i_Item.s_DataBase, frmMain.User, frmMain.Password );
						s_Source = i_Sql.ReadSysObject( i_Item.s_SysObject, i_Item.e_Type );
					}

					// Drop-Statement voranstellen, wenn der Source vorhanden ist
					if ( s_Source != null )
					{
						// SysObject ohne Führung einer DropListe einfach aktuell droppen (außer Tabelle)						
						i_CompoundScript.Append( SQL.BuildDeleteSysObjectCommand( i_Item.s_SysObject, i_Item.e_Type ) );
					}
				}

				// Only a source that was found got a drop command above, so a missing object is
				// never dropped without being recreated; the miss is counted and replaced by a
				// visible marker.
				if ( s_Source == null )
				{
					i_MissCount += 1;
					s_Source = "\r\n\r\n-- ****** !!!! MISSING !!!! *****\r\n\r\n";
				}

				// Ersetzung von einzelnen GO in den Zeilenbegin
				i_Parser.Parse( s_Source, true, true );

				// Die Definition des SysObjects appenden
				i_CompoundScript.Append( i_Parser.SQL );

				// letzter GO im Source wird vom Parser abgeschnitten, 
				// deshalb GO anhaengen wenn nicht vorhanden
				if ( Functions.Right( s_Source, 3 ).ToUpper() != "\nGO" )
					i_CompoundScript.Append( "\r\nGO\r\n" );
			}
			if ( i_MissCount > 0 )
			{
				lblStatus.SetTransientText( "Compound Script Incomplete." );
				frmMsgBox.Alarm(this, 
					"The compound script has been created but it is incomplete!\n" + i_MissCount + " system objects are missing!" );
			}
			// Saved and opened even when incomplete, after the warning above; the form then
			// closes.
			Functions.SaveAndOpenFile( this, ms_CompoundSql, i_CompoundScript.ToString(), Encoding.Unicode, ProcessWindowStyle.Maximized );
			Close();
		}

		// Windows Form Designer generated code
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( frmBuildScript ) );
			this.btnStart = new System.Windows.Forms.Button();
			this.lblStatus = new SqlBuilder.Controls.StatusInfo();
			this.radioServer = new System.Windows.Forms.RadioButton();
			this.radioBackup = new System.Windows.Forms.RadioButton();
			this.SuspendLayout();
			// 
			// btnStart
			// 
			this.btnStart.Location = new System.Drawing.Point( 151, 88 );
			this.btnStart.Name = "btnStart";
			this.btnStart.Size = new System.Drawing.Size( 98, 23 );
			this.btnStart.TabIndex = 3;
			this.btnStart.Text = "Build Script";
			this.btnStart.Click += new System.EventHandler( this.OnButtonBuildScript );
			// 
			// radioServer
			// 
			this.radioServer.Location = new System.Drawing.Point( 20, 11 );
			this.radioServer.Name = "radioServer";
			this.radioServer.Size = new System.Drawing.Size( 342, 30 );
			this.radioServer.TabIndex = 1;
			this.radioServer.Text = "Build script directly from data on server.";
			this.radioServer.CheckedChanged += new System.EventHandler( this.OnRadioServerChecked );
			// 
			// radioBackup
			// 
			this.radioBackup.Location = new System.Drawing.Point( 20, 46 );
			this.radioBackup.Name = "radioBackup";
			this.radioBackup.Size = new System.Drawing.Size( 342, 32 );
			this.radioBackup.TabIndex = 2;
			this.radioBackup.Text = "Build script from data in backup directory.";
			this.radioBackup.CheckedChanged += new System.EventHandler( this.OnRadioBackupChecked );
			// 
			// lblStatus
			// 
			this.lblStatus.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left )
			 | System.Windows.Forms.AnchorStyles.Right ) );
			this.lblStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblStatus.Font = new System.Drawing.Font( "Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
			this.lblStatus.ForeColor = System.Drawing.Color.Blue;
			this.lblStatus.Location = new System.Drawing.Point( 9, 119 );
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size( 381, 20 );
			this.lblStatus.TabIndex = 4;
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// frmBuildScript
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 398, 146 );
			this.Controls.Add( this.lblStatus );
			this.Controls.Add( this.radioBackup );
			this.Controls.Add( this.radioServer );
			this.Controls.Add( this.btnStart );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmBuildScript";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = " Build Script";
			this.ResumeLayout( false );

		}
	}
}
