/*
 * Answers status questions for the sending service: whether MySQL is running, whether the internet
 * can be reached, and counts and dates over the encabezado table. Every query goes through one
 * shared clsDataBase instance. Rows with estado_envio '1' count as sent, and any other value or
 * NULL counts as pending. Most methods return their result, but ObtenerFechaMinimaMaxima writes it
 * into the static fields fecha_maxima and fecha_minima, so callers must call it before reading
 * them.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;

namespace Welravel
{
    public static class Estadisticas
    {

        /// <summary>
        /// Static, so every statistics call uses this same database object.
        /// </summary>
        static EnvioWebService.clsDataBase BaseDatos = new EnvioWebService.clsDataBase();

        public static bool MysqIsRunning()
        {
            // The checks run in order and the first true one ends the chain. The result is false
            // only when all four fail. Each helper turns any exception into false, so an
            // uninstalled service name just moves on to the next check.
            if (Mysq57IsRunning()) return true;
            else if (Mysq56IsRunning()) return true;
            else if (MysqGeneralIsRunning()) return true;
            else if (MysqProcesoIsRunning()) return true;
            else return false;
        }

        static bool Mysq57IsRunning()
        {
            try
            {
                // Reading Status on a service name that is not installed throws. The catch below
                // turns that into false.
                using (ServiceController service = new ServiceController("MySQL57"))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        static bool Mysq56IsRunning()
        {
            try
            {
                using (ServiceController service = new ServiceController("MySQL56"))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        static bool MysqGeneralIsRunning()
        {
            try
            {
                using (ServiceController service = new ServiceController("mysql"))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        static bool MysqProcesoIsRunning()
        {
            try
            {

                // Returns an empty array when no process has this exact name. The Length test then
                // gives false.
                var p = Process.GetProcessesByName("mysql");

                if (p != null && p.Length >= 1 && p[0] != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }
        }

        public static bool CheckForInternetConnection()
        {
            try
            {
                // The stream is opened and disposed without reading the body. A DNS failure,
                // timeout or error status throws, which gives false.
                using (var client = new WebClient())
                using (client.OpenRead("http://clients3.google.com/generate_204"))
                    return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Only ObtenerFechaMinimaMaxima fills these. An empty string means it has not run yet, or
        /// the table has no dates.
        /// </summary>
        public static string fecha_maxima = "";
        public static string fecha_minima = "";

        public static DataTable ObtenerLocal30()
        {
            string Comando = "SELECT COUNT(*) AS total_general, COALESCE(SUM(IF(estado_envio <> '1' OR estado_envio IS NULL, 1, 0)), 0) AS total_pendiente FROM encabezado WHERE DATE(fecha) >= '";
            DateTime fecha = DateTime.Now;
            // The cutoff is a date only, compared with DATE(fecha). When run on day D, every row
            // dated D-30 counts, at any hour of that day.
            fecha = fecha.AddDays(-30);
            // COALESCE is needed because SUM over zero matching rows yields NULL rather than 0.
            Comando += fecha.ToString("yyyy-MM-dd") + "'";

            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            return dttDatos;
        }

        public static DataTable ObtenerLocal365()
        {
            // Same window logic as ObtenerLocal30 but 365 days back. COUNT skips the NULLs from
            // IF, so it already yields 0 without COALESCE.
            string Comando = "SELECT COUNT(*) AS total_general, COUNT(IF(estado_envio <> '1' OR estado_envio IS NULL, 1, NULL)) AS total_pendiente FROM encabezado WHERE DATE(fecha) >= '";
            DateTime fecha = DateTime.Now;
            fecha = fecha.AddDays(-365);
            Comando += fecha.ToString("yyyy-MM-dd") + "'";

            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            return dttDatos;
        }

        public static DataTable ObtenerLocalGeneral()
        {
            // Counts pending rows only. Each sub-count matches a fixed error text inside
            // mensaje_envio with LIKE, so changing that message wording stops the match. A row can
            // match several texts or none, so the sub-counts need not add up to total_pendiente.
            string Comando = "SELECT COUNT(*) AS total_pendiente, COUNT(IF(mensaje_envio LIKE '%La descripción del producto no puede venir vacía%', 1, NULL)) AS pendientes_detalle_vacio, COUNT(IF(mensaje_envio LIKE '%El número de identificación del receptor en el documento xml es de tipo%', 1, NULL)) AS pendientes_cedula_incorrecta, COUNT(IF(mensaje_envio LIKE '%DetalleServicio está incompleto. Lista esperada de elementos posibles: LineaDetalle%', 1, NULL)) AS pendientes_sin_lineas FROM encabezado WHERE (estado_envio <> '1' OR estado_envio IS NULL)";
            
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            return dttDatos;
        }

        public static int ObtenerTotalGeneral()
        {
            string Comando = "SELECT COUNT(*) AS total_general FROM encabezado";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            // The 0 fallback covers a result with no rows.
            if (dttDatos.Rows.Count > 0)
                return Convert.ToInt32(dttDatos.Rows[0]["total_general"]);
            else
                return 0;
        }

        public static int ObtenerTotalEnviado()
        {
            string Comando = "SELECT COUNT(*) AS total_enviado FROM encabezado WHERE estado_envio = 1";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            if (dttDatos.Rows.Count > 0)
                return Convert.ToInt32(dttDatos.Rows[0]["total_enviado"]);
            else
                return 0;
        }

        public static int ObtenerTotalPendientes()
        {
            // The alias total_enviado is reused here for the pending count. The read below must
            // use the same alias.
            string Comando = "SELECT COUNT(*) AS total_enviado FROM encabezado WHERE (estado_envio <> '1' OR estado_envio IS NULL)";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            if (dttDatos.Rows.Count > 0)
                return Convert.ToInt32(dttDatos.Rows[0]["total_enviado"]);
            else
                return 0;
        }

        public static int ObtenerTotalEstadoPendiente()
        {
            // Includes rows reset to 0 by ActualizarEncabezado on each send, and rows whose state
            // 5 ActualizarEncabezadoEstados rewrites to 0.
            string Comando = "SELECT COUNT(*) AS total_estado FROM encabezado WHERE estado_hacienda = 0";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            if (dttDatos.Rows.Count > 0)
                return Convert.ToInt32(dttDatos.Rows[0]["total_estado"]);
            else
                return 0;
        }

        public static int ObtenerTotalEstadoAceptado()
        {
            string Comando = "SELECT COUNT(*) AS total_estado FROM encabezado WHERE estado_hacienda = 1";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            if (dttDatos.Rows.Count > 0)
                return Convert.ToInt32(dttDatos.Rows[0]["total_estado"]);
            else
                return 0;
        }

        public static int ObtenerTotalEstadoRechazado()
        {
            // Counts rows whose Hacienda state is 3.
            string Comando = "SELECT COUNT(*) AS total_estado FROM encabezado WHERE estado_hacienda = 3";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            if (dttDatos.Rows.Count > 0)
                return Convert.ToInt32(dttDatos.Rows[0]["total_estado"]);
            else
                return 0;
        }

        public static void ObtenerFechaMinimaMaxima()
        {
            // Cleared first, so an empty or NULL result does not leave values from an earlier
            // call.
            fecha_maxima = "";
            fecha_minima = "";
            string Comando = "SELECT MAX(fecha) AS maxima, MIN(fecha)AS minima FROM encabezado";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            if (dttDatos.Rows.Count > 0)
            {
                // MAX and MIN are NULL when the table is empty, so the fields stay empty. ToString
                // uses the current culture's date format.
                if (dttDatos.Rows[0]["maxima"] != DBNull.Value)
                    fecha_maxima = Convert.ToDateTime(dttDatos.Rows[0]["maxima"]).ToString();

                if (dttDatos.Rows[0]["minima"] != DBNull.Value)
                    fecha_minima = Convert.ToDateTime(dttDatos.Rows[0]["minima"]).ToString();
            }
        }

    }
}
