using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MigrateSQLToAzure.Tests
{
    public class FormTests
    {
        [Fact]
        public void LoadListsTheDatabaseTypesWithBasicChosenAndNoServerWithoutBrowser()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Call("Form1_Load");

                ComboBox types = driver.Get<ComboBox>("DatabaseSpecCombo");
                Assert.Equal(new object[] { "Basic", "Business", "Default", "Premium", "Standard", "Web" }, types.Items.Cast<object>());
                Assert.Equal("Basic", types.SelectedItem);
                Assert.Empty(driver.Get<ComboBox>("SqlCombo").Items);
            }
        }

        [Fact]
        public void TypedSourceBecomesAzureAddressAndDisablesLocalPickers()
        {
            using (FormDriver driver = new FormDriver())
            {
                driver.Type("SourceConnection", "myserver");
                driver.Call("SourceConnection_Leave");
                Assert.Equal("tcp:myserver.database.windows.net,1433", driver.Text("SourceConnection"));
                Assert.False(driver.Get<ComboBox>("SqlCombo").Enabled);
                Assert.False(driver.Get<ComboBox>("database").Enabled);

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
                driver.Type("ConnectionStringBox", "Server=tcp:host,1433;Database=shop;User ID=ann;Password=x;Encrypt=False;TrustServerCertificate=True;Connection Timeout=45");
                driver.Call("ConnectionStringBox_Leave");
                Assert.Equal("tcp:host,1433", driver.Text("AzureServer"));
                Assert.Equal("shop", driver.Text("AzureDatabase"));
                Assert.Equal("ann", driver.Text("Username"));
                Assert.False(driver.Get<CheckBox>("Encrypted").Checked);
                Assert.True(driver.Get<CheckBox>("CertificateCheck").Checked);
                Assert.Equal("45", driver.Text("TimeOutBox"));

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
