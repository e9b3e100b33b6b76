// Stand-in (see README): the .NET 9 members that both programs call and that .NET Framework 4.8 under Mono
// lacks, beside those that the Polyfill package gives.
using System;
using System.Data.Common;
using System.Reflection;
using System.Windows.Forms;

namespace Nexus
{
    internal static class Net9
    {
        extension(AppContext)
        {
            public static void SetData(string name, object data) => AppDomain.CurrentDomain.SetData(name, data);
        }

        extension(Environment)
        {
            /// <summary>The program's own exe, not the mono binary that runs it.</summary>
            public static string ProcessPath => Assembly.GetEntryAssembly().Location;
        }

        extension(TextBox textBox)
        {
            /// <summary>Mono's TextBox draws no placeholder text, so it is kept nowhere.</summary>
            public string PlaceholderText { set { } }
        }

        extension(DbDataReader reader)
        {
            public string GetString(string name) => reader.GetString(reader.GetOrdinal(name));
            public object GetValue(string name) => reader.GetValue(reader.GetOrdinal(name));
            public int GetInt32(string name) => reader.GetInt32(reader.GetOrdinal(name));
        }
    }
}
