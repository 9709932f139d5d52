/*
 * Reads and writes two stores: a local MySQL database that holds the encabezado and linea records,
 * and a dBASE store reached through Jet OLE DB, whose folder is read from the MySQL table ruta.
 * Each public method builds its own connection, runs one statement or query, and closes and
 * disposes everything in a finally block through CerrarConexionMySql or CerrarConexionOleDb. Every
 * OLE DB method first calls ObtenerRutatbDF, so each dBASE call also costs one MySQL read. The
 * only shared state is the password, the database name and the two MySQL connection strings, which
 * CambioBaseDatosVieja, CambioBaseDatosNueva and the login fallback in AbrirConexion rebuild.
 * Failures go to RegistrarError, which posts them to a monitor service, and most are also shown in
 * a message box; most methods then return an empty table, an empty value or null instead of
 * throwing.
 */
using Welravel;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Globalization;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using RestSharp;
using Newtonsoft.Json;
using Ionic.Zip;


namespace EnvioWebService
{
    /// <summary>
    /// One instance carries its own database name and password. Because AbrirConexion can replace
    /// the password, any later call on the same instance starts with the password that last worked.
    /// </summary>
    public class clsDataBase
    {
        /// <summary>
        /// Read only by RefrescarCadenasConexion. The two initializers below repeat the same values
        /// as literals, so they match this field and database only until the first refresh.
        /// </summary>
        private string password = "DB_PASSWORD";

        /// <summary>
        /// Set to webservice44 or webservice43 by the two CambioBaseDatos methods; only connections
        /// created after the switch use the new name.
        /// </summary>
        private string database = "webservice44";
        /// <summary>
        /// Used by ObtenerRutatbDF, obtenerIdEncabezado, actualizarEstadoHacienda, actualizarTablas
        /// and both validarRepetidos methods. It differs from CadenaConexion only in lacking
        /// Convert Zero Datetime=True.
        /// </summary>
        private string connectionString = "datasource=127.0.0.1; port=3306; username=root; password=DB_PASSWORD; database=webservice44; Pooling=true; Max Pool Size=150";
        /// <summary>
        /// Used by EjecutarSQL, ObtenerConjunto and every login retry. With Convert Zero
        /// Datetime=True the MySQL connector returns an all-zero date as DateTime.MinValue instead
        /// of failing on it.
        /// </summary>
        private string CadenaConexion = "datasource=127.0.0.1; port=3306; username=root; password=DB_PASSWORD; database=webservice44;Convert Zero Datetime=True; Pooling=true; Max Pool Size=150";
        public clsDataBase()
        {
        }

        /// <summary>
        /// Switches later connections to webservice43. Tables already returned and connections
        /// already open are not affected.
        /// </summary>
        public void CambioBaseDatosVieja()
        {
            database = "webservice43";
            RefrescarCadenasConexion();
        }

        public void CambioBaseDatosNueva()
        {
            database = "webservice44";
            RefrescarCadenasConexion();
        }

        /// <summary>
        /// Both strings must be rebuilt after database or password changes; a new connection made
        /// without this call still uses the old values.
        /// </summary>
        private void RefrescarCadenasConexion()
        {
            connectionString = "datasource=127.0.0.1; port=3306; username=root; password=" + password + "; database=" + database + "; Pooling=true; Max Pool Size=150";
            CadenaConexion = "datasource=127.0.0.1; port=3306; username=root; password=" + password + "; database=" + database + ";Convert Zero Datetime=True; Pooling=true; Max Pool Size=150";

        }

        /// <summary>
        /// Attaches the command to the connection and opens the connection. If the server answers
        /// with the root access-denied text, it retries up to twice: first with the alternate
        /// password, then with the password field emptied. Each retry rebuilds both strings and
        /// gives Conn the CadenaConexion form, even when the caller built it from connectionString.
        /// The password that finally works stays in the field for later calls.
        /// </summary>
        private void AbrirConexion(MySqlConnection Conn, MySqlCommand comm)
        {
            if (comm != null)
            {
                // A command that already has a connection keeps it; only a bare command, as built
                // by EjecutarSQL, gets Conn.
                if (comm.Connection == null) comm.Connection = Conn;
            }

            try
            {
                // Open is attempted only from Closed; a connection in any other state is passed
                // back untouched.
                if (Conn.State == ConnectionState.Closed)
                    Conn.Open();

            }
            catch (Exception e)
            {
                // Only a refused password is retried with the next one; any other failure, such
                // as a server that is down, goes to the caller.
                try
                {
                    // The match relies on the exact server wording, including the user and host. A
                    // denial reported for any other user or host, or in other words, goes straight
                    // to the caller.
                    if (e.Message.Contains("Access denied for user 'root'@'localhost'"))
                    {
                        password = "DB_PASSWORD_ALT";
                        RefrescarCadenasConexion();
                        // Setting ConnectionString is allowed here because the failed Open left
                        // the connection closed.
                        Conn.ConnectionString = CadenaConexion;
                        Conn.Open();
                    }
                    else
                        throw;
                }
                catch (Exception err)
                {
                    // This catch receives the failure of the first retry. If the emptied password
                    // is also refused, that exception leaves this block and reaches the caller.
                    if (err.Message.Contains("Access denied for user 'root'@'localhost'"))
                    {
                        password = "";
                        RefrescarCadenasConexion();
                        Conn.ConnectionString = CadenaConexion;
                        Conn.Open();
                    }
                    else
                        throw;
                }

            }



        }

