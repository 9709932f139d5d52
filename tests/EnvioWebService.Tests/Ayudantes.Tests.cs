/*
 * Calls helpers of the Welravel assembly straight from the tests and checks what they do to files,
 * processes and the databases. The class is in the BaseDatos collection, so xUnit runs its tests
 * one at a time with the other database tests, and each test gets a fresh instance with its own
 * temporary folder. The updater test serves a zip from a ServidorAPI, downloads it, unpacks it and
 * starts a script from it. The other tests seed rows in encabezado or in the point-of-sale table
 * and compare the counts, dates or values the helpers read back. Dispose removes the folder and
 * the old database's rows before the base class's cleanup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Welravel;
using Xunit;

namespace EnvioWebService.Tests
{
    /// <summary>
    /// Parts of the program that nothing in it calls yet, called directly.
    /// </summary>
    [Collection("BaseDatos")]
    public class AyudantesTests : PruebaBaseDatos
    {
        /// <summary>
        /// Unique per instance and ending in a slash, so paths are built by plain concatenation; a
        /// test may never create it, which is why Dispose checks that it exists first.
        /// </summary>
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), "ayudantes_" + Guid.NewGuid().ToString("N")) + "/";

        public override void Dispose()
        {
            if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
            // Clears the old database's header table, which LaBaseDeDatosViejaYLaNuevaSeAlternan
            // writes to by its qualified name.
            BaseDatos.Ejecutar("DELETE FROM webservice43.encabezado");
            base.Dispose();
        }

        [Fact]
        public void ElActualizadorDescargaDescomprimeYAbreElNuevoSistema()
        {
            using (ServidorAPI servidor = new ServidorAPI())
            {
                // The archive is saved in the server's folder so the download below can fetch it
                // by name; its single top folder, Version2, is what must remain at the target
                // after unzipping.
                using (ZipFile zip = new ZipFile())
                {
                    zip.AddEntry("Version2/programa.sh", "#!/bin/sh\npwd > abierto.txt\n");
                    zip.AddEntry("Version2/leame.txt", new string('x', 5000));
                    zip.Save(Path.Combine(servidor.Carpeta, "actualizacion.zip"));
                }
                long tamano = new FileInfo(Path.Combine(servidor.Carpeta, "actualizacion.zip")).Length;
                List<int[]> avisos = new List<int[]>();
                // Records each progress event as downloaded and total, so the order and sums can
                // be checked once the download is over.
                actualizador_automatico.BytesDownloadedEventHandler aviso = e => avisos.Add(new[] { e.downloaded, e.total });
                actualizador_automatico.bytesDownloaded += aviso;
                try
                {
                    Assert.True(actualizador_automatico.Descargar_archivos("http://127.0.0.1:8085/", "actualizacion.zip", carpeta + "descargas/"));
                    // A name the server doesn't have makes the download report false rather than
                    // throw.
                    Assert.False(actualizador_automatico.Descargar_archivos("http://127.0.0.1:8085/", "no_existe.zip", carpeta + "descargas/"));
                }
                finally
                {
                    // The event is static, so the handler is removed even when an assertion fails;
                    // otherwise it would keep collecting during later tests.
                    actualizador_automatico.bytesDownloaded -= aviso;
                }
                Assert.Equal(tamano, new FileInfo(carpeta + "descargas/actualizacion.zip").Length);
                // First the total, then each block read, then the total again.
                Assert.Equal(new[] { 0, (int)tamano }, avisos[0]);
                Assert.All(avisos, a => Assert.Equal(tamano, a[1]));
                // For a 300-byte file read as 200 and then 100, the events would be (0,300),
                // (200,300), (100,300), (300,300): every total is 300, the middle counts add up to
                // 300 and the last count is 300.
                Assert.Equal(tamano, avisos.GetRange(1, avisos.Count - 2).ConvertAll(a => a[0]).Sum());
                Assert.Equal((int)tamano, avisos[avisos.Count - 1][0]);

                // The target folder is replaced by the zip's contents.
                Directory.CreateDirectory(carpeta + "sistema/Version1");
                Assert.True(actualizador_automatico.Descomprimir_archivos(carpeta + "descargas/actualizacion.zip", carpeta + "sistema"));
                Assert.Equal(new[] { "Version2" }, Array.ConvertAll(Directory.GetDirectories(carpeta + "sistema"), Path.GetFileName));
                // A missing archive gives false rather than an exception.
                Assert.False(actualizador_automatico.Descomprimir_archivos(carpeta + "descargas/no_existe.zip", carpeta + "sistema"));

                string version = carpeta + "sistema/Version2";
                // The script must be executable to be started, so chmod runs and is waited for
                // before the launch.
                Process.Start("chmod", "+x " + version + "/programa.sh").WaitForExit();
                // The second argument is the working directory: the script writes pwd to
                // abierto.txt, so the file's text shows where it ran.
                Assert.True(actualizador_automatico.Abrir_nuevo_sistema(version + "/programa.sh", version));
                // Polls up to 50 times at 100 ms, five seconds in all, for the started script,
                // then waits once more so its write is finished before the file is read.
                for (int i = 0; i < 50 && !File.Exists(version + "/abierto.txt"); i++) Thread.Sleep(100);
                Thread.Sleep(100);
                Assert.Equal(version, File.ReadAllText(version + "/abierto.txt").Trim());

                // The shortcut needs the Windows shell's COM class. Mono has no COM: the CLSID gives a
                // __ComObject type, and creating it aborts the runtime (SIGABRT, exit 134) before the
                // method's catch can return false; so it is followed in a process of its own.
                string llamada = "var t = System.Reflection.Assembly.LoadFrom(\"" + typeof(clsDataBase).Assembly.Location +
                    "\").GetType(\"Welravel.actualizador_automatico\"); print(t.GetMethod(\"Crear_acceso_directo\").Invoke(null, new object[] { \"EnvioWebService\", \"programa.sh\", \"\" }));";
                // Both streams are redirected to capture the crash text;
                // MONO_DEBUG=no-gdb-backtrace keeps Mono from calling gdb for a backtrace when it
                // aborts.
                Process acceso = Process.Start(new ProcessStartInfo("csharp", "-e '" + llamada + "'") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, EnvironmentVariables = { ["MONO_DEBUG"] = "no-gdb-backtrace" } });
                string salida = acceso.StandardOutput.ReadToEnd() + acceso.StandardError.ReadToEnd();
                acceso.WaitForExit();
                Assert.Equal(134, acceso.ExitCode);
                Assert.Contains("DllNotFoundException", salida);
            }
        }

        [Fact]
        public void LasCifrasDeEstadisticasCuentanLasFilas()
        {
            // With no rows, the earliest and latest dates come back as empty strings, not as an
            // error.
            Estadisticas.ObtenerFechaMinimaMaxima();
            Assert.Equal(new[] { "", "" }, new[] { Estadisticas.fecha_minima, Estadisticas.fecha_maxima });

            DateTime hoy = DateTime.Today;
            // Columns per row: clave, fecha, estado_envio, mensaje_envio, estado_hacienda. The
            // dates lie 10, 100, 200, 400 and 5 days back, so each window of the statistics takes
            // a different subset.
            object[][] filas = {
                new object[] { "A", hoy.AddDays(-10), "1", "", "1" },
                new object[] { "B", hoy.AddDays(-100), null, "Error de validación en el API: La descripción del producto no puede venir vacía", "0" },
                new object[] { "C", hoy.AddDays(-200), "", "Error de validación en el API: El número de identificación del receptor en el documento xml es de tipo 01 y debe tener 9 dígitos", "3" },
                new object[] { "D", hoy.AddDays(-400), "", "Error de validación en el API: DetalleServicio está incompleto. Lista esperada de elementos posibles: LineaDetalle", "0" },
                new object[] { "E", hoy.AddDays(-5), "", "Error al enviar al API: sin conexión", "0" },
            };
            foreach (object[] fila in filas)
                BaseDatos.Insertar("encabezado", "_44", 1, "clave", fila[0], "fecha", fila[1], "estado_envio", fila[2], "mensaje_envio", fila[3], "estado_hacienda", fila[4]);

            DataRow local30 = Estadisticas.ObtenerLocal30().Rows[0];
            // Last 30 days: A and E, so 2; only E is unsent, so 1 pending.
            Assert.Equal(new[] { 2L, 1L }, new[] { Convert.ToInt64(local30["total_general"]), Convert.ToInt64(local30["total_pendiente"]) });
            DataRow local365 = Estadisticas.ObtenerLocal365().Rows[0];
            // Last 365 days: A, B, C and E, so 4; B, C and E are unsent, so 3, which counts B's
            // NULL estado_envio as pending just like an empty one.
            Assert.Equal(new[] { 4L, 3L }, new[] { Convert.ToInt64(local365["total_general"]), Convert.ToInt64(local365["total_pendiente"]) });
            DataRow general = Estadisticas.ObtenerLocalGeneral().Rows[0];
            // Over all dates B, C, D and E are pending, and B, C and D each match one of the three
            // API messages, giving 4, 1, 1 and 1.
            Assert.Equal(new[] { 4L, 1L, 1L, 1L }, new[] { "total_pendiente", "pendientes_detalle_vacio", "pendientes_cedula_incorrecta", "pendientes_sin_lineas" }
                .Select(c => Convert.ToInt64(general[c])).ToArray());
            Assert.Equal(4, Estadisticas.ObtenerTotalPendientes());
            // By estado_hacienda: 0 on B, D and E gives 3 pending, 1 on A gives 1 accepted, and 3
            // on C gives 1 rejected.
            Assert.Equal(new[] { 3, 1, 1 }, new[] { Estadisticas.ObtenerTotalEstadoPendiente(), Estadisticas.ObtenerTotalEstadoAceptado(), Estadisticas.ObtenerTotalEstadoRechazado() });
            Estadisticas.ObtenerFechaMinimaMaxima();
            // The dates are compared as DateTime.ToString() text in the current culture: D is the
            // oldest at 400 days back and E the newest at 5.
            Assert.Equal(hoy.AddDays(-400).ToString(), Estadisticas.fecha_minima);
            Assert.Equal(hoy.AddDays(-5).ToString(), Estadisticas.fecha_maxima);
        }

        [Fact]
        public void LasComprobacionesDelEquipoDicenQueNoHayServicioMySqlNiInternet()
        {
            // MariaDB runs here as mariadbd: there is no MySQL57, MySQL56 or mysql service (Mono's
            // ServiceController finds none) and no process named mysql, so the check says false ...
            Assert.False(Estadisticas.MysqIsRunning());
            // ... until any process named mysql runs.
            Directory.CreateDirectory(carpeta);
            // A copy of sleep named mysql gives a running process with that name; the argument 30
            // keeps it alive far longer than the check needs.
            File.Copy("/bin/sleep", carpeta + "mysql");
            Process.Start("chmod", "+x " + carpeta + "mysql").WaitForExit();
            using (Process mysql = Process.Start(carpeta + "mysql", "30"))
            {
                // Gives the process time to start before the check looks for it.
                Thread.Sleep(500);
                Assert.True(Estadisticas.MysqIsRunning());
                // Ended here, because disposing the Process object only releases the handle and
                // would leave the program running.
                mysql.Kill();
            }
            // This machine reaches no host outside it, so the probe's request fails.
            Assert.False(Estadisticas.CheckForInternetConnection());
        }

        [Fact]
        public void LaBaseDeDatosViejaYLaNuevaSeAlternan()
        {
            // The same table exists in webservice43 and in the tests' default database; one row in
            // each shows which table an unqualified query reaches.
            BaseDatos.Ejecutar("INSERT INTO webservice43.encabezado (clave) VALUES ('vieja')");
            BaseDatos.Ejecutar("INSERT INTO encabezado (clave) VALUES ('nueva')");
            clsDataBase baseDatos = new clsDataBase();

            // After this switch, an unqualified encabezado means the old database's table; after
            // the next switch it means the new one's.
            baseDatos.CambioBaseDatosVieja();
            Assert.Equal("vieja", baseDatos.ObtenerConjunto("SELECT clave FROM encabezado").Rows[0]["clave"]);
            baseDatos.CambioBaseDatosNueva();
            Assert.Equal("nueva", baseDatos.ObtenerConjunto("SELECT clave FROM encabezado").Rows[0]["clave"]);
        }

        [Fact]
        public void ModificarEstadoHaciendaCorreEnElPuntoDeVenta()
        {
            using (PuntoVenta puntoVenta = new PuntoVenta())
            {
                // Two rows in the point-of-sale table, and the update targets only one, so the
                // other shows that nothing else was touched.
                puntoVenta.Ejecutar("INSERT INTO TABLA250 (FACTURA, SERIE) VALUES (101, 'CON'), (102, 'CON')");

                new clsDataBase().modificarEstadoHacienda("UPDATE TABLA250 SET HACIENDA = 3 WHERE FACTURA = 102");

                // Ordered by FACTURA: the untouched row still holds DBNull and the updated one
                // holds 3 as a decimal.
                Assert.Equal(new object[] { DBNull.Value, 3m }, puntoVenta.Consultar("SELECT HACIENDA FROM TABLA250 ORDER BY FACTURA").Rows.Cast<DataRow>().Select(r => r["HACIENDA"]).ToArray());
            }
        }
    }
}
