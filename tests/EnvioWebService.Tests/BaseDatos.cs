using System.Data;
using MySql.Data.MySqlClient;
using Xunit;

namespace EnvioWebService.Tests
{
    /// <summary>
    /// Tests that use the staging database run one after another.
    /// </summary>
    [CollectionDefinition("BaseDatos", DisableParallelization = true)]
    public class ColeccionBaseDatos
    {
    }

    /// <summary>
    /// A test that starts and ends with empty staging tables.
    /// </summary>
    public abstract class PruebaBaseDatos : System.IDisposable
    {
        protected PruebaBaseDatos()
        {
            BaseDatos.Limpiar();
        }

        public virtual void Dispose()
        {
            BaseDatos.Limpiar();
        }
    }

    /// <summary>
    /// Direct access to webservice44 for the tests' own rows.
    /// </summary>
    public static class BaseDatos
    {
        public const string Cadena = "datasource=127.0.0.1; port=3306; username=root; password=DB_PASSWORD; database=webservice44; Convert Zero Datetime=True";

        public static void Ejecutar(string sql, params MySqlParameter[] parametros)
        {
            using (MySqlConnection conexion = new MySqlConnection(Cadena))
            using (MySqlCommand comando = new MySqlCommand(sql, conexion))
            {
                comando.Parameters.AddRange(parametros);
                conexion.Open();
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts one row from column and value pairs and returns its id.
        /// </summary>
        public static int Insertar(string tabla, params object[] columnasYValores)
        {
            string columnas = "", valores = "";
            using (MySqlConnection conexion = new MySqlConnection(Cadena))
            using (MySqlCommand comando = new MySqlCommand("", conexion))
            {
                for (int i = 0; i < columnasYValores.Length; i += 2)
                {
                    columnas += (i > 0 ? ", `" : "`") + columnasYValores[i] + "`";
                    valores += (i > 0 ? ", @p" : "@p") + i;
                    comando.Parameters.AddWithValue("@p" + i, columnasYValores[i + 1]);
                }
                comando.CommandText = "INSERT INTO " + tabla + " (" + columnas + ") VALUES (" + valores + "); SELECT LAST_INSERT_ID();";
                conexion.Open();
                return System.Convert.ToInt32(comando.ExecuteScalar());
            }
        }

        public static DataTable Consultar(string sql, params MySqlParameter[] parametros)
        {
            using (MySqlDataAdapter adaptador = new MySqlDataAdapter(sql, Cadena))
            {
                adaptador.SelectCommand.Parameters.AddRange(parametros);
                DataTable tabla = new DataTable();
                adaptador.Fill(tabla);
                return tabla;
            }
        }

        /// <summary>
        /// Empties every staging table the tests write to.
        /// </summary>
        public static void Limpiar()
        {
            foreach (string tabla in new[] { "encabezado", "linea", "linea_surtido", "otros_cargos", "recibo_encabezado", "recibo_linea", "ruta" })
                Ejecutar("DELETE FROM " + tabla);
        }
    }
}