        /// <summary>
        /// Tolerates null arguments, so finally blocks can call it even when construction failed
        /// before Conn or comm was assigned. A connection already closed by the caller is only
        /// disposed.
        /// </summary>
        private void CerrarConexionMySql(MySqlConnection Conn, MySqlCommand comm)
        {
            if (Conn != null)
            {
                if (Conn.State == ConnectionState.Open)
                    Conn.Close();

                Conn.Dispose();
            }
            if (comm != null)
                comm.Dispose();
        }

        /// <summary>
        /// The OLE DB counterpart of CerrarConexionMySql, with the same handling of null and of
        /// connections that are already closed.
        /// </summary>
        private void CerrarConexionOleDb(OleDbConnection Conn, OleDbCommand comm)
        {
            if (Conn != null)
            {
                if (Conn.State == ConnectionState.Open)
                    Conn.Close();

                Conn.Dispose();
            }
            if (comm != null)
                comm.Dispose();
        }

        /// <summary>
        /// Runs pSQL as a non-query against the CadenaConexion database with a 180 second timeout
        /// and returns the row count the server reports. Any exception reaches the caller after the
        /// finally block has released the connection and command.
        /// </summary>
        public int EjecutarSQL(string pSQL)
        {
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            int resultado = 0;

            try
            {
                Conn = new MySqlConnection(CadenaConexion);
                comm = new MySqlCommand();
                comm.CommandTimeout = 180;
                // AbrirConexion attaches the command before it opens; the text is set afterwards,
                // which is enough because it is read only at execution.
                AbrirConexion(Conn, comm);
                comm.CommandText = pSQL;
                resultado = comm.ExecuteNonQuery();
            }
            catch (MySqlException es)
            {
                throw es;
            }
            finally
            {
                CerrarConexionMySql(Conn, comm);
            }

            return resultado;
        }

