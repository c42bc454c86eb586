using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using Microsoft.SqlServer.Dac;
using System.ServiceProcess;
using System.DirectoryServices;
using Microsoft.VisualBasic;
using System.Security;

namespace MigrateSQLToAzure
{
    /// <summary>
    /// The event handlers here run on the UI thread, while Transfer, TransferToLocal and DropTables
    /// run on threads started by the buttons; those threads read control text directly but change
    /// controls only through AddMessage, InitProgressBar, the row-copied handler or Invoke.
    /// </summary>
    public class MasterDataMigrateForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox AzureServer;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox Username;
        private System.Windows.Forms.TextBox Password;
        private System.Windows.Forms.Button MigrateBtn;
        private System.Windows.Forms.ComboBox DatabaseSpecCombo;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox ConnectionStringBox;
        private string exportFile;
        private DacServices importDac;
        private DacAzureDatabaseSpecification azureSpec;
        private System.Windows.Forms.CheckBox Encrypted;
        private System.Windows.Forms.CheckBox CertificateCheck;
        private System.Windows.Forms.TextBox TimeOutBox;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox AzureDatabase;
        /// <summary>
        /// Read by WriteRegistryValues after a copy: when checked, which the designer makes the
        /// default, the target connection string is written to the registry.
        /// </summary>
        private System.Windows.Forms.CheckBox CreateRegistryValueCheck;
        /// <summary>
        /// When checked, both copy buttons only rewrite ConnectionStringBox and start no thread;
        /// CreateAcount is not run either.
        /// </summary>
        private System.Windows.Forms.CheckBox UpdateConnectionStringOnly;
        /// <summary>
        /// Hidden box that the DacFx event handlers overwrite with the latest message; MessagesList
        /// keeps the whole log.
        /// </summary>
        private System.Windows.Forms.TextBox Messages;
        /// <summary>
        /// The visible log: AddMessage appends a line and scrolls to it, the DacFx handlers append
        /// and select the new line.
        /// </summary>
        private System.Windows.Forms.ListBox MessagesList;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        /// <summary>
        /// Label and bar are reset for each table by InitProgressBar and advanced by
        /// SqlBulkCopy_SqlRowsCopied.
        /// </summary>
        private System.Windows.Forms.Label ProgressLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        /// <summary>
        /// Server of the source when it is on Azure; leaving the box expands a bare name to a full
        /// endpoint and clears LocalServer.
        /// </summary>
        private System.Windows.Forms.TextBox SourceConnection;
        private System.Windows.Forms.Label label5;
        /// <summary>
        /// Admin login used by CreateAcount and DropTables for both the master and the database
        /// connections; the designer makes it read-only.
        /// </summary>
        private System.Windows.Forms.TextBox MasteUsername;
        private Label label9;
        /// <summary>
        /// Databases of the chosen local instance; choosing one copies its name into AzureDatabase,
        /// so source and target use the same catalog name.
        /// </summary>
        private ComboBox database;
        /// <summary>
        /// Local instances found by SqlDataSourceEnumerator at load; a non-empty value when a copy
        /// button is pressed makes that instance the source.
        /// </summary>
        private ComboBox SqlCombo;
        private Label label11;
        /// <summary>
        /// User ID for the source connection when the source is an Azure server.
        /// </summary>
        private TextBox UserConnection;
        private Label label12;
        private Button DeleteBtn;
        /// <summary>
        /// Chooses the source credentials and the connection string format in Transfer and
        /// TransferToLocal: true uses sa on the SqlCombo instance, false uses UserConnection on the
        /// SourceConnection server. The copy buttons set it when SqlCombo has text, and leaving
        /// SourceConnection clears it.
        /// </summary>
        private bool LocalServer = false;
        private Button ToLocalBtn;
        private List<string> _DatabaseTypes = new List<string>();

