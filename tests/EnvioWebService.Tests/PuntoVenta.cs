/*
 * Gives each test its own SQLite point-of-sale file. The constructor creates the file from the
 * schema script, adds one TABLAEMI row, and writes the file's path as the only row of ruta in the
 * MySQL database, so the program reads this file. Ejecutar and Consultar open a fresh connection
 * on every call. Dispose empties ruta and deletes the file.
 */
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;
using MySql.Data.MySqlClient;

namespace EnvioWebService.Tests
{
    /// <summary>
    /// A fresh point-of-sale database made with stubs/OleDb/crear_tablas.sql and registered in
    /// ruta, as the program finds it.
    /// </summary>
    public class PuntoVenta : IDisposable
    {
        public static readonly string Raiz = BuscarRaiz();
        public readonly string Archivo;

        public PuntoVenta()
        {
            // A GUID in the name keeps each instance's file apart from files left by earlier runs.
            Archivo = Path.Combine(Path.GetTempPath(), "punto_venta_" + Guid.NewGuid().ToString("N") + ".db");
            SqliteConnection.CreateFile(Archivo);
            Ejecutar(File.ReadAllText(Path.Combine(Raiz, "stubs", "OleDb", "crear_tablas.sql")));
            Ejecutar("INSERT INTO TABLAEMI VALUES ('Comercial Ejemplo SA', 'Ejemplo', '02', '3101999999', '52301', '001', '1', '01', '01', 'San José centro', '2222-3333', 'ventas@ejemplo.example')");
            // Deleting first leaves exactly one path in ruta.
            BaseDatos.Ejecutar("DELETE FROM ruta");
            BaseDatos.Ejecutar("INSERT INTO ruta VALUES (@ruta)", new MySqlParameter("@ruta", Archivo));
        }

        public void Dispose()
        {
            BaseDatos.Ejecutar("DELETE FROM ruta");
            // Pooled connections can keep the file open, so the pools are cleared before the
            // delete.
            SqliteConnection.ClearAllPools();
            File.Delete(Archivo);
        }

        private static string BuscarRaiz()
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd is needed because BaseDirectory ends with a slash, and GetDirectoryName of a
            // path ending in a slash returns that same folder, so the loop would never climb.
            while (!Directory.Exists(Path.Combine(carpeta, "stubs")))
                carpeta = Path.GetDirectoryName(carpeta.TrimEnd('/'));
            return carpeta;
        }

        public void Ejecutar(string sql)
        {
            using (SqliteConnection conexion = new SqliteConnection("Data Source=" + Archivo))
            using (SqliteCommand comando = new SqliteCommand(sql, conexion))
            {
                conexion.Open();
                comando.ExecuteNonQuery();
            }
        }

        public DataTable Consultar(string sql)
        {
            using (SqliteDataAdapter adaptador = new SqliteDataAdapter(sql, "Data Source=" + Archivo))
            {
                DataTable tabla = new DataTable();
                adaptador.Fill(tabla);
                return tabla;
            }
        }
    }
}
