/*
 * Runs the program's timer step and its uninstaller end to end. A step goes through
 * ResponderMensajes, which closes every message box the step raises so the test never waits on a
 * user; other test classes reuse it. One test feeds a sale and a simplified purchase into a fresh
 * point-of-sale file and follows both to stored, sent and answered documents. Another points ruta
 * at a missing file and checks that the failure is logged while sending still runs. The last
 * starts two sleeping processes in a temporary install folder and expects the uninstaller to end
 * only the one named EnvioWebService and remove the folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EnvioWebService.Tests
{
    [Collection("BaseDatos")]
    public class InicioTests : PruebaBaseDatos
    {
        /// <summary>
        /// Runs accion with a user answering every message box it shows.
        /// </summary>
        internal static void ResponderMensajes(Action accion)
        {
            // A Windows Forms timer ticks only while messages are pumped on this thread, which a
            // modal message box does. The 200 ms interval sets how soon a box is answered.
            using (Timer usuario = new Timer { Interval = 200 })
            {
                usuario.Tick += (sender, e) =>
                {
                    // ToArray takes a copy first, because closing a form changes
                    // Application.OpenForms while it is being walked.
                    foreach (Form ventana in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToArray())
                        ventana.Close();
                };
                usuario.Start();
                accion();
            }
        }

        /// <summary>
        /// One timer step with a user answering every message box the step shows.
        /// </summary>
        private static void PasoDelTemporizador()
        {
            ResponderMensajes(Program.EjecutarCiclo);
        }

        [Fact]
        public void UnPasoLlevaUnaFacturaDelPuntoDeVentaHastaAceptada()
        {
            using (ServidorAPI servidor = new ServidorAPI())
            using (PuntoVenta puntoVenta = new PuntoVenta())
            {
                puntoVenta.Ejecutar("INSERT INTO TABLA250 (FACTURA, SERIE, SERIE2, CODIGO, FECHACREA, HORA, EFECTIVO, MONTO) VALUES (101, 'CON', 'CON', 0, '2025-11-05', '10:15:30', 1130, 1130)");
                puntoVenta.Ejecutar("INSERT INTO TABLA103 (FACTURA, SERIE, CODIGO, ARTICULO, CABYS, FAMILIA, CANTIDAD, PVENTA, DESCUENTO, CODIMPU, TARIFA, IMPUESTO, BASE) " +
                    "VALUES (101, 'CON', 'P1', 'Arroz', '2820799990000', 1, 2, 500, 0, 1, 8, 13, 100)");
                puntoVenta.Ejecutar("INSERT INTO tabla301 (CODIGO, NOMBRE, RAZON, TIPOCED, CEDULA, ACTIVIDAD, PROVIN, CANTON, DISTRITO, DIRECCION, TELEFONO, EMAIL) " +
                    "VALUES (5, 'Finca', 'María Solís', '1', '204560789', '11101', '2', '01', '01', 'Alajuela', '', '')");
                puntoVenta.Ejecutar("INSERT INTO TABLA350 (FACTURA, SERIE, SERIE2, SIMPLI, CODIGO, CONSECUTIV, FECHACREA, MONTOFAC) VALUES (501, 'CON', 'CON', '1', 5, '1', '2025-11-05', 3000)");
                puntoVenta.Ejecutar("INSERT INTO TABLA313 (FACTURA, PROVEDOR, SERIE1, CODIGO, ARTICULO, NOMBRE, CABYS, CANTIDAD, PCOSTO, DESCUENTO, CODIMPU, TARIFA, IMPUESTO, BASE) " +
                    "VALUES (501, 5, 'CON', 'L1', 'Leche', 'Leche', '0111100000100', 3, 1000, 0, 1, 1, 0, 100)");

                PasoDelTemporizador();

                // The purchase's tipo_documento sorts after the sale's, so Rows[1] is the purchase
                // checked below.
                DataTable documentos = BaseDatos.Consultar("SELECT * FROM encabezado ORDER BY tipo_documento");
                Assert.Equal(2, documentos.Rows.Count);
                foreach (DataRow documento in documentos.Rows)
                {
                    Assert.Equal("1", documento["estado_envio"]);
                    Assert.Equal("1", documento["estado_hacienda"]);
                    // Each stored key must have reached the ServidorAPI fixture.
                    Assert.NotNull(servidor.Documento((string)documento["clave"]));
                }
                Assert.Equal("FacturaElectronicaCompra", servidor.Documento((string)documentos.Rows[1]["clave"]).Name.LocalName);
                // Both source rows are marked, so the next step does not take them again.
                Assert.Equal("TERMINADO", puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA250").Rows[0]["TRIBUTA"]);
                Assert.Equal("TERMINADO", puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA350").Rows[0]["TRIBUTA"]);
            }
        }

        [Fact]
        public void UnaParteQueFallaSeReportaYLasSiguientesCorren()
        {
            using (ServidorAPI servidor = new ServidorAPI())
            {
                // ruta names a point-of-sale database that is not there.
                BaseDatos.Ejecutar("INSERT INTO ruta VALUES ('/no/existe/punto_venta.db')");
                int factura = EnvioTests.Encabezado("01", 1);
                EnvioTests.Linea(factura, 1);

                PasoDelTemporizador();

                // The sending part still answers for the header even though reading the
                // point-of-sale file failed.
                Assert.Equal("1", BaseDatos.Consultar("SELECT estado_hacienda FROM encabezado").Rows[0]["estado_hacienda"]);
                string registro = File.ReadAllText(Path.Combine(servidor.Carpeta, "RegistrarError.log"));
                // Both the sales read and the purchase read are tried, and each failure is written
                // to the log.
                Assert.Contains("SELECT * FROM TABLA250", registro);
                Assert.Contains("SELECT * FROM TABLA350", registro);
            }
        }

        [Fact]
        public void ElDesinstaladorTerminaElProgramaYBorraLaInstalacion()
        {
            string raiz = Path.Combine(Path.GetTempPath(), "instalacion_" + Guid.NewGuid().ToString("N"));
            string version = Path.Combine(raiz, "\\Version1");
            Directory.CreateDirectory(version);
            File.Copy(Path.Combine(PuntoVenta.Raiz, "001_Desinstalador", "bin", "Debug", "net48", "Desinstalador.exe"), Path.Combine(version, "Desinstalador.exe"));
            // Copies of /bin/sleep give one running process with the program's executable name and
            // one with another name.
            File.Copy("/bin/sleep", Path.Combine(raiz, "EnvioWebService"));
            File.Copy("/bin/sleep", Path.Combine(raiz, "OtroPrograma"));
            Process.Start("chmod", "+x \"" + raiz + "/EnvioWebService\" \"" + raiz + "/OtroPrograma\"").WaitForExit();
            // The argument keeps each process alive for 120 seconds, longer than the uninstaller
            // is given to finish.
            Process envio = Process.Start(Path.Combine(raiz, "EnvioWebService"), "120");
            Process otro = Process.Start(Path.Combine(raiz, "OtroPrograma"), "120");
            try
            {
                // With UseShellExecute false, mono is started directly, with the exe path quoted.
                Process desinstalador = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(version, "Desinstalador.exe") + "\"") { UseShellExecute = false });

                Assert.True(desinstalador.WaitForExit(60000));
                Assert.True(envio.HasExited);
                // Only the process named EnvioWebService is ended; the other must be left running.
                Assert.False(otro.HasExited);
                // The whole root is removed, not only the version folder the uninstaller runs
                // from.
                Assert.False(Directory.Exists(raiz));
            }
            finally
            {
                // Cleanup runs on failure too, so no sleeping process or folder outlives the test.
                otro.Kill();
                if (!envio.HasExited) envio.Kill();
                if (Directory.Exists(raiz)) Directory.Delete(raiz, true);
            }
        }
    }
}
