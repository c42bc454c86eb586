/*
 * Starts the Windows Forms app, running MasterDataMigrateForm until that window closes.
 */
using System;
using System.Windows.Forms;

namespace MigrateSQLToAzure
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MasterDataMigrateForm());
        }
    }
}
