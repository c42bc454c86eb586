using System;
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
            if (args.Length == 0 && method.GetParameters().Length == 2)
                args = new object[] { Form, EventArgs.Empty };
            try
            {
                return method.Invoke(Form, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }
}
