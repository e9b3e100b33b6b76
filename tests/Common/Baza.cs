using Microsoft.Data.SqlClient;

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

        /// <summary>Gives sa the new password, connected with the one it has.</summary>
        public static void ParolaSA(string actuala, string noua) =>
            ValoareCuParolaSA(actuala, (string)ValoareCuParolaSA(actuala, "select format('alter role current_user password %L', @p0::text)", noua));
    }
}
