// Stand-in for System.Data.OleDb off Windows: Mono's provider throws from its constructor and
// finalizer, and the Jet dBASE engine is Windows-only. Only the members clsDataBase calls. The
// connection string's "data source" names a SQLite file made with crear_tablas.sql; the SQL is
// handed to SQLite through Mono.Data.Sqlite, with Jet's #MM/dd/yyyy# date literals turned into
// SQLite dates. A failed open or statement throws OleDbException with the message, as the real
// provider does.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbException : DbException
    {
        public OleDbException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal SqliteConnection conexion;

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return conexion == null ? ConnectionState.Closed : conexion.State; }
        }

        public void Open()
        {
            Match origen = Regex.Match(ConnectionString ?? "", @"data source\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
            try
            {
                if (!origen.Success || origen.Groups[1].Value.Trim() == "")
                    throw new ArgumentException("No se indicó el origen de datos en la cadena de conexión.");
                conexion = new SqliteConnection("Data Source=" + origen.Groups[1].Value.Trim() + ";FailIfMissing=True");
                conexion.Open();
            }
            catch (Exception e)
            {
                Close();
                throw new OleDbException(e.Message, e);
            }
        }

        public void Close()
        {
            if (conexion != null)
                conexion.Dispose();
            conexion = null;
        }

        public void Dispose()
        {
            Close();
        }

        // Jet writes dates as #MM/dd/yyyy#; SQLite keeps them as 'yyyy-MM-dd' text.
        internal static string TraducirSQL(string sql)
        {
            return Regex.Replace(sql, @"#(\d{1,2})/(\d{1,2})/(\d{4})#",
                m => string.Format("'{0}-{1:00}-{2:00}'", m.Groups[3].Value, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
        }

        internal SqliteCommand CrearComando(string sql)
        {
            if (conexion == null)
                throw new OleDbException("La conexión no está abierta.", null);
            return new SqliteCommand(TraducirSQL(sql), conexion);
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly string sql;

        public OleDbCommand(string sql, OleDbConnection connection)
        {
            this.sql = sql;
            Connection = connection;
        }

        public OleDbConnection Connection { get; set; }

        public int ExecuteNonQuery()
        {
            try
            {
                using (SqliteCommand comando = Connection.CrearComando(sql))
                    return comando.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class OleDbDataAdapter : IDisposable
    {
        private readonly string sql;
        private readonly OleDbConnection connection;

        public OleDbDataAdapter(string sql, OleDbConnection connection)
        {
            this.sql = sql;
            this.connection = connection;
        }

        public int Fill(DataTable dataTable)
        {
            try
            {
                using (SqliteCommand comando = connection.CrearComando(sql))
                using (SqliteDataAdapter adaptador = new SqliteDataAdapter(comando))
                    return adaptador.Fill(dataTable);
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
