using System;
using System.IO;
using System.Reflection;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>The program's database on the stand-in server, as sa, through the program's own connection string.</summary>
    internal static class Baza
    {
        /// <summary>Runs the SQL with the values as @p0, @p1...; gives the first value it reads.</summary>
        public static object Valoare(string sql, params object[] valori) => ValoareCuParolaSA(Program.ParolaSA, sql, valori);

        public static object ValoareCuParolaSA(string parolaSA, string sql, params object[] valori)
        {
            using var conexiune = new SqlConnection(Program.GetConnectionString("localhost", "sa", parolaSA));
            conexiune.Open();
            using var comanda = conexiune.CreateCommand();
            comanda.CommandText = sql;
            for (int i = 0; i < valori.Length; i++)
            {
                comanda.Parameters.AddWithValue("@p" + i, valori[i]);
            }
            return comanda.ExecuteScalar();
        }

        /// <summary>
        /// An assembly that the runtime can't find, in this process once Program has been given its server as Main
        /// gives it: Program's resolver writes it from the database to this file beside the tests and loads it.
        /// </summary>
        public static void BibliotecaNegasita(string server, string tip, string fisier)
        {
            var modul = Path.Combine(AppContext.BaseDirectory, fisier);
            File.Delete(modul);
            var conexiune = typeof(Program).GetField("_assemblyResolverConnectionString", BindingFlags.NonPublic | BindingFlags.Static);
            conexiune.SetValue(null, Program.GetConnectionString(server, "sa", Program.ParolaSA));
            try
            {
                Assert.NotNull(Type.GetType(tip));
                Assert.True(File.Exists(modul));
            }
            finally
            {
                conexiune.SetValue(null, null);
            }
        }

        /// <summary>Gives sa the new password, connected with the one it has.</summary>
        public static void ParolaSA(string actuala, string noua) =>
            ValoareCuParolaSA(actuala, (string)ValoareCuParolaSA(actuala, "select format('alter role current_user password %L', @p0::text)", noua));
    }
}
