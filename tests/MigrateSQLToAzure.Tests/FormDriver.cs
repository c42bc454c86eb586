/*
 * Lets tests drive MasterDataMigrateForm from outside. Get, Text and Type reach its non-public
 * control fields by reflection, and Call invokes its handlers as their events would. WaitFor pumps
 * the message loop until a condition holds, and Answering answers the dialogs an action opens.
 * Query reads a database through SqlClient so that a test can check the rows that ended up there.
 * Parallel test runs are turned off because Answering acts on any visible open form other than the
 * driver's own, so tests running at once could close each other's dialogs.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MigrateSQLToAzure;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigrateSQLToAzure.Tests
{
    /// <summary>
    /// Makes the form and reaches its private controls and handlers, as the designer's events do.
    /// </summary>
    public sealed class FormDriver : IDisposable
    {
        public readonly MasterDataMigrateForm Form = new MasterDataMigrateForm();

        public T Get<T>(string field)
        {
            // A field name that does not exist makes GetField return null, so GetValue then throws
            // NullReferenceException; a field of another type throws InvalidCastException at the
            // cast.
            return (T)typeof(MasterDataMigrateForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public string Text(string control)
        {
            return Get<Control>(control).Text;
        }

        public void Type(string control, string text)
        {
            Get<Control>(control).Text = text;
        }

        public object Call(string handler, params object[] args)
        {
            MethodInfo method = typeof(MasterDataMigrateForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // A handler with the (sender, EventArgs) shape called with no arguments gets the form
            // as sender and EventArgs.Empty. Any other method gets exactly the arguments given.
            if (args.Length == 0 && method.GetParameters().Length == 2)
                args = new object[] { Form, EventArgs.Empty };
            try
            {
                return method.Invoke(Form, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets a test see the handler's own exception type
                // instead of the reflection wrapper.
                throw ex.InnerException;
            }
        }

        /// <summary>Runs the form's messages, as Application.Run would, until the condition holds.</summary>
        public void WaitFor(Func<bool> condition)
        {
            // The limit is 60 seconds in all, polling every 20 ms; on timeout the Assert fails the
            // test.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "Timed out waiting for the form.");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs an action that opens dialogs; each message box is read and closed, and each input box
        /// is given the input and accepted. Returns the texts of the message boxes.
        /// </summary>
        public List<string> Answering(string input, Action action)
        {
            List<string> shown = new List<string>();
            // This is a Windows Forms timer, so Tick runs on the UI thread and only while messages
            // are pumped. A modal dialog opened by the action runs its own message loop, which is
            // what lets Tick fire while action() is still blocked.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible);
                if (dialog == null)
                    return;
                // The msgbox_text field is looked up by reflection, so a dialog without it adds no
                // text to the list, though its text boxes still get the input.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (text != null)
                    shown.Add((string)text.GetValue(dialog));
                foreach (TextBox box in dialog.Controls.OfType<TextBox>())
                    box.Text = input;
                // Setting DialogResult on a modal form closes it and returns that result to the
                // code that showed it.
                dialog.DialogResult = DialogResult.OK;
            };
            timer.Start();
            action();
            // Dialogs that open after the action returns are no longer answered.
            timer.Dispose();
            return shown;
        }

        public string LastMessage()
        {
            ListBox messages = Get<ListBox>("MessagesList");
            // Returns null when the list is empty; otherwise returns the last item, which is the
            // most recently added message.
            return messages.Items.Count == 0 ? null : (string)messages.Items[messages.Items.Count - 1];
        }

        /// <summary>The rows a query gives, each as its values joined by '|'.</summary>
        public static List<string> Query(string connectionString, string sql)
        {
            List<string> rows = new List<string>();
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // Each value is turned to text with ToString, and DBNull gives an empty
                        // string. So the row (1, "Ann", NULL) becomes "1|Ann|".
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
