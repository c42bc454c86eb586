/*
 * Drives the main window through FormDriver, calling its event handlers by name and reading its
 * controls, to check what it lists and how it fills fields from what the user types or picks. The
 * first two tests run a StandIn server for their whole length; the typed-address and
 * connection-string tests run without one.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MigrateSQLToAzure.Tests
{
    public class FormTests
    {
        [Fact]
        public void LoadListsTheDatabaseTypesWithBasicChosenAndTheLocalInstance()
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                driver.Call("Form1_Load");

                ComboBox types = driver.Get<ComboBox>("DatabaseSpecCombo");
                // Load lists the database types in this order with Basic selected, and the only
                // server it lists is the local SQLEXPRESS instance.
                Assert.Equal(new object[] { "Basic", "Business", "Default", "Premium", "Standard", "Web" }, types.Items.Cast<object>());
                Assert.Equal("Basic", types.SelectedItem);
                Assert.Equal(new object[] { @"localhost\SQLEXPRESS" }, driver.Get<ComboBox>("SqlCombo").Items.Cast<object>());
            }
        }

        [Fact]
        public void PickingAServerListsItsDatabasesAndThePickGoesToAzureDatabase()
        {
            using (new StandIn())
            using (FormDriver driver = new FormDriver())
            {
                ComboBox servers = driver.Get<ComboBox>("SqlCombo");
                ComboBox databases = driver.Get<ComboBox>("database");
                // The server is added by hand because Form1_Load isn't called. The commit handler
                // is called directly because setting SelectedIndex from code does not raise
                // SelectionChangeCommitted.
                servers.Items.Add(@"localhost\SQLEXPRESS");
                servers.SelectedIndex = 0;
                driver.Call("SqlCombo_SelectionChangeCommitted");

                Assert.Equal(new object[] { "master", "orderserver" }, databases.Items.Cast<object>());
                // master comes first in the list, yet orderserver is the one selected.
                Assert.Equal("orderserver", databases.SelectedItem);
                // No handler is called here: changing the selection alone copies the name into
                // AzureDatabase.
                databases.SelectedIndex = 0;
                Assert.Equal("master", driver.Text("AzureDatabase"));
                Assert.False(driver.Get<TextBox>("SourceConnection").Enabled);

                // A server that can't be reached leaves the database list empty rather than
                // keeping the previous server's names.
                servers.Items.Add(@"localhost\NOSUCH");
                servers.SelectedIndex = 1;
                driver.Call("SqlCombo_SelectionChangeCommitted");
                Assert.Empty(databases.Items);
            }
        }

        [Fact]
        public void TypedSourceBecomesAzureAddressAndDisablesLocalPickers()
        {
            using (FormDriver driver = new FormDriver())
            {
                // A bare name such as myserver becomes tcp:myserver.database.windows.net,1433, and
                // a typed source turns off both local pickers.
                driver.Type("SourceConnection", "myserver");
                driver.Call("SourceConnection_Leave");
                Assert.Equal("tcp:myserver.database.windows.net,1433", driver.Text("SourceConnection"));
                Assert.False(driver.Get<ComboBox>("SqlCombo").Enabled);
                Assert.False(driver.Get<ComboBox>("database").Enabled);

                // A value that already starts with tcp: is kept as typed.
                driver.Type("SourceConnection", "tcp:localhost,1533");
                driver.Call("SourceConnection_Leave");
                Assert.Equal("tcp:localhost,1533", driver.Text("SourceConnection"));
            }
        }

        [Fact]
        public void ConnectionStringFillsTheFieldsItNames()
        {
            using (FormDriver driver = new FormDriver())
            {
                // Each key fills its own field: Encrypt=False clears Encrypted,
                // TrustServerCertificate=True checks CertificateCheck, and Connection Timeout
                // lands in TimeOutBox.
                driver.Type("ConnectionStringBox", "Server=tcp:host,1433;Database=shop;User ID=ann;Password=x;Encrypt=False;TrustServerCertificate=True;Connection Timeout=45");
                driver.Call("ConnectionStringBox_Leave");
                Assert.Equal("tcp:host,1433", driver.Text("AzureServer"));
                Assert.Equal("shop", driver.Text("AzureDatabase"));
                Assert.Equal("ann", driver.Text("Username"));
                Assert.False(driver.Get<CheckBox>("Encrypted").Checked);
                Assert.True(driver.Get<CheckBox>("CertificateCheck").Checked);
                Assert.Equal("45", driver.Text("TimeOutBox"));

                // A string naming only Database changes only AzureDatabase; fields it doesn't name
                // keep the values from the first string.
                driver.Type("ConnectionStringBox", "Database=other");
                driver.Call("ConnectionStringBox_Leave");
                Assert.Equal("other", driver.Text("AzureDatabase"));
                Assert.Equal("tcp:host,1433", driver.Text("AzureServer"));
                Assert.Equal("ann", driver.Text("Username"));
                Assert.Equal("45", driver.Text("TimeOutBox"));
            }
        }
    }
}