        /// <summary>
        /// Fills a table from a query whose values travel as MySqlParameter objects. When no
        /// parameters are passed, params supplies an empty array and AddRange adds nothing. The
        /// connection is opened before Fill, so the adapter uses it as it is and the finally block
        /// closes it.
        /// </summary>
        public DataTable ObtenerConjunto(string pSQL, params MySqlParameter[] parametros)
        {
            MySqlConnection Conn = null;
            DataTable objdt = new DataTable();
            MySqlDataAdapter adapter = null;
            try
            {
                Conn = new MySqlConnection(CadenaConexion);
                AbrirConexion(Conn, null);
                adapter = new MySqlDataAdapter(pSQL, Conn);
                adapter.SelectCommand.CommandTimeout = 180;
                adapter.SelectCommand.Parameters.AddRange(parametros);
                objdt = new DataTable();
                adapter.Fill(objdt);
            }
            catch (MySqlException es)
            {
                throw es;
            }
            finally
            {
                CerrarConexionMySql(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }
            return objdt;
        }

        /// <summary>
        /// Builds the Jet 4.0 dBASE IV connection string from the first row of the ruta table. A
        /// stored folder such as C:\Datos yields "data source=C:\Datos", and each .dbf file in that
        /// folder is then a table. When the table has no row or the query fails, the result stays
        /// empty and every OLE DB caller assigns it unchanged as its connection string.
        /// </summary>
        public string ObtenerRutatbDF()
        {
            string DataSource = "";
            string msg = "";
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            try
            {
                msg = "SELECT ruta FROM ruta";
                Conn = new MySqlConnection(connectionString);
                comm = new MySqlCommand(msg, Conn);
                comm.CommandTimeout = 180;
                AbrirConexion(Conn, comm);

                MySqlDataReader objReader = comm.ExecuteReader();

                // Only the first row counts; any further rows in ruta are ignored.
                if (objReader.Read())
                {
                    DataSource = "Provider = Microsoft.Jet.OLEDB.4.0;data source=" + objReader.GetString(0) + ";Extended Properties=dBASE IV; user ID = Admin; password =; ";
                }

                // Closing here leaves the finally block only the dispose work, because it closes
                // only connections that are still open.
                Conn.Close();
            }
            catch (Exception e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + msg);
                // MessageBox.Show is modal, so this call returns only after the box is dismissed.
                MessageBox.Show(e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionMySql(Conn, comm);
            }
            return DataSource;
        }

        /// <summary>
        /// Runs consultaGS against the dBASE store and marks TABLA250 rows as TRIBUTA = 'TERMINADO'
        /// for every result row whose series is not excluded and whose invoice number is present.
        /// It then runs the same query again and returns the second result. The query must return
        /// SERIE, SERIE2 and Factura columns. A missing column raises an ArgumentException, which
        /// this method does not catch. An OleDbException is logged and shown, and the method
        /// returns null.
        /// </summary>
        public DataTable ObtenerConjuntoGS(string consultaGS)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();


            try
            {
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();

                //Abrimos y ejecutamos la conexion.
                Conn.Open();

                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                objdt = new DataTable();
                adapter.Fill(objdt);

                // Each marked row costs one modificarEstado call, and each call opens its own OLE
                // DB connection and reads ruta again.
                for (int i = 0; i <= objdt.Rows.Count - 1; i++)
                {
                    string SERIE = Convert.ToString(objdt.Rows[i]["SERIE"]);
                    string SERIE2 = Convert.ToString(objdt.Rows[i]["SERIE2"]);
                    // Rows in these eight series are left untouched. For example, a row with SERIE
                    // "ABC" and Factura 15 produces UPDATE TABLA250 SET TRIBUTA ='TERMINADO' WHERE
                    // FACTURA =15 AND SERIE = 'ABC'.
                    if (SERIE != "CON" &&
                        SERIE != "TIQ" &&
                        SERIE != "NCT" &&
                        SERIE != "CRE" &&
                        SERIE != "NCC" &&
                        SERIE != "NCR" &&
                        SERIE != "INC" &&
                        SERIE != "NDE"
                        )
                    {

                        // Convert.ToString turns DBNull into an empty string, so rows with no
                        // invoice number are skipped.
                        if (String.IsNullOrEmpty(Convert.ToString(objdt.Rows[i]["Factura"])))
                        {

                        }
                        else
                        {
                            int Factura = Convert.ToInt32(objdt.Rows[i]["factura"]);
                            // FACTURA is placed unquoted, in its string form. Doubling any quote
                            // keeps a series value inside its SQL literal.
                            modificarEstado("UPDATE TABLA250 SET TRIBUTA ='TERMINADO' WHERE FACTURA =" + objdt.Rows[i]["FACTURA"] + " AND SERIE = '" + (SERIE ?? "").Replace("'", "''") + "'");
                        }
                    }
                }

                // Clear drops the rows but keeps the columns, so the second Fill reuses the
                // schema. It returns the rows as they stand after the updates, so a query that
                // filters on TRIBUTA no longer returns the rows just marked.
                objdt.Clear();

                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);

                Conn.Close();
                Console.WriteLine("Conectado con exito");
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
                // Callers must handle null as well as an empty table.
                return null;
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }
            return objdt;
        }


        /// <summary>
        /// Runs one statement against the dBASE store. An OleDbException is logged and shown but
        /// not thrown, and nothing is returned, so the caller cannot tell whether any row changed.
        /// </summary>
        public void modificarEstado(string consultaGS)
        {
            OleDbCommand objCom = null;
            OleDbConnection Conn = new OleDbConnection();


            try
            {
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Se utiliza el objeto command y que primero deberán ser llenados para pasar los datos y comparar los campos.
                objCom = new OleDbCommand(consultaGS, Conn);


                //Abrimos y ejecutamos la conexion
                objCom.Connection.Open();
                // objCom.Connection is the same object as Conn, so the Close below and the finally
                // block act on the connection opened here.
                objCom.ExecuteNonQuery();


                //Cerramos la coneión
                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionOleDb(Conn, objCom);
            }
        }