        /// <summary>
        /// Filled on the first read only, because the list is empty until then; later reads return
        /// the same six names. Form1_Load shows them in DatabaseSpecCombo.
        /// </summary>
        private List<string> DatabaseTypes
        {
            get
            {
                if (_DatabaseTypes.Count == 0)
                {
                    _DatabaseTypes.Add("Basic");
                    _DatabaseTypes.Add("Business");
                    _DatabaseTypes.Add("Default");
                    _DatabaseTypes.Add("Premium");
                    _DatabaseTypes.Add("Standard");
                    _DatabaseTypes.Add("Web");
                }
                return _DatabaseTypes;
            }
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent creates the controls and wires every event handler, including
        /// Form1_Load, which fills the server and type lists.
        /// </summary>
        public MasterDataMigrateForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container's components are released only on an explicit Dispose, not when this
            // runs from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MasterDataMigrateForm));
            this.label1 = new System.Windows.Forms.Label();
            this.AzureServer = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.Username = new System.Windows.Forms.TextBox();
            this.Password = new System.Windows.Forms.TextBox();
            this.MigrateBtn = new System.Windows.Forms.Button();
            this.DatabaseSpecCombo = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.ConnectionStringBox = new System.Windows.Forms.TextBox();
            this.Encrypted = new System.Windows.Forms.CheckBox();
            this.CertificateCheck = new System.Windows.Forms.CheckBox();
            this.TimeOutBox = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.AzureDatabase = new System.Windows.Forms.TextBox();
            this.CreateRegistryValueCheck = new System.Windows.Forms.CheckBox();
            this.UpdateConnectionStringOnly = new System.Windows.Forms.CheckBox();
            this.Messages = new System.Windows.Forms.TextBox();
            this.MessagesList = new System.Windows.Forms.ListBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.UserConnection = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.SqlCombo = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.database = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.MasteUsername = new System.Windows.Forms.TextBox();
            this.SourceConnection = new System.Windows.Forms.TextBox();
            this.ProgressLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.DeleteBtn = new System.Windows.Forms.Button();
            this.ToLocalBtn = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 61);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(97, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Existing Azure SQL";
            // 
            // AzureServer
            // 
            this.AzureServer.Location = new System.Drawing.Point(117, 111);
            this.AzureServer.Name = "AzureServer";
            this.AzureServer.Size = new System.Drawing.Size(389, 20);
            this.AzureServer.TabIndex = 2;
            this.AzureServer.Text = "zaldavex.database.windows.net";
            this.AzureServer.TextChanged += new System.EventHandler(this.AzureServer_TextChanged);
            this.AzureServer.Leave += new System.EventHandler(this.AzureServer_Leave);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(43, 113);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(68, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Azure Server";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(29, 165);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(82, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "MaterUsername";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(58, 191);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(53, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Password";
            // 
            // Username
            // 
            this.Username.Location = new System.Drawing.Point(117, 215);
            this.Username.Name = "Username";
            this.Username.Size = new System.Drawing.Size(389, 20);
            this.Username.TabIndex = 7;
            // 
            // Password
            // 
            this.Password.Location = new System.Drawing.Point(117, 189);
            this.Password.Name = "Password";
            this.Password.PasswordChar = '*';
            this.Password.Size = new System.Drawing.Size(389, 20);
            this.Password.TabIndex = 8;
            this.Password.Text = "<azure-admin-password>";
            // 
            // MigrateBtn
            // 
            this.MigrateBtn.Location = new System.Drawing.Point(898, 430);
            this.MigrateBtn.Name = "MigrateBtn";
            this.MigrateBtn.Size = new System.Drawing.Size(75, 23);
            this.MigrateBtn.TabIndex = 10;
            this.MigrateBtn.Text = "To Azure";
            this.MigrateBtn.UseVisualStyleBackColor = true;
            this.MigrateBtn.Click += new System.EventHandler(this.MigrateBtn_Click);
            // 
            // DatabaseSpecCombo
            // 
            this.DatabaseSpecCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DatabaseSpecCombo.FormattingEnabled = true;
            this.DatabaseSpecCombo.Location = new System.Drawing.Point(117, 84);
            this.DatabaseSpecCombo.Name = "DatabaseSpecCombo";
            this.DatabaseSpecCombo.Size = new System.Drawing.Size(389, 21);
            this.DatabaseSpecCombo.TabIndex = 13;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(7, 87);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(104, 13);
            this.label6.TabIndex = 12;
            this.label6.Text = "Azure database type";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(22, 243);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(89, 13);
            this.label7.TabIndex = 15;
            this.label7.Text = "Connection string";
            // 
            // ConnectionStringBox
            // 
            this.ConnectionStringBox.Location = new System.Drawing.Point(117, 241);
            this.ConnectionStringBox.Name = "ConnectionStringBox";
            this.ConnectionStringBox.Size = new System.Drawing.Size(389, 20);
            this.ConnectionStringBox.TabIndex = 14;
            this.ConnectionStringBox.TextChanged += new System.EventHandler(this.ConnectionStringBox_TextChanged);
            this.ConnectionStringBox.Leave += new System.EventHandler(this.ConnectionStringBox_Leave);
            // 
            // Encrypted
            // 
            this.Encrypted.AutoSize = true;
            this.Encrypted.Checked = true;
            this.Encrypted.CheckState = System.Windows.Forms.CheckState.Checked;
            this.Encrypted.Location = new System.Drawing.Point(117, 297);
            this.Encrypted.Name = "Encrypted";
            this.Encrypted.Size = new System.Drawing.Size(76, 17);
            this.Encrypted.TabIndex = 16;
            this.Encrypted.Text = "Encryption";
            this.Encrypted.UseVisualStyleBackColor = true;
            // 
            // CertificateCheck
            // 
            this.CertificateCheck.AutoSize = true;
            this.CertificateCheck.Location = new System.Drawing.Point(231, 297);
            this.CertificateCheck.Name = "CertificateCheck";
            this.CertificateCheck.Size = new System.Drawing.Size(73, 17);
            this.CertificateCheck.TabIndex = 17;
            this.CertificateCheck.Text = "Certificate";
            this.CertificateCheck.UseVisualStyleBackColor = true;
            // 
            // TimeOutBox
            // 
            this.TimeOutBox.Location = new System.Drawing.Point(117, 267);
            this.TimeOutBox.Name = "TimeOutBox";
            this.TimeOutBox.Size = new System.Drawing.Size(389, 20);
            this.TimeOutBox.TabIndex = 19;
            this.TimeOutBox.Text = "30";
            this.TimeOutBox.Visible = false;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(66, 269);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(45, 13);
            this.label8.TabIndex = 18;
            this.label8.Text = "Timeout";
            this.label8.Visible = false;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(28, 139);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(83, 13);
            this.label10.TabIndex = 23;
            this.label10.Text = "Azure Database";
            this.label10.Click += new System.EventHandler(this.label10_Click);
            // 
            // AzureDatabase
            // 
            this.AzureDatabase.Location = new System.Drawing.Point(117, 137);
            this.AzureDatabase.Name = "AzureDatabase";
            this.AzureDatabase.ReadOnly = true;
            this.AzureDatabase.Size = new System.Drawing.Size(389, 20);
            this.AzureDatabase.TabIndex = 22;
            this.AzureDatabase.Text = "orderserver";
            this.AzureDatabase.TextChanged += new System.EventHandler(this.AzureDatabase_TextChanged);
            // 
            // CreateRegistryValueCheck
            // 
            this.CreateRegistryValueCheck.AutoSize = true;
            this.CreateRegistryValueCheck.Checked = true;
            this.CreateRegistryValueCheck.CheckState = System.Windows.Forms.CheckState.Checked;
            this.CreateRegistryValueCheck.Location = new System.Drawing.Point(117, 357);
            this.CreateRegistryValueCheck.Name = "CreateRegistryValueCheck";
            this.CreateRegistryValueCheck.Size = new System.Drawing.Size(210, 17);
            this.CreateRegistryValueCheck.TabIndex = 24;
            this.CreateRegistryValueCheck.Text = "Change database location permanently";
            this.CreateRegistryValueCheck.UseVisualStyleBackColor = true;
            // 
            // UpdateConnectionStringOnly
            // 
            this.UpdateConnectionStringOnly.AutoSize = true;
            this.UpdateConnectionStringOnly.Location = new System.Drawing.Point(117, 334);
            this.UpdateConnectionStringOnly.Name = "UpdateConnectionStringOnly";
            this.UpdateConnectionStringOnly.Size = new System.Drawing.Size(185, 17);
            this.UpdateConnectionStringOnly.TabIndex = 27;
            this.UpdateConnectionStringOnly.Text = "Update the connection string only";
            this.UpdateConnectionStringOnly.UseVisualStyleBackColor = true;
            // 
            // Messages
            // 
            this.Messages.Location = new System.Drawing.Point(435, 293);
            this.Messages.Name = "Messages";
            this.Messages.Size = new System.Drawing.Size(71, 20);
            this.Messages.TabIndex = 28;
            this.Messages.Visible = false;
            // 
            // MessagesList
            // 
            this.MessagesList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MessagesList.FormattingEnabled = true;
            this.MessagesList.Location = new System.Drawing.Point(532, 3);
            this.MessagesList.Name = "MessagesList";
            this.MessagesList.ScrollAlwaysVisible = true;
            this.MessagesList.Size = new System.Drawing.Size(434, 413);
            this.MessagesList.TabIndex = 29;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.UserConnection);
            this.panel1.Controls.Add(this.label12);
            this.panel1.Controls.Add(this.SqlCombo);
            this.panel1.Controls.Add(this.label11);
            this.panel1.Controls.Add(this.label9);
            this.panel1.Controls.Add(this.database);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.MasteUsername);
            this.panel1.Controls.Add(this.SourceConnection);
            this.panel1.Controls.Add(this.ProgressLabel);
            this.panel1.Controls.Add(this.progressBar);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.Messages);
            this.panel1.Controls.Add(this.AzureServer);
            this.panel1.Controls.Add(this.UpdateConnectionStringOnly);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.CreateRegistryValueCheck);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label10);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.AzureDatabase);
            this.panel1.Controls.Add(this.TimeOutBox);
            this.panel1.Controls.Add(this.Username);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Controls.Add(this.Password);
            this.panel1.Controls.Add(this.CertificateCheck);
            this.panel1.Controls.Add(this.Encrypted);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.DatabaseSpecCombo);
            this.panel1.Controls.Add(this.ConnectionStringBox);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(523, 413);
            this.panel1.TabIndex = 30;
            // 
            // UserConnection
            // 
            this.UserConnection.Location = new System.Drawing.Point(357, 58);
            this.UserConnection.Name = "UserConnection";
            this.UserConnection.Size = new System.Drawing.Size(149, 20);
            this.UserConnection.TabIndex = 39;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(322, 61);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(29, 13);
            this.label12.TabIndex = 38;
            this.label12.Text = "User";
            // 
            // SqlCombo
            // 
            this.SqlCombo.FormattingEnabled = true;
            this.SqlCombo.Location = new System.Drawing.Point(117, 18);
            this.SqlCombo.Name = "SqlCombo";
            this.SqlCombo.Size = new System.Drawing.Size(176, 21);
            this.SqlCombo.TabIndex = 37;
            this.SqlCombo.SelectionChangeCommitted += new System.EventHandler(this.SqlCombo_SelectionChangeCommitted);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(73, 22);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(38, 13);
            this.label11.TabIndex = 36;
            this.label11.Text = "Server";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(299, 22);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(53, 13);
            this.label9.TabIndex = 34;
            this.label9.Text = "Database";
            // 
            // database
            // 
            this.database.FormattingEnabled = true;
            this.database.Location = new System.Drawing.Point(357, 18);
            this.database.Name = "database";
            this.database.Size = new System.Drawing.Size(149, 21);
            this.database.TabIndex = 35;
            this.database.SelectedIndexChanged += new System.EventHandler(this.database_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(56, 217);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(55, 13);
            this.label5.TabIndex = 33;
            this.label5.Text = "Username";
            // 
            // MasteUsername
            // 
            this.MasteUsername.Location = new System.Drawing.Point(117, 163);
            this.MasteUsername.Name = "MasteUsername";
            this.MasteUsername.ReadOnly = true;
            this.MasteUsername.Size = new System.Drawing.Size(389, 20);
            this.MasteUsername.TabIndex = 32;
            this.MasteUsername.Text = "arionserver";
            // 
            // SourceConnection
            // 
            this.SourceConnection.Location = new System.Drawing.Point(117, 58);
            this.SourceConnection.Name = "SourceConnection";
            this.SourceConnection.Size = new System.Drawing.Size(176, 20);
            this.SourceConnection.TabIndex = 31;
            this.SourceConnection.TextChanged += new System.EventHandler(this.SourceConnection_TextChanged);
            this.SourceConnection.Leave += new System.EventHandler(this.SourceConnection_Leave);
            // 
            // ProgressLabel
            // 
            this.ProgressLabel.Location = new System.Drawing.Point(26, 380);
            this.ProgressLabel.Name = "ProgressLabel";
            this.ProgressLabel.Size = new System.Drawing.Size(84, 20);
            this.ProgressLabel.TabIndex = 30;
            this.ProgressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(116, 380);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(390, 23);
            this.progressBar.TabIndex = 29;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 54.64037F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 45.35963F));
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.MessagesList, 1, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(4, 5);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(969, 419);
            this.tableLayoutPanel1.TabIndex = 31;
            // 
            // DeleteBtn
            // 
            this.DeleteBtn.Location = new System.Drawing.Point(817, 430);
            this.DeleteBtn.Name = "DeleteBtn";
            this.DeleteBtn.Size = new System.Drawing.Size(75, 23);
            this.DeleteBtn.TabIndex = 32;
            this.DeleteBtn.Text = "Drop user";
            this.DeleteBtn.UseVisualStyleBackColor = true;
            this.DeleteBtn.Click += new System.EventHandler(this.DeleteBtn_Click);
            // 
            // ToLocalBtn
            // 
            this.ToLocalBtn.Location = new System.Drawing.Point(736, 430);
            this.ToLocalBtn.Name = "ToLocalBtn";
            this.ToLocalBtn.Size = new System.Drawing.Size(75, 23);
            this.ToLocalBtn.TabIndex = 33;
            this.ToLocalBtn.Text = "To Local";
            this.ToLocalBtn.UseVisualStyleBackColor = true;
            this.ToLocalBtn.Click += new System.EventHandler(this.ToLocalBtn_Click);
            // 
            // MasterDataMigrateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(985, 462);
            this.Controls.Add(this.ToLocalBtn);
            this.Controls.Add(this.DeleteBtn);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.MigrateBtn);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MasterDataMigrateForm";
            this.Text = "Migrate local SQL to Azure";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
        private delegate void TransferHandle(string exportFile, DacServices importDac, DacAzureDatabaseSpecification azureSpec);
        /// <summary>
        /// These delegates wrap form methods passed to Control.Invoke, so the worker threads run
        /// them on the UI thread and wait for them to finish.
        /// </summary>
        private delegate void WriteRegistryValuesHandle();
        private delegate void AddMessageHandler(string message);
        private delegate void InitProgressBarHandler(int maximum, string progressBarLabel);

        /// <summary>
        /// Wraps a name in square brackets and doubles each closing bracket inside it, so the name
        /// stays one identifier in built T-SQL: a]b becomes [a]]b], and null becomes []. The DDL in
        /// CreateAcount, DropTables and DropTablesFrom uses it because names cannot be parameters
        /// there.
        /// </summary>
        internal static string QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private void MigrateBtn_Click(object sender, System.EventArgs e)
        {
            // The buttons are disabled while a copy thread runs; after a copy, WriteRegistryValues
            // restores ControlBox.
            MigrateBtn.Enabled = false;
            DeleteBtn.Enabled = false;
            // The close box is disabled during the copy. WriteRegistryValues enables it again when
            // the copy ends, and the end of this method does when nothing is copied.
            ControlBox = false;


            ConnectionStringBox.Text = string.Format("Data Source=tcp:{0},1433;Initial Catalog={2};User ID={1};Password=<azure-user-password>;Connect Timeout=360;Encrypt=True;TrustServerCertificate=False", AzureServer.Text, Username.Text, AzureDatabase.Text);
            // The second assignment replaces the first, so the target connects to the server name
            // as typed, with Connect Timeout 150 and encryption on. Transfer opens this text and
            // WriteRegistryNewValues stores it.
            ConnectionStringBox.Text = string.Format("Data Source={0};Initial Catalog={2};Integrated Security=False;User ID={1};Password=<azure-user-password>;Connect Timeout=150;Encrypt=True;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False", AzureServer.Text, Username.Text, AzureDatabase.Text);

            // A local instance picked in SqlCombo wins over a typed Azure source: its name is
            // copied into SourceConnection, and LocalServer makes Transfer use the sa credentials.
            if (!string.IsNullOrEmpty(SqlCombo.Text))
            {
                SourceConnection.Text = SqlCombo.Text;
                LocalServer = true;
            }

            // With UpdateConnectionStringOnly checked, only the box above changes: no account is
            // created and nothing is copied.
            if (!UpdateConnectionStringOnly.Checked)
            {

                // The copy starts only once the login, user, schema and role exist, because the
                // target connection logs in as that user. Returning here leaves the buttons and
                // close box disabled for the worker thread to deal with.
                if (CreateAcount())
                {

                    Thread MyThread = new Thread(Transfer);
                    MyThread.Start();
                    return;
                }


            }

            // Reached when nothing is copied, either because only the string was updated or
            // because CreateAcount failed.
            MigrateBtn.Enabled = true;
            DeleteBtn.Enabled = true;
            ControlBox = true;
        }

        /// <summary>
        /// For the name in Username, creates a server login in master, and in the chosen database a
        /// schema db_&lt;name&gt;, a user with that default schema, and a role &lt;name&gt;_owner
        /// owned by the user and granted ALL; then the user joins the role and gets the schema.
        /// Example: shop gives login [shop], schema [db_shop] and role [shop_owner]. Returns false
        /// with a message when the login exists or any statement throws; statements already run
        /// stay in place, since no transaction wraps them.
        /// </summary>
        private bool CreateAcount()
        {

            try
            {


                string acount = Username.Text;
                string Server = AzureServer.Text;
                string UserName = MasteUsername.Text;
                string ConnectDatabase = AzureDatabase.Text;


                // Both strings use the admin login from MasteUsername: the first on master, where
                // logins live, the second on the target database, where the schema, user and role
                // are made.
                string ServerConnectionString = string.Format("Data Source=tcp:{0},1433;Initial Catalog=master;User ID={1};Password=<azure-admin-password>;Connect Timeout=30;Encrypt=True;TrustServerCertificate=False", Server, UserName);
                string DatabaseConnectionString = string.Format("Data Source=tcp:{0},1433;Initial Catalog={2};User ID={1};Password=<azure-admin-password>;Connect Timeout=30;Encrypt=True;TrustServerCertificate=False", Server, UserName, ConnectDatabase);


                // The using blocks close both connections also when the login exists or a
                // statement throws.
                using (SqlConnection serverConnection = new SqlConnection(ServerConnectionString))
                using (SqlConnection database = new SqlConnection(DatabaseConnectionString))
                {


                    serverConnection.Open();
                    database.Open();

                    SqlCommand cmdnew = serverConnection.CreateCommand();

                    // The name goes in as a parameter; a count above zero stops before any DDL
                    // runs.
                    cmdnew.CommandText = "SELECT count(*) from master.sys.sql_logins where name = @name";
                    cmdnew.Parameters.AddWithValue("@name", acount);
                    int rows = (int)cmdnew.ExecuteScalar();

                    if (rows != 0)
                    {

                        MessageBox.Show(string.Format("User : {0}  Already exist", acount));
                        return false;
                    }


                    {
                        {
                            // The login is made on the master connection, and the user below can
                            // only be created FOR LOGIN after this succeeds.
                            string addlogin = string.Format("CREATE LOGIN {0} WITH PASSWORD = '<azure-user-password>'", QuoteName(acount));
                            SqlCommand cmd = serverConnection.CreateCommand();

                            cmd.CommandText = addlogin;
                            cmd.ExecuteNonQuery();
                        }


                        {
                            // The schema is made before the user so that it can become the user's
                            // default schema two steps later.
                            string addLSchema = string.Format("CREATE SCHEMA {0}", QuoteName("db_" + acount));
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = addLSchema;
                            cmd.ExecuteNonQuery();
                        }


                        {
                            string addUser = string.Format("CREATE USER {0} FOR LOGIN {0}", QuoteName(acount));
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = addUser;
                            cmd.ExecuteNonQuery();
                        }

                        {
                            string addUser = string.Format("ALTER USER {0} WITH DEFAULT_SCHEMA = {1}", QuoteName(acount), QuoteName("db_" + acount));
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = addUser;
                            cmd.ExecuteNonQuery();
                        }


                        {
                            // CREATE ROLE r AUTHORIZATION u makes u the owner, so the user must
                            // exist first; format argument 1 is the role and 0 the owner.
                            string addRole = string.Format("CREATE ROLE {1} AUTHORIZATION {0}", QuoteName(acount), QuoteName(acount + "_owner"));
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = addRole;
                            cmd.ExecuteNonQuery();


                        }


                        {
                            // The permissions go to the role, not the user, and reach the user
                            // through the membership added next.
                            string grantRole = string.Format("GRANT ALL  TO {0}", QuoteName(acount + "_owner"));
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = grantRole;
                            cmd.ExecuteNonQuery();


                        }


                        {
                            // sp_addrolemember takes the names as values, so they are parameters
                            // here rather than quoted identifiers.
                            string addRoleMember = "EXEC sp_addrolemember @role, @member";
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = addRoleMember;
                            cmd.Parameters.AddWithValue("@role", acount + "_owner");
                            cmd.Parameters.AddWithValue("@member", acount);
                            cmd.ExecuteNonQuery();


                        }

                        {
                            // Hands db_<name> to the new user; DropTables depends on this when it
                            // drops the schema before the user.
                            string authorization = string.Format("ALTER AUTHORIZATION ON SCHEMA::{1} TO {0}", QuoteName(acount), QuoteName("db_" + acount));
                            SqlCommand cmd = database.CreateCommand();

                            cmd.CommandText = authorization;
                            cmd.ExecuteNonQuery();


                        }



                    }



                    return true;
                }

            }
            catch (Exception ex)
            {

                // Every failure lands here, including a wrong admin password or a schema or role
                // left by an earlier run, and MigrateBtn_Click then re-enables the buttons.
                MessageBox.Show(ex.Message, "Error");
                return false;
            }

        }

        /// <summary>
        /// Copies every table of the source into the target named in ConnectionStringBox, on the
        /// worker thread started by MigrateBtn_Click. A table that fails is logged and counted and
        /// the loop goes on; the run ends by invoking WriteRegistryValues on the UI thread.
        /// </summary>
        public void Transfer()
        {

            string SourceConnectionString;

            string SourcePassword;
            // LocalServer, set on the UI thread before this thread starts, picks both the password
            // and the string format below.
            if (LocalServer) SourcePassword = "<local-sa-password>";
            else SourcePassword = "<azure-user-password>";

            if (!LocalServer)
            {
                // User ID is argument 1, the text of UserConnection, and TrustServerCertificate is
                // False from argument 5.
                SourceConnectionString = string.Format("Data Source={0};Initial Catalog={2};User ID={1};Password={3};Connect Timeout=360;Encrypt=True;TrustServerCertificate={5}", SourceConnection.Text, UserConnection.Text, AzureDatabase.Text, SourcePassword, "sa", false);
            }
            else
            {
                // For a local source User ID is argument 4, sa, and string.Format ignores
                // arguments 1 and 5. Initial Catalog is AzureDatabase, which
                // database_SelectedIndexChanged keeps equal to the chosen local database.
                SourceConnectionString = string.Format("Data Source={0};Initial Catalog={2};User ID={4};Password={3}", SourceConnection.Text, UserConnection.Text, AzureDatabase.Text, SourcePassword, "sa", true);
            }

            // The target is the string MigrateBtn_Click just wrote, logging in as the user
            // CreateAcount created.
            SqlConnection source = new SqlConnection(SourceConnectionString);
            SqlConnection target = new SqlConnection(ConnectionStringBox.Text);

            // A source or target that cannot be opened, or a statement outside the table loop
            // that fails, ends the run in the catch below with its message, and the close box
            // comes back. The connections are closed either way.
            try
            {
                source.Open();

                target.Open();


                SqlCommand cmdnew = source.CreateCommand();

                // Inserts a row into the source's UsedIDs and reads back the identity it got; this
                // row is written to the source, not the target.
                cmdnew.CommandText = "INSERT INTO UsedIDs (Auxiliary) VALUES (1) SELECT @@IDENTITY AS NewID";
                // @@IDENTITY comes back as a decimal, so it is converted rather than unboxed as
                // int; a null result or a missing UsedIDs table throws and ends the run in the
                // outer catch.
                int IdStart = (int)Convert.ChangeType(cmdnew.ExecuteScalar(), typeof(int));
                IdStart = IdStart + 1;

                // The target's UsedIDs is created with its identity seeded one past the source's
                // last value, so ids drawn on the target continue the source's sequence: a new
                // source id of 500 seeds the target at 501. No rows are copied into it.
                string sql = string.Format("CREATE TABLE [UsedIDs](" +
                "	[SourceID] [int] IDENTITY({0},1) NOT NULL," +
                    "[Auxiliary] [int] NULL" +
                    ")", IdStart);

                // The Columns collection has one row for each column of each table, and
                // IndexColumns one row for each indexed column.
                DataTable dtTables = source.GetSchema("Tables");
                DataTable dtColumns = source.GetSchema("Columns");
                DataTable dtIndexes = source.GetSchema("IndexColumns");


                DataBase ImportDatabase = new DataBase();

                // Builds the model one column row at a time: GetTable and GetColumn are called
                // with true for each row, and the column returned then gets its length and type.
                foreach (DataRow dr in dtColumns.Rows)
                {

                    string datatype = dr["DATA_TYPE"] as string;
                    if (datatype != null)
                        datatype = datatype.ToLower();

                    Column col = ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true);


                    // Columns that are not character types have no octet length, so they keep
                    // whatever Length the model gives them.
                    if (!(dr["CHARACTER_OCTET_LENGTH"] is DBNull))
                    {
                        col.Length = (int)dr["CHARACTER_OCTET_LENGTH"];
                    }

                    // CHARACTER_OCTET_LENGTH counts bytes, and nvarchar takes two per character:
                    // nvarchar(50) reports 100 and is halved back to 50. This runs before varchar
                    // is renamed below, so varchar(50), at one byte per character, keeps 50 and
                    // becomes nvarchar(50).
                    if (datatype == "nvarchar")
                        col.Length = col.Length / 2;

                    // varchar and text are widened to their Unicode types on the target; other
                    // type names pass through lower-cased.
                    if (datatype == "varchar")
                        datatype = "nvarchar";

                    if (datatype == "text")
                        datatype = "ntext";

                    col.DataType = datatype;

                }





                // Rows with a KeyType of 56 mark the column IsPromaryKey and add it to the key
                // named by INDEX_NAME on its table, in the order the rows arrive; other index rows
                // are ignored.
                foreach (DataRow dr in dtIndexes.Rows)
                {
                    if (dr["KeyType"] is DBNull == false)
                    {
                        if (Convert.ToInt32(dr["KeyType"]) == 56)
                        {
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true).IsPromaryKey = true;
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetPrimaryKey(dr["INDEX_NAME"] as string, true).Columns.Add(ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true));
                        }
                    }
                }


                // Counts the tables that failed, as in TransferFromTo, so the final message can say
                // whether there were errors.
                int Errors = 0;
                // Each table has its own try, so one failing CREATE or copy is logged and counted
                // while the others still run.
                foreach (Table tab in ImportDatabase.Tables)
                {

                    try
                    {

                        // database_firewall_rules is never created or copied.
                        if (tab.Name.ToLower() == "database_firewall_rules".ToLower())
                            continue;

                        // 120 seconds for the CREATE; the read below uses a new command with the
                        // default timeout of 30 seconds.
                        SqlCommand cmd = target.CreateCommand();
                        cmd.CommandTimeout = 120;   //2 minute
                        // UsedIDs gets the seeded script built above instead of its model script,
                        // and no log line.
                        if (tab.Name.ToLower() == "UsedIDs".ToLower())                    
                            cmd.CommandText = sql;
                        else
                            cmd.CommandText = tab.CreateTableSQLScript;

                        if(tab.Name.ToLower() != "UsedIDs".ToLower())
                            AddMessage("Create table : " + tab.Name);

                        cmd.ExecuteNonQuery();

                        if (tab.Name.ToLower() != "UsedIDs".ToLower())
                        {
                            AddMessage("Copy table : " + tab.Name);

                            // The whole table is read into memory first, so the row count is known
                            // for the progress bar before the copy starts.
                            cmd = source.CreateCommand();
                            cmd.CommandText = tab.RetrieveDataScript;

                            SqlDataReader dr = cmd.ExecuteReader();
                            DataTable dt = new DataTable();
                            dt.Load(dr);
                            dr.Close();

                            // Invoke blocks until the UI thread has reset the bar for this table.
                            this.Invoke(new InitProgressBarHandler(InitProgressBar), new object[] { dt.Rows.Count, "Copy table : " + tab.Name });

                            // No ColumnMappings are set, so SqlBulkCopy maps columns by position
                            // and the created table has to keep the source's column order.
                            SqlBulkCopy bulkCopy = new SqlBulkCopy(target);

                            bulkCopy.SqlRowsCopied += new SqlRowsCopiedEventHandler(SqlBulkCopy_SqlRowsCopied);
                            bulkCopy.BulkCopyTimeout = 120;   //2 minute
                            // SqlRowsCopied fires after every 100 rows and rows are sent in
                            // batches of 2000; a table of 250 rows raises the event at 100 and
                            // 200.
                            bulkCopy.NotifyAfter = 100;

                            bulkCopy.BatchSize = 2000;

                            bulkCopy.DestinationTableName = tab.Name;

                            bulkCopy.WriteToServer(dt);

                            // The handler is detached before the next table gets a new
                            // SqlBulkCopy.
                            bulkCopy.SqlRowsCopied -= new SqlRowsCopiedEventHandler(SqlBulkCopy_SqlRowsCopied);


                        }



                    }
                    catch (Exception ex)
                    {

                        AddMessage("Error transfer table : " + tab.Name + " : " + ex.Message);
                        Errors++;
                    }



                }




                if (Errors > 0)
                    AddMessage("Data migration completed with errors");
                else
                    AddMessage("Data migration completed");

           

                // Runs on the UI thread and returns once the registry step and ControlBox are
                // done.
                this.Invoke(new WriteRegistryValuesHandle(WriteRegistryValues));
            }
            catch (Exception ex)
            {
                // Reached when a connection fails to open, the UsedIDs step throws or schema
                // reading fails; no registry value is written then.
                AddMessage("Error : " + ex.Message);
                this.Invoke(new MethodInvoker(delegate { ControlBox = true; }));
            }
            finally
            {
                source.Close();
                target.Close();
            }


        }







        /// <summary>
        /// Drops each table in the database of the given connection string except
        /// database_firewall_rules, logging each name. TransferToLocal uses it to empty the local
        /// target before the copy. The first DROP that fails throws out of the loop, leaving the
        /// other tables, and the exception goes to the caller; the connection is closed either way.
        /// </summary>
        private void DropTablesFrom(string targetConnectionString)
        {




            SqlConnection target = new SqlConnection(targetConnectionString);
            try
            {
                target.Open();

            

                DataTable dtTables = target.GetSchema("Tables");
                DataTable dtColumns = target.GetSchema("Columns");
                DataTable dtIndexes = target.GetSchema("IndexColumns");


                // The model is built as in Transfer, but only the table names are read below, for
                // the drops.
                DataBase ImportDatabase = new DataBase();

                foreach (DataRow dr in dtColumns.Rows)
                {

                    string datatype = dr["DATA_TYPE"] as string;
                    if (datatype != null)
                        datatype = datatype.ToLower();

                


                    Column col = ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true);


                    if (!(dr["CHARACTER_OCTET_LENGTH"] is DBNull))
                    {
                        col.Length = (int)dr["CHARACTER_OCTET_LENGTH"];
                    }

               

                    if (datatype == "varchar")
                        datatype = "nvarchar";

                    if (datatype == "text")
                        datatype = "ntext";

                    col.DataType = datatype;

                }





                foreach (DataRow dr in dtIndexes.Rows)
                {
                    if (dr["KeyType"] is DBNull == false)
                    {
                        if (Convert.ToInt32(dr["KeyType"]) == 56)
                        {
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true).IsPromaryKey = true;
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetPrimaryKey(dr["INDEX_NAME"] as string, true).Columns.Add(ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true));
                        }
                    }
                }


                // Tables are dropped in the model's order; a table still referenced by a foreign
                // key from one not yet dropped fails its DROP and stops the loop.
                foreach (Table tab in ImportDatabase.Tables)
                {
                    if (tab.Name.ToLower() == "database_firewall_rules".ToLower())
                        continue;
                    SqlCommand cmd = target.CreateCommand();
                    cmd.CommandTimeout = 120;   //2 minute
                    cmd.CommandText = string.Format("DROP TABLE {0}", QuoteName(tab.Name));
                    AddMessage("Delete table : " + tab.Name);
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                target.Close();
            }
        }

        /// <summary>
        /// Copies the source, the Azure server unless a local instance is picked, into the local
        /// instance typed at ToLocalBtn_Click's prompt, on a worker thread.
        /// </summary>
        public void TransferToLocal()
        {

            string SourceConnectionString;

            string SourcePassword;
            // As in Transfer, LocalServer picks the password and the string format.
            if (LocalServer) SourcePassword = "<local-sa-password>";
            else SourcePassword = "<azure-user-password>";

            if (!LocalServer)
            {
                // As in Transfer, User ID here is argument 1, the text of UserConnection.
                SourceConnectionString = string.Format("Data Source={0};Initial Catalog={2};User ID={1};Password={3};Connect Timeout=360;Encrypt=True;TrustServerCertificate={5}", 
                    SourceConnection.Text, UserConnection.Text, AzureDatabase.Text, SourcePassword, "sa", false);
            }
            else
            {
                // For a local source User ID is argument 4, sa; arguments 1 and 5 are ignored.
                SourceConnectionString = string.Format("Data Source={0};Initial Catalog={2};User ID={4};Password={3}", 
                    SourceConnection.Text, UserConnection.Text, AzureDatabase.Text, SourcePassword, "sa", true);
            }


            SqlConnection src = new SqlConnection(SourceConnectionString);

            // The target is the local sa string that ToLocalBtn_Click wrote last.
            string target = ConnectionStringBox.Text;

            // The source is opened before the local tables are dropped, so a source that cannot be
            // reached leaves them in place. It is closed again at once, and TransferFromTo takes the
            // pooled connection. A failure ends the run here with its message, as in Transfer.
            try
            {
                src.Open();
                src.Close();

                DropTablesFrom(target);

                TransferFromTo(SourceConnectionString, target);
            }
            catch (Exception ex)
            {
                // Also catches errors from DropTablesFrom, which stop the run before any copy, and
                // from TransferFromTo outside its per-table loop.
                AddMessage("Error : " + ex.Message);
                this.Invoke(new MethodInvoker(delegate { ControlBox = true; }));
            }
        }

        /// <summary>
        /// Does what Transfer does on explicit connection strings, but with no catch around the
        /// whole run: a failure to open, in the UsedIDs step or in schema reading goes up to
        /// TransferToLocal. It adds a renumbering step for OrgSource after its copy.
        /// </summary>
        private void TransferFromTo(string sourceConnectionString, string targetConnectionString)
        {

            



            SqlConnection source = new SqlConnection(sourceConnectionString);
            SqlConnection target = new SqlConnection(targetConnectionString);

            try
            {
                source.Open();

                target.Open();


                // As in Transfer, this inserts into the source's UsedIDs to find the seed for the
                // target's table.
                SqlCommand cmdnew = source.CreateCommand();

                cmdnew.CommandText = "INSERT INTO UsedIDs (Auxiliary) VALUES (1) SELECT @@IDENTITY AS NewID";
                int IdStart = (int)Convert.ChangeType(cmdnew.ExecuteScalar(), typeof(int));
                IdStart = IdStart + 1;

                string sql = string.Format("CREATE TABLE [UsedIDs](" +
                "	[SourceID] [int] IDENTITY({0},1) NOT NULL," +
                    "[Auxiliary] [int] NULL" +
                    ")", IdStart);

                DataTable dtTables = source.GetSchema("Tables");
                DataTable dtColumns = source.GetSchema("Columns");
                DataTable dtIndexes = source.GetSchema("IndexColumns");


                DataBase ImportDatabase = new DataBase();

                foreach (DataRow dr in dtColumns.Rows)
                {

                    string datatype = dr["DATA_TYPE"] as string;
                    if (datatype != null)
                        datatype = datatype.ToLower();

                    Column col = ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true);


                    if (!(dr["CHARACTER_OCTET_LENGTH"] is DBNull))
                    {
                        col.Length = (int)dr["CHARACTER_OCTET_LENGTH"];
                    }



                    // Same halving as in Transfer: nvarchar(50) reports 100 octets and is set back
                    // to 50.
                    if (datatype == "nvarchar")
                        col.Length = col.Length / 2;

                    if (datatype == "varchar")
                        datatype = "nvarchar";

                    if (datatype == "text")
                        datatype = "ntext";

                    col.DataType = datatype;

                }





                foreach (DataRow dr in dtIndexes.Rows)
                {
                    if (dr["KeyType"] is DBNull == false)
                    {
                        if (Convert.ToInt32(dr["KeyType"]) == 56)
                        {
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true).IsPromaryKey = true;
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetPrimaryKey(dr["INDEX_NAME"] as string, true).Columns.Add(ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true));
                        }
                    }
                }

                int Errors = 0;
                foreach (Table tab in ImportDatabase.Tables)
                {

                    try
                    {

                        if (tab.Name.ToLower() == "database_firewall_rules".ToLower())
                            continue;

                        SqlCommand cmd = target.CreateCommand();
                        cmd.CommandTimeout = 120;   //2 minute
                    
                        // UsedIDs gets the seeded script built above, as in Transfer, and no rows
                        // are copied into it.
                        if (tab.Name.ToLower() == "UsedIDs".ToLower())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                            continue;
                        }

                        AddMessage("Create table : " + tab.Name);
                        cmd.CommandText = tab.CreateTableSQLScript;
                        cmd.ExecuteNonQuery();
                        
                        AddMessage("Copy table : " + tab.Name);

                        cmd = source.CreateCommand();
                        cmd.CommandText = tab.RetrieveDataScript;

                        SqlDataReader dr = cmd.ExecuteReader();
                        DataTable dt = new DataTable();
                        dt.Load(dr);
                        dr.Close();

                        this.Invoke(new InitProgressBarHandler(InitProgressBar), new object[] { dt.Rows.Count, "Copy table : " + tab.Name });

                        SqlBulkCopy bulkCopy = new SqlBulkCopy(target);

                        bulkCopy.SqlRowsCopied += new SqlRowsCopiedEventHandler(SqlBulkCopy_SqlRowsCopied);
                        bulkCopy.BulkCopyTimeout = 120;   //2 minute
                        bulkCopy.NotifyAfter = 100;

                        bulkCopy.BatchSize = 2000;

                        bulkCopy.DestinationTableName = tab.Name;

                        bulkCopy.WriteToServer(dt);

                        bulkCopy.SqlRowsCopied -= new SqlRowsCopiedEventHandler(SqlBulkCopy_SqlRowsCopied);

                        // After OrgSource is bulk-copied, the batch below rebuilds it on the
                        // target so that IntOid runs 1, 2, 3 in the order of the copied IntOid
                        // values: rows with 5, 9 and 12 get 1, 2 and 3. The name match ignores
                        // case.
                        if (tab.Name.ToLower() == "Orgsource".ToLower())
                        {
                            // Drops a leftover OrgSource1, drops the key constraint if present,
                            // renames the copied table to OrgSource1, creates a fresh OrgSource
                            // keyed on SourceID and inserts the rows ordered by the old IntOid.
                            // The old copy stays as OrgSource1 until the next run. Errors caught
                            // by the outer TRY are discarded by its empty CATCH, so a failed
                            // rebuild is not logged.
                            string renumberOrgSource = @"
                                IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'OrgSource1')
                                BEGIN
                                    PRINT 'drop table OrgSource1'
    	                            drop table OrgSource1
                                END

                                BEGIN TRY  


                                BEGIN TRY  
                                ALTER TABLE [OrgSource] DROP CONSTRAINT [ConstrOrgSources]
                                PRINT 'CONSTRAINT droped'
                                 END TRY  
                                BEGIN CATCH  
                                     PRINT 'CATCH CONSTRAINT drop'
                                END CATCH 

                                exec sp_rename 'OrgSource' , 'OrgSource1' ;
                                PRINT 'RENAME  OrgSource TO OrgSource1'

                                CREATE TABLE OrgSource(
    	                                                        [SourceID] [varchar](32) NOT NULL,
    	                                                        [IntOid] [int] IDENTITY(1,1) NOT NULL,
    	                                                        [SourceName] [varchar](255) NULL,
    	                                                        [FactoryClass] [varchar](32) NULL,
                                                             CONSTRAINT [ConstrOrgSources] PRIMARY KEY CLUSTERED 
                                                            (
    	                                                        [SourceID] ASC
                                                            ));
					
                                PRINT 'Table OrgSource Created' 	

                                INSERT INTO OrgSource
                                                         (SourceID, SourceName, FactoryClass)
                                SELECT        SourceID, SourceName, FactoryClass
                                FROM            OrgSource1
                                ORDER BY IntOid ;

                                PRINT 'Copy Table OrgSource' 	
     
                                END TRY  
                                BEGIN CATCH  
     
                                END CATCH ";

                            cmd = target.CreateCommand();
                            cmd.CommandText = renumberOrgSource;
                            cmd.ExecuteNonQuery();

                        }

                    }
                    catch (Exception ex)
                    {
                        AddMessage("Error transfer table : " + tab.Name + " : " + ex.Message);
                        Errors++;
                    }
                }

                if (Errors > 0)
                    AddMessage("Data migration completed with errors");
                else
                    AddMessage("Data migration completed");

                this.Invoke(new WriteRegistryValuesHandle(WriteRegistryValues));
            }
            finally
            {
                source.Close();
                target.Close();
            }


        }

        /// <summary>
        /// Appends a line to MessagesList and scrolls to it. From a worker thread it re-invokes
        /// itself on the UI thread and blocks until that call has run; on the UI thread it writes
        /// directly.
        /// </summary>
        private void AddMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new AddMessageHandler(AddMessage), new object[] { message });
            }
            else
            {
                int i = MessagesList.Items.Add(message);
                MessagesList.TopIndex = i;
            }
        }

        /// <summary>
        /// Sets the label and resets the bar to 0, with the table's row count as maximum; an empty
        /// table gives Maximum 0.
        /// </summary>
        private void InitProgressBar(int maximum, string progressBarLabel)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new InitProgressBarHandler(InitProgressBar), new object[] { maximum, progressBarLabel });
            }
            else
            {
                ProgressLabel.Text = progressBarLabel;
                if (progressBar != null)
                {
                    progressBar.Maximum = maximum;
                    progressBar.Value = 0;
                }
            }
        }

        /// <summary>
        /// Moves the bar to the running row count from SqlBulkCopy. RowsCopied is a long cast to
        /// int; it stays within Maximum because the maximum is the row count of the same DataTable.
        /// </summary>
        private void SqlBulkCopy_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SqlRowsCopiedEventHandler(SqlBulkCopy_SqlRowsCopied), new object[] { sender, e });
            }
            else
            {
                if (progressBar != null)
                    progressBar.Value = (int)e.RowsCopied;
            }
        }

        /// <summary>
        /// Last step of a copy, invoked on the UI thread. The registry is written only when the box
        /// is checked; an error is shown in a box and ControlBox still comes back.
        /// </summary>
        private void WriteRegistryValues()
        {
            try
            {
                if (CreateRegistryValueCheck.Checked)
                          WriteRegistryNewValues();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error writing registry = " + ex.Message);
            }
            ControlBox = true;
        }

        /// <summary>
        /// Stores ConnectionStringBox, prefixed with sqlnet;, as the connectionstring value of a
        /// subkey named after AzureDatabase, under a fixed key of HKEY_CURRENT_USER opened for
        /// writing. If that key does not exist nothing is written, yet MigrateBtn still turns into
        /// Done. Changes MigrateBtn, so it must run on the UI thread.
        /// </summary>
        private void WriteRegistryNewValues()
        {
            RegistryKey key = Registry.CurrentUser;
            RegistryKey oKey;
            oKey = key.OpenSubKey(@"software\arionsoftware\commerce\database", true);
            if (oKey != null)
            {
                RegistryKey cKey;
                cKey = oKey.CreateSubKey(AzureDatabase.Text);
                if (cKey != null)
                {
                    cKey.SetValue("connectionstring", "sqlnet;" + ConnectionStringBox.Text);
                    cKey.Close();
                }
                oKey.Close();
            }
            MigrateBtn.BackColor = System.Drawing.Color.Green;
            MigrateBtn.ForeColor = System.Drawing.Color.Blue;
            MigrateBtn.Text = "Done";
            ControlBox = true;
        }

        # region Create Databases

        private string ExtractDatabaseBacPac(SqlConnectionStringBuilder expConnection, string appName, bool schemaOnly)
        {
            DacServices containedDb = new DacServices(expConnection.ToString());

            string fileName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\" + this.database.Text + ".bacpac";

            if (schemaOnly)
                containedDb.Extract(fileName, this.database.Text, appName, new Version("1.0.0.0"));
            else
                containedDb.ExportBacpac(fileName, this.database.Text);
            return fileName;
        }

        /// <summary>
        /// True when a connection with these settings opens and closes; otherwise shows the error
        /// and returns false.
        /// </summary>
        private static bool ValidLocalDatabase(SqlConnectionStringBuilder expConnection)
        {
            bool RetCode = true;
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();
            conn.ConnectionString = expConnection.ConnectionString;
            try
            {
                conn.Open();
                conn.Close();
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
                RetCode = false;
            }
            return RetCode;
        }

        /// <summary>
        /// True only when the connection opens; any failure, including bad credentials or an
        /// unreachable server, gives false with no message.
        /// </summary>
        private static bool AzureDatabaseExists(SqlConnectionStringBuilder importConnection)
        {
            bool RetCode = false;
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection();
            conn.ConnectionString = importConnection.ConnectionString;
            try
            {
                conn.Open();
                conn.Close();
                RetCode = true;
            }
            catch (Exception ex)
            {
            }
            return RetCode;
        }

        /// <summary>
        /// The sa login on the instance and database picked on the form.
        /// </summary>
        private SqlConnectionStringBuilder LocalDatabaseConnectionString()
        {
            // Build connection string for the local server
            var expConnection = new SqlConnectionStringBuilder()
            {
                DataSource = SqlCombo.Text,
                InitialCatalog = database.Text,
                UserID = "sa",
                Password = "<local-sa-password>",
                IntegratedSecurity = false
            };
            return expConnection;
        }

        /// <summary>
        /// Unlike the strings built in the button handlers, this takes the password, encryption and
        /// certificate settings from the form's boxes.
        /// </summary>
        private SqlConnectionStringBuilder AzureDatabaseConnectionString()
        {
            // Build connection string for Azure
            var importConnection = new SqlConnectionStringBuilder()
            {
                DataSource = AzureServer.Text,
                InitialCatalog = AzureDatabase.Text,
                UserID = Username.Text,
                Password = Password.Text,
                Encrypt = Encrypted.Checked,
                TrustServerCertificate = CertificateCheck.Checked
            };

            int timeout = 0;
            // A TimeOutBox value that does not parse leaves timeout at 0, and a ConnectTimeout of
            // 0 makes SqlConnection wait without limit; the designer default is 30.
            Int32.TryParse(TimeOutBox.Text, out timeout);

            importConnection.ConnectTimeout = timeout;
            return importConnection;
        }

        /// <summary>
        /// Progress events may come from another thread; this re-invokes itself on the UI thread,
        /// then shows the message in the hidden box and appends it to the list.
        /// </summary>
        private void ImportDac_ProgressChanged(object sender, DacProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler<DacProgressEventArgs>(ImportDac_ProgressChanged), new object[] { sender, e });
            }
            else
            {
                Messages.Text = e.Message;
                int i = MessagesList.Items.Add(e.Message);
                MessagesList.SelectedIndex = i;
            }
        }

        /// <summary>
        /// Error messages are shown in a box first, on whatever thread raised the event; the
        /// message is then marshalled to the UI thread as progress is. MessageType is compared by
        /// its name.
        /// </summary>
        private void ImportDac_Message2(object sender, DacMessageEventArgs e)
        {

            if (e.Message.MessageType.ToString().ToLower() == "error")
                MessageBox.Show(e.Message.ToString());

            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler<DacMessageEventArgs>(ImportDac_Message2), new object[] { sender, e });
            }
            else
            {

                Messages.Text = e.Message.ToString();
                int i = MessagesList.Items.Add(e.Message);
                MessagesList.SelectedIndex = i;

            }
        }

        #endregion

        #region SQL Server Info

        /// <summary>
        /// Lists database names on a server through the sa login and the Databases schema
        /// collection. Any failure returns an empty list with no message, so an unreachable server
        /// just leaves the database box empty.
        /// </summary>
        private List<string> GetServerDatabases(string SelectedServer)
        {
            List<string> RetCode = new List<string>();

            SqlConnectionStringBuilder userConnection = new SqlConnectionStringBuilder()
            {
                DataSource = SelectedServer,
                UserID = "sa",
                Password = "<local-sa-password>",
                IntegratedSecurity = false
            };

            SqlConnection conn = new SqlConnection(userConnection.ToString());

            try
            {
                conn.Open();

                DataTable tables = conn.GetSchema("Databases");
                conn.Close();
                foreach (DataRow row in tables.Rows)
                {
                    string dbname = row["database_name"].ToString();
                    RetCode.Add(dbname);
                }
            }
            catch(Exception ex)
            {

            }

                
            return RetCode;


        }


        /// <summary>
        /// Asks SqlDataSourceEnumerator for the instances that answer on the network; the call
        /// blocks until the search ends.
        /// </summary>
        private List<string> SqlInfo()
        {
            System.Data.DataTable table = SqlDataSourceEnumerator.Instance.GetDataSources();
            return GetSqlInstances(table);

        }




        /// <summary>
        /// Joins server and instance with a backslash. A default instance has an empty
        /// InstanceName, so the text ends in a backslash, which is then removed: HOST with no
        /// instance gives HOST, and HOST with SQLEXPRESS gives HOST\SQLEXPRESS.
        /// </summary>
        private List<string> GetSqlInstances(DataTable table)
        {
            List<string> RetCode = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                string ServerAndInstance = (row["ServerName"] as string) + "\\" + row["InstanceName"].ToString();
                if (ServerAndInstance.LastIndexOf("\\") == ServerAndInstance.Length - 1)
                {
                    ServerAndInstance = ServerAndInstance.Replace("\\", "");
                }
                RetCode.Add(ServerAndInstance);
                Console.WriteLine();
            }
            return RetCode;
        }

        /// <summary>
        /// Checks the SQLBrowser service on each machine in turn with one ServiceController,
        /// changing MachineName for each. Paused is continued, Stopped is started, and the two
        /// pending states for pause and stop wait five seconds and then try Start. An error on one
        /// machine is printed and the loop goes on.
        /// </summary>
        void StartSqlBrowserService(List<string> activeMachines)
        {
            ServiceController scBrowser = new ServiceController();
            scBrowser.ServiceName = "SQLBrowser";
            foreach (string sMachineName in activeMachines)
            {
                try
                {
                    scBrowser.MachineName = sMachineName;
                    // The status is matched by the name of its enum value as text.
                    switch (scBrowser.Status.ToString())
                    {
                        case "ContinuePending":
                            Console.WriteLine("Service is attempting to continue.");
                            break;
                        case "Paused":
                            Console.WriteLine("Service is paused.");
                            Console.WriteLine("Attempting to continue the service.");
                            scBrowser.Continue();
                            break;
                        case "PausePending":
                            Console.WriteLine("Service is pausing.");
                            System.Threading.Thread.Sleep(5000);

                            try
                            {
                                Console.WriteLine("Attempting to continue the service.");
                                scBrowser.Start();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }

                            break;
                        case "Running":
                            Console.WriteLine("Service is already running.");
                            break;
                        case "StartPending":
                            Console.WriteLine("Service is starting.");
                            break;
                        case "Stopped":
                            Console.WriteLine("Service is stopped.");
                            Console.WriteLine("Attempting to start service.");
                            scBrowser.Start();
                            break;
                        case "StopPending":
                            Console.WriteLine("Service is stopping.");
                            System.Threading.Thread.Sleep(5000);

                            try
                            {
                                Console.WriteLine("Attempting to restart service.");
                                scBrowser.Start();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                            break;
                    }

                }

                catch (Exception e) { Console.WriteLine(e.Message); }
            }

        }
        # endregion

        /// <summary>
        /// Runs before the form is first shown: fills SqlCombo from the network search, which can
        /// take a while, then the type list with Basic selected.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {




            foreach (string srv in SqlInfo())
            {
                SqlCombo.Items.Add(srv);
            }

            foreach (string dbtype in DatabaseTypes)
            {
                int i = DatabaseSpecCombo.Items.Add(dbtype);
                // The match ignores case, so Basic is selected whatever the list's casing.
                if (dbtype.ToLower() == "basic")
                {
                    DatabaseSpecCombo.SelectedIndex = i;
                }

            }

        }

        /// <summary>
        /// Walks the WinNT provider: its children are the domains and workgroups, and theirs are
        /// the objects in each, of which only those with schema class Computer are kept. Returns
        /// names only.
        /// </summary>
        public List<string> ActiveMachinesInNetwork()
        {
            List<string> ReturnString = new List<string>();
            using (DirectoryEntry root = new DirectoryEntry("WinNT:"))
            {
                foreach (DirectoryEntry entry in root.Children)
                { // entry.Name is the current context

                    foreach (DirectoryEntry entr in entry.Children)
                    { // computers, users, printers and more in this context, hence the schema class check below

                        if (entr.SchemaClassName.ToLower() == "Computer".ToLower())
                        { // make sure we have a computer
                            ReturnString.Add(entr.Name);
                        }
                    }
                }
            }
            return ReturnString;
        }

        /// <summary>
        /// Picking a local instance disables the Azure source boxes and fills the database box with
        /// that instance's databases.
        /// </summary>
        private void SqlCombo_SelectionChangeCommitted(object sender, EventArgs e)
        {
            SourceConnection.Enabled = false;
            UserConnection.Enabled = false;

            List<string> databases = GetServerDatabases(this.SqlCombo.SelectedItem.ToString());
            // Cleared first so that a second pick does not add duplicates.
            database.Items.Clear();
            foreach (string db in databases)
            {
                int i = database.Items.Add(db);
                // Preselecting orderserver fires database_SelectedIndexChanged, which copies the
                // name into AzureDatabase.
                if (db.ToLower() == "orderserver")
                    database.SelectedIndex = i;
            }

        }

        /// <summary>
        /// Copies each character into a new SecureString; an empty string gives an empty one, and
        /// null throws on Length.
        /// </summary>
        private static SecureString convertToSecureString(string secret)
        {
            SecureString result = new SecureString();
            if (secret.Length > 0)
            {
                foreach (char c in secret.ToCharArray())
                    result.AppendChar(c);
            }
            return result;
        }

        private void ConnectionStringBox_TextChanged(object sender, EventArgs e)
        {
        }

        private void database_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Keeps the read-only AzureDatabase equal to the chosen local database, so the same
            // catalog name is used on both sides.
            AzureDatabase.Text = database.Text;
        }

        private void AzureServer_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Reads settings back out of a hand-edited string into the form's boxes. Keys are found
        /// case-insensitively by plain substring search, and each value runs to the next semicolon
        /// or the end: Server=tcp:host,1433;Database=db gives AzureServer tcp:host,1433 and
        /// AzureDatabase db. Only the spellings server=, database= and user id= are read, not Data
        /// Source or Initial Catalog.
        /// </summary>
        private void ConnectionStringBox_Leave(object sender, EventArgs e)
        {
            int end;
            int len;
            string rets;
            // The index from the lower-cased copy is used on the original text, which holds
            // because lower-casing ASCII keeps the length.
            int serverIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("server=");
            if (serverIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", serverIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "server=".Length;
                // Length is end minus the key's end: for Server=abc; at index 0 the semicolon is
                // at 10, so Substring(7, 3) gives abc.
                rets = this.ConnectionStringBox.Text.Substring(serverIndex + len, end - len - serverIndex);
                AzureServer.Text = rets;
            }
            int passwordIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("password=");
            if (passwordIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", passwordIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "password=".Length;
                string password = this.ConnectionStringBox.Text.Substring(passwordIndex + len, end - len - passwordIndex);
                // The password found here goes into no box; the password box is cleared instead.
                Password.Text = "";
            }
            int databaseIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("database=");
            if (databaseIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", databaseIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "database=".Length;
                string db = this.ConnectionStringBox.Text.Substring(databaseIndex + len, end - len - databaseIndex);
                AzureDatabase.Text = db;
            }

            int userIdIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("user id=");
            if (userIdIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", userIdIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "user id=".Length;
                string uid = this.ConnectionStringBox.Text.Substring(userIdIndex + len, end - len - userIdIndex);
                Username.Text = uid;
            }


            // bool.TryParse gives false for anything but true or false in any casing, so
            // Encrypt=yes clears the box.
            int encryptIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("encrypt=");
            if (encryptIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", encryptIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "encrypt=".Length;
                bool encrypt;
                bool.TryParse(this.ConnectionStringBox.Text.Substring(encryptIndex + len, end - len - encryptIndex), out encrypt);
                Encrypted.Checked = encrypt;
            }

            // certificate= also matches inside TrustServerCertificate=, which is how that key is
            // read.
            int certificateIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("certificate=");
            if (certificateIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", certificateIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "certificate=".Length;
                bool certificate;
                bool.TryParse(this.ConnectionStringBox.Text.Substring(certificateIndex + len, end - len - certificateIndex), out certificate);
                CertificateCheck.Checked = certificate;
            }

            // timeout= matches inside Connect Timeout=, so Connect Timeout=30 puts 30 in
            // TimeOutBox.
            int timeoutIndex = this.ConnectionStringBox.Text.ToLower().IndexOf("timeout=");
            if (timeoutIndex != -1)
            {
                end = this.ConnectionStringBox.Text.IndexOf(";", timeoutIndex);
                if (end == -1) end = this.ConnectionStringBox.Text.Length;
                len = "timeout=".Length;
                string timeout = this.ConnectionStringBox.Text.Substring(timeoutIndex + len, end - len - timeoutIndex);
                TimeOutBox.Text = timeout;
            }



        }

        private void AzureServer_Leave(object sender, EventArgs e)
        {
        }

        private void label10_Click(object sender, EventArgs e)
        {
        }

        private void AzureDatabase_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Points ConnectionStringBox at the target database as the user from Username, then drops
        /// its tables and that user's objects on a worker thread.
        /// </summary>
        private void DeleteBtn_Click(object sender, EventArgs e)
        {
            ConnectionStringBox.Text = string.Format("Data Source=tcp:{0},1433;Initial Catalog={2};User ID={1};Password=<azure-user-password>;Connect Timeout=30;Encrypt=True;TrustServerCertificate=False", AzureServer.Text, Username.Text, AzureDatabase.Text);
            DeleteBtn.Enabled = false;
            Thread MyThread = new Thread(DropTables);
            MyThread.Start();


        }

        /// <summary>
        /// Reverses CreateAcount after dropping every table in the target. Membership is removed
        /// before the role is dropped, and the role and schema are dropped before the user, because
        /// the user owns both. The login is dropped last, on the master connection. The catch
        /// shows the message of the first statement that fails, which stops the remaining drops.
        /// </summary>
        private void DropTables()
        {
            // The table drops run as the user from Username; the role, schema, user and login
            // drops run as the admin login.
            SqlConnection target = new SqlConnection(ConnectionStringBox.Text);
            SqlConnection database = null;
            SqlConnection serverConnection = null;
            try
            {
                target.Open();

                DataTable dtTables = target.GetSchema("Tables");
                DataTable dtColumns = target.GetSchema("Columns");
                DataTable dtIndexes = target.GetSchema("IndexColumns");


                DataBase ImportDatabase = new DataBase();

                // The model is built as in Transfer, but only table names are read for the drops.
                foreach (DataRow dr in dtColumns.Rows)
                {

                    string datatype = dr["DATA_TYPE"] as string;

                    if (datatype != null) datatype = datatype.ToLower();



                    Column col = ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true);


                    if (!(dr["CHARACTER_OCTET_LENGTH"] is DBNull))
                    {
                        col.Length = (int)dr["CHARACTER_OCTET_LENGTH"];
                    }

                    if (datatype == "varchar")
                        datatype = "nvarchar";

                    if (datatype == "text")
                        datatype = "ntext";

                    col.DataType = datatype;

                }





                foreach (DataRow dr in dtIndexes.Rows)
                {
                    if (dr["KeyType"] is DBNull == false)
                    {
                        if (Convert.ToInt32(dr["KeyType"]) == 56)
                        {
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true).IsPromaryKey = true;
                            ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetPrimaryKey(dr["INDEX_NAME"] as string, true).Columns.Add(ImportDatabase.GetTable(dr["TABLE_NAME"] as string, true).GetColumn(dr["COLUMN_NAME"] as string, true));
                        }
                    }
                }


                // database_firewall_rules is skipped here as in the copies.
                foreach (Table tab in ImportDatabase.Tables)
                {
                    if (tab.Name.ToLower() == "database_firewall_rules".ToLower())
                        continue;

                    SqlCommand cmd = target.CreateCommand();
                    cmd.CommandTimeout = 120;   //2 minute
                    cmd.CommandText = string.Format("DROP TABLE {0}", QuoteName(tab.Name));
                    AddMessage("Delete table : " + tab.Name);
                    cmd.ExecuteNonQuery();


                }

                string Server = AzureServer.Text;
                string UserName = MasteUsername.Text;
                string ConnectDatabase = AzureDatabase.Text;

                string ServerConnectionString = string.Format("Data Source=tcp:{0},1433;Initial Catalog=master;User ID={1};Password=<azure-admin-password>;Connect Timeout=30;Encrypt=True;TrustServerCertificate=False", Server, UserName);
                string DatabaseConnectionString = string.Format("Data Source=tcp:{0},1433;Initial Catalog={2};User ID={1};Password=<azure-admin-password>;Connect Timeout=30;Encrypt=True;TrustServerCertificate=False", Server, UserName, ConnectDatabase);

                database = new SqlConnection(DatabaseConnectionString);
                database.Open();
                // One command serves all four statements on the database connection.
                SqlCommand databaseCommand = database.CreateCommand();
                {
                    {
                        databaseCommand.CommandText = "exec sp_droprolemember @role, @member";
                        databaseCommand.Parameters.AddWithValue("@role", Username.Text + "_owner");
                        databaseCommand.Parameters.AddWithValue("@member", Username.Text);
                        databaseCommand.ExecuteNonQuery();
                        // databaseCommand is reused for the statements that follow, which take no
                        // parameters.
                        databaseCommand.Parameters.Clear();

                        databaseCommand.CommandText = string.Format("DROP role {0}", QuoteName(Username.Text + "_owner"));
                        databaseCommand.ExecuteNonQuery();


                        databaseCommand.CommandText = string.Format("DROP SCHEMA {0}", QuoteName("db_" + Username.Text));
                        databaseCommand.ExecuteNonQuery();

                        databaseCommand.CommandText = string.Format("DROP user {0}", QuoteName(Username.Text));
                        databaseCommand.ExecuteNonQuery();
                    }
                }

                // The login lives in master, so it is dropped on its own admin connection once the
                // database user is gone.
                serverConnection = new SqlConnection(ServerConnectionString);
                serverConnection.Open();
                SqlCommand serverCommand = serverConnection.CreateCommand();
                serverCommand.CommandText = string.Format("DROP Login {0}", QuoteName(Username.Text));
                serverCommand.ExecuteNonQuery();



                AddMessage("Drop data completed");
            }
            catch (Exception ex)
            {
                AddMessage("Error : " + ex.Message);
            }
            finally
            {
                // database and serverConnection stay null when the run stops before they are made,
                // hence the checks.
                target.Close();
                if (database != null) database.Close();
                if (serverConnection != null) serverConnection.Close();
            }
        }

        private void SourceConnection_TextChanged(object sender, EventArgs e)
        {
            // Typing an Azure source name disables the local server and database pickers.
            SqlCombo.Enabled = false;
            database.Enabled = false;

        }

        private void SourceConnection_Leave(object sender, EventArgs e)
        {
            // A bare server name is expanded: myserver becomes
            // tcp:myserver.database.windows.net,1433. Text that already starts with tcp: or is
            // empty is kept as it is.
            if (!string.IsNullOrEmpty(SourceConnection.Text) && !SourceConnection.Text.StartsWith("tcp:"))
            {
                SourceConnection.Text = "tcp:" + SourceConnection.Text + ".database.windows.net,1433";
            }
            // Leaving this box always clears LocalServer, though a value in SqlCombo sets it again
            // when a copy button is pressed.
            LocalServer = false;

        }

        /// <summary>
        /// The reverse direction: the instance name typed into the prompt becomes the target, with
        /// the sa login and the AzureDatabase name; the source is the Azure server unless a local
        /// instance is picked in SqlCombo.
        /// </summary>
        private void ToLocalBtn_Click(object sender, EventArgs e)
        {

            string inst = Microsoft.VisualBasic.Interaction.InputBox("Instance");

            MigrateBtn.Enabled = false;
            DeleteBtn.Enabled = false;
            ToLocalBtn.Enabled = false;
            ControlBox = false;


            ConnectionStringBox.Text = string.Format("Data Source=tcp:{0},1433;Initial Catalog={2};User ID={1};Password=<azure-user-password>;Connect Timeout=360;Encrypt=True;TrustServerCertificate=False", AzureServer.Text, Username.Text, AzureDatabase.Text);
            ConnectionStringBox.Text = string.Format("Data Source={0};Initial Catalog={2};Integrated Security=False;User ID={1};Password=<azure-user-password>;Connect Timeout=150;Encrypt=True;TrustServerCertificate=False;ApplicationIntent=ReadWrite;MultiSubnetFailover=False", AzureServer.Text, Username.Text, AzureDatabase.Text);

            // This last assignment is the target TransferToLocal reads, with User ID argument 1,
            // sa; after the copy, WriteRegistryNewValues stores this local string when its box is
            // checked.
            ConnectionStringBox.Text = string.Format("Data Source={0};Initial Catalog={2};User ID={1};Password=<local-sa-password>;", inst, "sa", AzureDatabase.Text);

            if (!string.IsNullOrEmpty(SqlCombo.Text))
            {
                SourceConnection.Text = SqlCombo.Text;
                LocalServer = true;
            }

            // Unlike MigrateBtn_Click, no account is created before this copy.
            if (!UpdateConnectionStringOnly.Checked)
            {


                Thread MyThread = new Thread(TransferToLocal);
                MyThread.Start();
                return;
            }

            // Reached only when just the connection string was updated.
            MigrateBtn.Enabled = true;
            DeleteBtn.Enabled = true;
            ToLocalBtn.Enabled = true;
            ControlBox = true;
        }
    }
}
