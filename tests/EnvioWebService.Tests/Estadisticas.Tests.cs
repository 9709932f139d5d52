/*
 * Drives the statistics window against the test MySQL database. Rows go straight into encabezado,
 * the window is shown, and the totals are read back from its text boxes by control name. One test
 * checks that the refresh button re-reads the counts after new rows arrive. The other hides the
 * table so counting fails, then checks that the window closes once its error message is answered.
 */
using System.Linq;
using System.Windows.Forms;
using Welravel;
using Xunit;

namespace EnvioWebService.Tests
{
    [Collection("BaseDatos")]
    public class EstadisticasTests : PruebaBaseDatos
    {
        private static string Texto(Form ventana, string nombre)
        {
            // Find searches nested containers too, and Single fails the test when a control is
            // missing or appears twice.
            return ventana.Controls.Find(nombre, true).Single().Text;
        }

        [Fact]
        public void LaVentanaMuestraLosTotalesYRefrescarLosActualiza()
        {
            // Two rows have estado_envio '1' and one has NULL, so the general total is 3 and the
            // sent total is 2.
            BaseDatos.Ejecutar("INSERT INTO encabezado (_44, clave, fecha, tipo_documento, estado_envio) VALUES " +
                "(1, 'A', NOW(), '01', '1'), (1, 'B', NOW(), '01', '1'), (1, 'C', NOW(), '04', NULL)");

            using (frmEstadisticas ventana = new frmEstadisticas())
            {
                ventana.Show();
                Assert.Equal("3", Texto(ventana, "txtTotalGeneral2018"));
                Assert.Equal("2", Texto(ventana, "txtTotalEnviado2018"));

                BaseDatos.Ejecutar("INSERT INTO encabezado (_44, clave, fecha, tipo_documento, estado_envio) VALUES (1, 'D', NOW(), '01', '1')");
                ((Button)ventana.Controls.Find("btnRefrescarEstadisticas", true).Single()).PerformClick();
                Assert.Equal("4", Texto(ventana, "txtTotalGeneral2018"));
                Assert.Equal("3", Texto(ventana, "txtTotalEnviado2018"));
            }
        }

        [Fact]
        public void SiLasCifrasFallanLaVentanaSeAbreYSeCierraTrasElMensaje()
        {
            // Renaming rather than dropping lets the finally block restore the table for the next
            // tests in the collection.
            BaseDatos.Ejecutar("RENAME TABLE encabezado TO encabezado_aparte");
            try
            {
                frmEstadisticas ventana = null;
                // The window is made and shown as the start does; the message comes once it loads.
                InicioTests.ResponderMensajes(() => { ventana = new frmEstadisticas(); ventana.Show(); });
                Assert.False(ventana.Visible);
                ventana.Dispose();
            }
            finally
            {
                BaseDatos.Ejecutar("RENAME TABLE encabezado_aparte TO encabezado");
            }
        }
    }
}