        /// <summary>
        /// Follows the same steps as modificarEstado, with the same handling of errors: it logs and
        /// shows an OleDbException and returns nothing.
        /// </summary>
        public void modificarEstadoHacienda(string consultaGS)
        {
            OleDbCommand objCom = null;
            OleDbConnection Conn = new OleDbConnection();
            try
            {
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Se utiliza el objeto command y que primero deberán ser llenados para pasar los datos y comparar los campos.
                objCom = new OleDbCommand(consultaGS, Conn);


                //Abrimos y ejecutamos la conexion
                objCom.Connection.Open();
                objCom.ExecuteNonQuery();


                //Cerramos la coneión
                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {

                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionOleDb(Conn, objCom);
            }
        }

        /// <summary>
        /// Returns every row of TABLAEMI. On an OleDbException it returns an empty table, not null,
        /// unlike obtenerDetalleFacturas and the other methods that return null.
        /// </summary>
        public DataTable infoEmisor()
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();
            string consultaGS = "";

            try
            {
                consultaGS = "SELECT * FROM TABLAEMI";
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Abrimos y ejecutamos la conexion.
                Conn.Open();

                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);

                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }


            return objdt;

        }

        /// <summary>
        /// Returns the tabla201 rows whose CODIGO equals codCliente. Because the parameter is an
        /// int, only digits and a minus sign can reach the SQL. It returns an empty table when no
        /// row matches or when the query fails.
        /// </summary>
        public DataTable infoReceptor(int codCliente)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();
            string consultaGS = "";

            try
            {
                consultaGS = "SELECT * FROM tabla201 WHERE CODIGO=" + codCliente + "";
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Abrimos y ejecutamos la conexion.
                Conn.Open();


                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);

                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }


            return objdt;
        }

        /// <summary>
        /// Same steps as infoReceptor, applied to tabla301.
        /// </summary>
        public DataTable infoReceptorProveedor(int codCliente)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();
            string consultaGS = "";

            try
            {
                consultaGS = "SELECT * FROM tabla301 WHERE CODIGO=" + codCliente + "";
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Abrimos y ejecutamos la conexion.
                Conn.Open();


                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);

                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }


            return objdt;
        }

        /// <summary>
        /// Returns the TABLA103 rows for one invoice number and series. A null serie becomes an
        /// empty literal, and quotes in it are doubled. On an OleDbException it returns null, not
        /// an empty table.
        /// </summary>
        public DataTable obtenerDetalleFacturas(int factura, string serie)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();
            string consultaGS = "";

            try
            {
                consultaGS = "SELECT * FROM TABLA103 WHERE FACTURA=" + factura + " AND SERIE='" + (serie ?? "").Replace("'", "''") + "'";
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Abrimos y ejecutamos la conexion.
                Conn.Open();


                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);


                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);


                return null;
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }


            return objdt;
        }

       

        /// <summary>
        /// Returns the TABLA313 rows for one invoice number and provider, limited to SERIE1 values
        /// C, CON and CRE. On an OleDbException it returns null.
        /// </summary>
        public DataTable obtenerDetalleFacturasCompra(int factura, int prove)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();
            string consultaGS = "";


            try
            {
                consultaGS = "SELECT * FROM TABLA313 WHERE FACTURA=" + factura + " AND provedor=" + prove + " AND (SERIE1='C' OR SERIE1='CON' OR SERIE1='CRE') ";
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Abrimos y ejecutamos la conexion.
                Conn.Open();


                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);


                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);


                return null;
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }


            return objdt;
        }


        /// <summary>
        /// Looks up the encabezado id for a key, passed as a parameter. With no matching row it
        /// returns 0. Unlike the other MySQL readers, it rethrows failures after logging and
        /// showing them, so callers such as registrarline stop at that point.
        /// </summary>
        public int obtenerIdEncabezado(string clave)
        {
            string consultaMysql = "";
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            int id = 0;

            try
            {
                consultaMysql = "SELECT id FROM encabezado WHERE clave=@clave";
                Conn = new MySqlConnection(connectionString);
                comm = new MySqlCommand(consultaMysql, Conn);
                comm.Parameters.AddWithValue("@clave", clave ?? "");
                comm.CommandTimeout = 180;
                AbrirConexion(Conn, comm);

                MySqlDataReader objReader = comm.ExecuteReader();

                // If several headers share the key, the id from the last row read wins.
                while (objReader.Read())
                {
                    id = objReader.GetInt32(0);
                }

                Conn.Close();
            }
            catch (Exception e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaMysql);
                MessageBox.Show(e.Message + ", StackTrace:  " + e.StackTrace);
                // With no id the lines would go in under a header that does not exist.
                throw;
            }
            finally
            {
                CerrarConexionMySql(Conn, comm);
            }

            return id;
        }


        /// <summary>
        /// Returns the TABLA250 rows with this invoice number in either of two series. factura goes
        /// in unquoted, so it must already be numeric text such as "1520"; an empty string leaves
        /// "FACTURA= AND" and gives invalid SQL. On an OleDbException it returns null.
        /// </summary>
        public DataTable obtenerDocumentoReferencia(string factura, string serie, string serie2)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();
            string consultaGS = "";

            try
            {
                consultaGS = "SELECT * FROM TABLA250 WHERE FACTURA=" + factura + " AND (SERIE='" + (serie ?? "").Replace("'", "''") + "' OR SERIE='" + (serie2 ?? "").Replace("'", "''") + "') ";
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();


                //Abrimos y ejecutamos la conexion.
                Conn.Open();


                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(consultaGS, Conn);
                adapter.Fill(objdt);


                Conn.Close();
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaGS);

                return null;
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }

            return objdt;
        }

        /// <summary>
        /// Reads the key of header id, takes the document type and number from fixed positions in
        /// that key, and writes estado into HACIENDA on the matching TABLA250 rows. For example, a
        /// key with "03" at index 29 and "0000000125" at index 31 yields UPDATE TABLA250 SET
        /// HACIENDA = 1 WHERE NUMNOTA = 125 AND SERIE IN ('NCC', 'NCR', 'NCT') when estado is 1.
        /// Errors are logged and shown, never thrown.
        /// </summary>
        public void actualizarEstadoHacienda(int estado, int id)
        {
            string consultaMysql = "";
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            string clave = "";

            try
            {
                // The id is written as a quoted literal; MySQL converts it to compare it with the
                // numeric column.
                consultaMysql = "SELECT clave FROM encabezado WHERE id='" + id + "'";
                Conn = new MySqlConnection(connectionString);
                comm = new MySqlCommand(consultaMysql, Conn);
                comm.CommandTimeout = 180;
                AbrirConexion(Conn, comm);

                MySqlDataReader objReader = comm.ExecuteReader();

                while (objReader.Read())
                {
                    clave = objReader.GetString(0);
                }

                Conn.Close();

                // With no header row the key stays empty, and a key shorter than 41 characters
                // makes Substring throw. Ten digits above 2147483647 make Convert.ToInt32 throw an
                // OverflowException. In all these cases the outer catch logs the error and no
                // update runs.
                int numero = Convert.ToInt32(clave.Substring(31, 10));
                // The document type in the key gives the series and the number column: notes are
                // numbered by NUMNOTA, invoices and tickets by FACTURA.
                string tipo = clave.Substring(29, 2);
                // Any type other than 02, 03 or 04, such as 01, falls through to the CON and CRE
                // series and is matched by FACTURA.
                string series = tipo == "02" ? "'NDE'" : tipo == "03" ? "'NCC', 'NCR', 'NCT'" : tipo == "04" ? "'TIQ'" : "'CON', 'CRE'";

                OleDbCommand objCom = null;
                OleDbConnection conn = new OleDbConnection();
                try
                {
                    conn.ConnectionString = ObtenerRutatbDF();

                    objCom = new OleDbCommand("UPDATE TABLA250 SET HACIENDA = " + estado + " WHERE " + (tipo == "02" || tipo == "03" ? "NUMNOTA" : "FACTURA") + " = " + numero + " AND SERIE IN (" + series + ")", conn);
                    objCom.Connection.Open();
                    objCom.ExecuteNonQuery();

                    conn.Close();
                }
                catch (OleDbException e)
                {
                    RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaMysql);
                    MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);
                }
                finally
                {
                    CerrarConexionOleDb(conn, objCom);
                }
            }
            catch (Exception e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaMysql);
                MessageBox.Show(e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                // This releases only the MySQL objects; the inner finally has already released the
                // OLE DB connection and command.
                CerrarConexionMySql(Conn, comm);
            }
        }

        /// <summary>
        /// Cuts a decimal to at most length fractional digits without rounding, by splitting its
        /// invariant text at the point. For example, 12.3456789 with length 5 becomes 12.34567, and
        /// -1.234567 becomes -1.23456, moving toward zero. A value with no point, such as 100,
        /// comes back unchanged.
        /// </summary>
        private decimal Truncate(decimal value, int length)
        {
            string[] decimales = value.ToString(CultureInfo.InvariantCulture).Split('.');
            if (decimales.Length < 2)
                return value;
            // When the fraction is shorter than length, the value is rebuilt from all of its
            // digits and so comes back unchanged; 1.5 with length 5 stays 1.5.
            if (decimales[1].Length >= length)
                return Convert.ToDecimal(decimales[0] + "." + decimales[1].Substring(0, length), CultureInfo.InvariantCulture);
            else
                return Convert.ToDecimal(decimales[0] + "." + decimales[1].Substring(0, decimales[1].Length), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Inserts one linea row for the header with this key, built from row i of lineaNueva.
        /// SUBTOTAL minus DESCUENTO is treated as an amount that includes 13 % tax. The tax is
        /// removed by dividing by 1.13 and then computed again, truncated to 5 decimals. For
        /// example, SUBTOTAL 113 with no discount gives 100, a tax of 13 and a total of 113.
        /// SUBTOTAL 100 gives a net of about 88.495575, a tax of 11.50442 and a total of about
        /// 99.999995, because only the tax is truncated.
        /// </summary>
        public void registrarline(DataTable lineaNueva, int i, string clave)
        {
            // This runs first, so a failed lookup throws before any insert. A key with no header
            // yields 0, and 0 is then written as id_encabezado.
            int id = obtenerIdEncabezado(clave);
            decimal subtotal;
            subtotal = 0;
            decimal porc;
            porc = 0;
            decimal impuestos;
            impuestos = 0;
            decimal desc;
            desc = 0;
            decimal total;
            total = 0;

            // SUBTOTAL is read without a guard, so DBNull or a missing column throws out of this
            // method.
            subtotal = Convert.ToDecimal(lineaNueva.Rows[i]["SUBTOTAL"]);
            try
            {
                // A missing, null or non-numeric DESCUENTO leaves desc at 0; only a positive
                // discount is then subtracted.
                desc = Convert.ToDecimal(lineaNueva.Rows[i]["DESCUENTO"]);
            }
            catch { }
            if (desc > 0)
            {
                subtotal -= desc;
            }

            subtotal = subtotal / Convert.ToDecimal(1.13);
            porc = 13;
            impuestos = subtotal * (porc / 100);
            impuestos = Truncate(impuestos, 5);
            total = subtotal + impuestos;

            string msg2 = "";
        // Only the key goes through MySqlHelper.EscapeString; all other values are numbers or
        // fixed text. Invariant formatting keeps the decimal separator a point whatever the
        // machine culture is. The line number is always 1, with fixed product codes and the detail
        // 'Nota'. The net amount fills precio_unitario, monto_total, subtotal and base_imponible,
        // and the tax fills both impuesto1_monto and impuesto_neto.
        msg2 = "insert into linea (`id_encabezado`, `clave`, `numero_linea`,`codigo_cabys`,`tipo_transaccion`, `tipo_cod_producto`,`codigo_producto`, `servicio`, `cantidad`, `unidad_medida`,`detalle`,`precio_unitario`, `monto_total`, `monto_descuento`, `naturaleza_descuento`," +
            "`subtotal`, base_imponible, `impuesto1_codigo`,`impuesto1_codigo_tarifa`, `impuesto1_tarifa`, `impuesto1_monto`, " +
            "`exoneracion1_incluir`, `exoneracion1_tipo_doc`, `exoneracion1_numero_doc`, `exoneracion1_institucion`, `exoneracion1_monto_exoneracion`, `exoneracion1_tarifa_exonerada`, `impuesto2_codigo`, " +
            " `impuesto2_tarifa`, `impuesto2_monto`, `exoneracion2_incluir`, `exoneracion2_tipo_doc`, `exoneracion2_numero_doc`, `exoneracion2_institucion`, `exoneracion2_monto_exoneracion`, `exoneracion2_tarifa_exonerada`, `impuesto_neto`, `monto_total_linea`)" +
            " value ( '" + id + "','" + MySqlHelper.EscapeString(clave ?? "") + "', '" + 1 + "', " +
            "'2820799990000','01', '01'," +
            "'9999999999', '" + 0 + "', '" + 1 + "', 'Unid', 'Nota', " +
            "'" + subtotal.ToString(CultureInfo.InvariantCulture) + "','" + subtotal.ToString(CultureInfo.InvariantCulture) + "', '" + 0 + "', '', '" + subtotal.ToString(CultureInfo.InvariantCulture) + "', '" + subtotal.ToString(CultureInfo.InvariantCulture) + "', " +
            "'01','08', '" + porc + "', '" + impuestos.ToString(CultureInfo.InvariantCulture) + "', '" + 0 + "', '','', '', '" + 0 + "', '" + 0 + "', '', '" + 0 + "', '" + 0 + "', '" + 0 + "', '" +
            "','', '', '" + 0 + "', '" + 0 + "', '" + impuestos.ToString(CultureInfo.InvariantCulture) + "', '" + total.ToString(CultureInfo.InvariantCulture) + "')";


            // actualizarTablas logs and shows a failed insert but does not throw, so this method
            // returns normally either way.
            actualizarTablas(msg2);
        }

        /// <summary>
        /// Runs any statement, with optional parameters, against the connectionString database
        /// through ExecuteReader, and returns no row count. Errors are logged and shown, not
        /// thrown.
        /// </summary>
        public void actualizarTablas(string consulta, params MySqlParameter[] parametros)
        {
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            try
            {
                Conn = new MySqlConnection(connectionString);
                comm = new MySqlCommand(consulta, Conn);
                comm.Parameters.AddRange(parametros);
                comm.CommandTimeout = 180;
                AbrirConexion(Conn, comm);

                MySqlDataReader objReader = comm.ExecuteReader();

                Conn.Close();

            }
            catch (Exception e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consulta);
                MessageBox.Show(e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionMySql(Conn, comm);
            }
        }

        /// <summary>
        /// Returns the key when a header with it is stored, otherwise an empty string. A failed
        /// lookup also returns an empty string, so it cannot be told apart from a key that is not
        /// stored.
        /// </summary>
        public string validarRepetidos(string clave)
        {
            string consultaMysql = "";
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            string clavee = "";

            try
            {
                consultaMysql = "SELECT clave FROM encabezado WHERE clave=@clave";
                Conn = new MySqlConnection(connectionString);
                comm = new MySqlCommand(consultaMysql, Conn);
                comm.Parameters.AddWithValue("@clave", clave ?? "");
                comm.CommandTimeout = 180;
                AbrirConexion(Conn, comm);

                MySqlDataReader objReader = comm.ExecuteReader();

                while (objReader.Read())
                {
                    clavee = objReader.GetString(0);
                }

                Conn.Close();
            }
            catch (Exception e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaMysql);
                MessageBox.Show(e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionMySql(Conn, comm);
            }

            return clavee;
        }

        /// <summary>
        /// Returns the highest line number stored under header id. It returns 0 when the header has
        /// no lines or when the query fails, since errors are logged and shown, not thrown.
        /// </summary>
        public int validarRepetidosLineas(int id)
        {
            string consultaMysql = "";
            MySqlConnection Conn = null;
            MySqlCommand comm = null;
            int idd = 0;

            try
            {
                // The number of the last line stored under the header, or 0 when it has none.
                consultaMysql = "SELECT IFNULL(MAX(numero_linea), 0) FROM linea WHERE id_encabezado=@id";
                Conn = new MySqlConnection(connectionString);
                comm = new MySqlCommand(consultaMysql, Conn);
                comm.Parameters.AddWithValue("@id", id);
                comm.CommandTimeout = 180;
                AbrirConexion(Conn, comm);

                MySqlDataReader objReader = comm.ExecuteReader();

                while (objReader.Read())
                {
                    // IFNULL guarantees one non-null row, so GetInt32 never meets DBNull, even for
                    // a header with no lines.
                    idd = objReader.GetInt32(0);
                }

                Conn.Close();
            }
            catch (Exception e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + consultaMysql);
                MessageBox.Show(e.Message + ", StackTrace:  " + e.StackTrace);
            }
            finally
            {
                CerrarConexionMySql(Conn, comm);
            }

            return idd;
        }

        /// <summary>
        /// Runs a purchase query against the dBASE store, marks TABLA350 rows as TRIBUTA =
        /// 'TERMINADO' by FACTURA and CODIGO, then runs the query again and returns the second
        /// result. The query must return SERIE, SERIE2, simpli, Factura and CODIGO. An
        /// OleDbException is logged and shown, and the method returns null.
        /// </summary>
        public DataTable Obtenerfacturacompra(string query)
        {
            OleDbConnection Conn = new OleDbConnection();
            OleDbDataAdapter adapter = null;
            DataTable objdt = new DataTable();

            try
            {
                //Usamos la librería Microsoft.Jet.OLEDB.4.0 y la Clase OleDbConnection System.Data.OleDb
                Conn.ConnectionString = ObtenerRutatbDF();

                //Abrimos y ejecutamos la conexion.
                Conn.Open();

                //Se utiliza el objeto command y Datatable para extraer los datos.
                adapter = new OleDbDataAdapter(query, Conn);
                objdt = new DataTable();
                adapter.Fill(objdt);

                for (int i = 0; i <= objdt.Rows.Count - 1; i++)
                {
                    string SERIE = Convert.ToString(objdt.Rows[i]["SERIE"]);
                    string SERIE2 = Convert.ToString(objdt.Rows[i]["SERIE2"]);
                    string simpli = Convert.ToString(objdt.Rows[i]["simpli"]);
                    // For example, a CON or CRE row with simpli "1" is skipped, the same series
                    // with simpli "0" is marked, and a row in any other series is marked whatever
                    // its simpli value.
                    if (SERIE == "CON" || SERIE == "CRE")
                    {
                        if (simpli == "1")
                        {
                        }
                        else
                        {
                            if (String.IsNullOrEmpty(Convert.ToString(objdt.Rows[i]["Factura"])))
                            {

                            }
                            else
                            {
                                int Factura = Convert.ToInt32(objdt.Rows[i]["factura"]);
                                // CODIGO goes in unquoted, so its text must be a valid number for
                                // the SQL to parse.
                                modificarEstado("UPDATE TABLA350 SET TRIBUTA ='TERMINADO' WHERE FACTURA =" + objdt.Rows[i]["FACTURA"] + " AND CODIGO = " + objdt.Rows[i]["CODIGO"]);
                            }
                        }
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(Convert.ToString(objdt.Rows[i]["Factura"])))
                        {

                        }
                        else
                        {
                            int Factura = Convert.ToInt32(objdt.Rows[i]["factura"]);
                            modificarEstado("UPDATE TABLA350 SET TRIBUTA ='TERMINADO' WHERE FACTURA =" + objdt.Rows[i]["FACTURA"] + " AND CODIGO = " + objdt.Rows[i]["CODIGO"]);
                        }
                    }
                }

                // As in ObtenerConjuntoGS, the refill returns the rows as they stand after the
                // TRIBUTA updates.
                objdt.Clear();

                adapter = new OleDbDataAdapter(query, Conn);
                adapter.Fill(objdt);

                Conn.Close();
                Console.WriteLine("Conectado con exito");
            }
            //Si los datos que se buscan no están presentes ó si la BD no es localizada y ocurre una excepción
            catch (OleDbException e)
            {
                RegistrarError("Error: " + e.Message + ", StackTrace:  " + e.StackTrace + ", SQL: " + query);
                //Si genera, mostraremos el mensaje de la excepción que se ha generado en el mensaje.
                MessageBox.Show("Error: " + e.Message + ", StackTrace:  " + e.StackTrace);

                return null;
            }
            finally
            {
                CerrarConexionOleDb(Conn, null);
                if (adapter != null)
                    adapter.Dispose();
            }

            return objdt;
        }

        /// <summary>
        /// Posts an error message as JSON to VariableGlobales.URLMonitor + "RegistrarError". The
        /// body carries the usuario, password, emitter identification, emitter name and branch from
        /// the session header, plus the message, which is cut to 1000 characters and then Base64
        /// encoded. It sends nothing when there is no session header, and it swallows every
        /// exception, so a call from a catch block never throws a second error.
        /// </summary>
        public void RegistrarError(string MensajeError)
        {
            try
            {
                Encabezado c = new Encabezado();
                DataTable encabezado = c.ObtenerEncabezadoSesion();
                // With no session header there is nothing to identify the sender, so no message is
                // sent.
                if (encabezado.Rows.Count == 0)
                    return;

                RestClient rClient = new RestClient(VariableGlobales.URLMonitor + "RegistrarError");
                RestRequest request = new RestRequest();
                request.Timeout = 180000;
                request.Method = Method.POST;
                request.RequestFormat = DataFormat.Json;
                // The cut happens before encoding. 1000 ASCII characters become 1000 UTF-8 bytes
                // and then 1336 Base64 characters; characters outside ASCII take more bytes each.
                if (MensajeError.Length > 1000)
                    MensajeError = MensajeError.Substring(0, 1000);

                MensajeError = Base64Encode(MensajeError);

                // Sucursal passes through Convert.ToInt32 and back to text, so a stored "003" is
                // sent as "3".
                string body = JsonConvert.SerializeObject(new
                {
                    EmailUsuario = Convert.ToString(encabezado.Rows[0]["usuario"]),
                    PassUsuario = Convert.ToString(encabezado.Rows[0]["password"]),
                    Cedula = Convert.ToString(encabezado.Rows[0]["emisor_identificacion"]),
                    Nombre = Convert.ToString(encabezado.Rows[0]["emisor_nombre"]),
                    Sucursal = Convert.ToString(Convert.ToInt32(encabezado.Rows[0]["sucursal"])),
                    Mensaje = MensajeError
                });
                request.AddBody(body);

                IRestResponse response = rClient.Execute(request);
                if (response.Content == "")
                    return;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Encodes the text as UTF-8 bytes and then as Base64; for example, "Error" becomes
        /// "RXJyb3I=".
        /// </summary>
        private string Base64Encode(string cadena)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(cadena);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
}
