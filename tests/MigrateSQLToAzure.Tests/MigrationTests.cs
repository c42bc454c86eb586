/*
 * Runs whole migrations against a StandIn server and checks the results in the databases and the
 * registry. Each test fills the window through FormDriver, then queries with FormDriver.Query,
 * whose rows come back as strings with their fields joined by '|'. ToAzure is the shared setup: it
 * takes the source either from the local server list or as a typed Azure address, then presses the
 * migrate button. The tests cover a full copy to Azure, an existing login, runs that copy nothing,
 * a source that refuses the login, a copy back to the local server, and dropping what a copy made.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MigrateSQLToAzure.Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// Admin connection to the target at localhost port 1433; the asserts read the migrated
        /// database through it.
        /// </summary>
        public const string Azure = "Data Source=tcp:localhost,1433;Initial Catalog=orderserver;User ID=arionserver;Password=<azure-admin-password>;Encrypt=True;TrustServerCertificate=False";
        /// <summary>
        /// The local SQLEXPRESS source, opened as sa.
        /// </summary>
        public const string Local = @"Data Source=localhost\SQLEXPRESS;Initial Catalog=orderserver;User ID=sa;Password=<local-sa-password>";
        /// <summary>
        /// The typed Azure source on port 1533, opened as reader, the same user that ToAzure types
        /// into UserConnection.
        /// </summary>
        public const string AzureSource = "Data Source=tcp:localhost,1533;Initial Catalog=orderserver;User ID=reader;Password=<azure-user-password>;Encrypt=True;TrustServerCertificate=False";

        /// <summary>Fills the window as a user does for To Azure, from the local server or from a typed source.</summary>
        internal static void ToAzure(FormDriver driver, string user, bool typedSource)
        {
            driver.Form.Show();
            if (typedSource)
            {
                // The user name is typed before SourceConnection_Leave runs. tcp:localhost,1533 is
                // kept as typed because it already starts with tcp:.
                driver.Type("SourceConnection", "tcp:localhost,1533");
                driver.Type("UserConnection", "reader");
                driver.Call("SourceConnection_Leave");
            }
            else
            {
                ComboBox servers = driver.Get<ComboBox>("SqlCombo");
                // The local server is added by hand, since Form1_Load isn't called here.
                servers.Items.Add(@"localhost\SQLEXPRESS");
                servers.SelectedIndex = 0;
            }
            driver.Type("AzureServer", "localhost");
            driver.Type("Username", user);
            driver.Call("MigrateBtn_Click");
        }

        /// <summary>
        /// Runs once with the local server as source and once with the typed Azure source; source
        /// is the connection the copied tables are compared against.
        /// </summary>
        [Theory]
        [InlineData(false, Local)]
        [InlineData(true, AzureSource)]
        public void ToAzureCreatesTheAccountAndCopiesEveryTable(bool typedSource, string source)
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                ToAzure(driver, "ann", typedSource);
                // The run ends when the migrate button's text turns to Done, and the checks below
                // only hold after that.
                driver.WaitFor(() => driver.Text("MigrateBtn") == "Done");

                Assert.Equal("Data migration completed", driver.LastMessage());
                // The copy makes a login for the user, a db_ann schema, a database user of SQL
                // type (S) with that default schema, and a role ann_owner (R) that the user
                // belongs to.
                Assert.Equal(new[] { "1" }, FormDriver.Query(Azure, "SELECT count(*) FROM master.sys.sql_logins WHERE name = 'ann'"));
                Assert.Equal(new[] { "orderserver|db_ann|ann" }, FormDriver.Query(Azure, "SELECT * FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = 'db_ann'"));
                Assert.Equal(new[] { "ann|S|db_ann", "ann_owner|R|" }, FormDriver.Query(Azure, "SELECT * FROM sys.database_principals WHERE name = 'ann' OR name = 'ann_owner'"));
                Assert.Equal(new[] { "1" }, FormDriver.Query(Azure, "SELECT IS_ROLEMEMBER('ann_owner', 'ann')"));
                // Customer and OrgSource must match the source row for row.
                foreach (string table in new[] { "Customer", "OrgSource" })
                    Assert.Equal(FormDriver.Query(source, "SELECT * FROM " + table), FormDriver.Query(Azure, "SELECT * FROM " + table));
                // UsedIDs is copied empty, but its identity continues from the source. If the
                // source's highest SourceID is 41, the first row inserted on the target gets 42.
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM UsedIDs"));
                string last = FormDriver.Query(source, "SELECT SourceID FROM UsedIDs ORDER BY SourceID DESC").First();
                Assert.Equal(new[] { (int.Parse(last) + 1).ToString() }, FormDriver.Query(Azure, "INSERT INTO UsedIDs (Auxiliary) VALUES (1) SELECT @@IDENTITY"));

                // The registry value holds the connection string box's text behind a sqlnet;
                // prefix.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"software\arionsoftware\commerce\database\orderserver"))
                    Assert.Equal("sqlnet;" + driver.Text("ConnectionStringBox"), key.GetValue("connectionstring"));
            }
        }

        [Fact]
        public void ToAzureWithAnExistingLoginSaysSoAndCopiesNothing()
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                FormDriver.Query(Azure, "CREATE LOGIN [ann] WITH PASSWORD = 'x'");
                // The login made beforehand is the case under test. The only message shown names
                // the existing user, and no schema or table is made.
                List<string> shown = driver.Answering(null, () => ToAzure(driver, "ann", false));

                Assert.Equal(new[] { "User : ann  Already exist" }, shown);
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = 'db_ann'"));
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM INFORMATION_SCHEMA.TABLES"));
                // The window is handed back: both buttons are enabled and the control box is
                // restored.
                Assert.True(driver.Get<Button>("MigrateBtn").Enabled);
                Assert.True(driver.Get<Button>("DeleteBtn").Enabled);
                Assert.True(driver.Form.ControlBox);
            }
        }

        [Fact]
        public void ToAzureGivesTheWindowBackWhenItCopiesNothingOrWritesNoRegistry()
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                // With UpdateConnectionStringOnly checked, the run makes no login, and the window
                // is usable again straight after the click.
                driver.Get<CheckBox>("UpdateConnectionStringOnly").Checked = true;
                ToAzure(driver, "ann", false);
                Assert.True(driver.Get<Button>("MigrateBtn").Enabled);
                Assert.True(driver.Form.ControlBox);
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM master.sys.sql_logins WHERE name = 'ann'"));

                // With both boxes cleared, the run copies data but writes nothing to the registry.
                // It still ends with the completion message once the control box returns.
                driver.Get<CheckBox>("UpdateConnectionStringOnly").Checked = false;
                driver.Get<CheckBox>("CreateRegistryValueCheck").Checked = false;
                driver.Call("MigrateBtn_Click");
                driver.WaitFor(() => driver.Form.ControlBox);
                Assert.Equal("Data migration completed", driver.LastMessage());
            }
        }

        /// <summary>
        /// Both directions start from the typed source with a user it refuses, so the source can't
        /// be opened.
        /// </summary>
        [Theory]
        [InlineData("MigrateBtn_Click")]
        [InlineData("ToLocalBtn_Click")]
        public void ARunFromASourceThatCannotBeOpenedSaysWhyAndKeepsTheLocalTables(string button)
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                // Read first, so the local tables can be shown unchanged after the failed run.
                List<string> tables = FormDriver.Query(Local, "SELECT * FROM INFORMATION_SCHEMA.TABLES");
                driver.Form.Show();
                driver.Type("SourceConnection", "tcp:localhost,1533");
                driver.Type("UserConnection", "nobody");
                driver.Call("SourceConnection_Leave");
                driver.Type("AzureServer", "localhost");
                driver.Type("Username", "ann");
                // The local server name is given as the answer to whatever the button asks while
                // it runs.
                driver.Answering(@"localhost\SQLEXPRESS", () => driver.Call(button));
                driver.WaitFor(() => driver.Form.ControlBox);

                // The message starts with the login error for nobody, and neither the local server
                // nor the target gains or loses a table.
                Assert.StartsWith("Error : Login failed for user 'nobody'.", driver.LastMessage());
                Assert.Equal(tables, FormDriver.Query(Local, "SELECT * FROM INFORMATION_SCHEMA.TABLES"));
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM INFORMATION_SCHEMA.TABLES"));
            }
        }
    
        [Fact]
        public void ToLocalReplacesTheLocalTablesAndRebuildsOrgSource()
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                // This local table is not in the source; the expected table list below has no
                // Extra, so the run must remove it.
                FormDriver.Query(Local, "CREATE TABLE Extra (Id int)");
                string last = FormDriver.Query(AzureSource, "SELECT SourceID FROM UsedIDs ORDER BY SourceID DESC").First();
                driver.Form.Show();
                driver.Type("SourceConnection", "tcp:localhost,1533");
                driver.Type("UserConnection", "reader");
                driver.Call("SourceConnection_Leave");
                driver.Answering(@"localhost\SQLEXPRESS", () => driver.Call("ToLocalBtn_Click"));
                driver.WaitFor(() => driver.Text("MigrateBtn") == "Done");

                Assert.Equal("Data migration completed", driver.LastMessage());
                // After the run, the local tables are exactly Customer, OrgSource, OrgSource1 and
                // UsedIDs.
                Assert.Equal(new[] { "orderserver|dbo|Customer|BASE TABLE", "orderserver|dbo|OrgSource|BASE TABLE", "orderserver|dbo|OrgSource1|BASE TABLE", "orderserver|dbo|UsedIDs|BASE TABLE" },
                    FormDriver.Query(Local, "SELECT * FROM INFORMATION_SCHEMA.TABLES"));
                Assert.Equal(FormDriver.Query(AzureSource, "SELECT * FROM Customer"), FormDriver.Query(Local, "SELECT * FROM Customer"));
                // Each column row is cut to two fields from the seventh on, and the first column's
                // row is dropped. Customer's other two columns must then read nvarchar 50 and
                // nvarchar 40.
                Assert.Equal(new[] { "nvarchar|50", "nvarchar|40" },
                    FormDriver.Query(Local, "EXEC sys.sp_columns_managed NULL, NULL, 'Customer', NULL, 0").Select(row => string.Join("|", row.Split('|').Skip(6).Take(2))).Skip(1));
                // OrgSource1 holds the source's OrgSource as is, while OrgSource is rebuilt with
                // the three rows below in IntOid order.
                Assert.Equal(FormDriver.Query(AzureSource, "SELECT * FROM OrgSource"), FormDriver.Query(Local, "SELECT * FROM OrgSource1"));
                Assert.Equal(new[] { "POS|1|Point of sale|PosFactory", "EDI|2|EDI import|", "WEB|3|Web shop|WebFactory" },
                    FormDriver.Query(Local, "SELECT * FROM OrgSource ORDER BY IntOid"));
                // UsedIDs is empty locally, and its identity resumes two past the source. With 41
                // as the source's highest SourceID, the first local insert gets 43.
                Assert.Empty(FormDriver.Query(Local, "SELECT * FROM UsedIDs"));
                Assert.Equal(new[] { (int.Parse(last) + 2).ToString() }, FormDriver.Query(Local, "INSERT INTO UsedIDs (Auxiliary) VALUES (1) SELECT @@IDENTITY"));
            }
        }
    
        /// <summary>
        /// Three separate windows share one StandIn: the first copies to Azure, the second drops,
        /// and the third drops again to show the role is gone.
        /// </summary>
        [Fact]
        public void DropUserDropsTheTablesAndTheAccountThatToAzureMade()
        {
            using (new StandIn())
            {
                using (FormDriver driver = new FormDriver())
                {
                    ToAzure(driver, "ann", false);
                    driver.WaitFor(() => driver.Text("MigrateBtn") == "Done");
                }
                using (FormDriver driver = new FormDriver())
                {
                    driver.Form.Show();
                    // A fresh window opened after the copy has DeleteBtn enabled.
                    Assert.True(driver.Get<Button>("DeleteBtn").Enabled);
                    driver.Type("AzureServer", "localhost");
                    driver.Type("Username", "ann");
                    driver.Call("DeleteBtn_Click");
                    driver.WaitFor(() => driver.LastMessage() == "Drop data completed");
                }
                using (FormDriver driver = new FormDriver())
                {
                    driver.Form.Show();
                    driver.Type("AzureServer", "localhost");
                    driver.Type("Username", "ann");
                    // Dropping a second time fails on the missing ann_owner role, and the error
                    // becomes the last message.
                    driver.Call("DeleteBtn_Click");
                    driver.WaitFor(() => driver.LastMessage() != null);
                    Assert.StartsWith("Error : The role 'ann_owner' does not exist in the current database.", driver.LastMessage());
                }

                // After the drop, the target has no tables, no ann or ann_owner principal and no
                // db_ann schema.
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM INFORMATION_SCHEMA.TABLES"));
                Assert.Equal(new[] { "0" }, FormDriver.Query(Azure, "SELECT IS_ROLEMEMBER('ann_owner', 'ann')"));
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM sys.database_principals WHERE name = 'ann' OR name = 'ann_owner'"));
                Assert.Empty(FormDriver.Query(Azure, "SELECT * FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME = 'db_ann'"));
                // ann's own connection is built from Azure by swapping the user ID and the admin
                // part of the password text. 18456 is SQL Server's login-failed error, so the
                // login is gone too.
                SqlException refused = Assert.Throws<SqlException>(() => FormDriver.Query(Azure.Replace("arionserver", "ann").Replace("admin", "user"), "SELECT 1"));
                Assert.Equal(18456, refused.Number);
            }
        }
    }
}
