using System;
using System.Windows.Forms;
using Welravel;

namespace EnvioWebService
{
    static class Program
    {
        /// <summary>
        /// Shows the statistics window; a timer on the UI thread runs the whole cycle about once a
        /// minute: stage the point-of-sale documents, send them, then query their status.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Timer temporizador = new Timer();
            temporizador.Interval = 60000;
            temporizador.Tick += (sender, e) =>
            {
                // Stopped while a cycle runs, so a long cycle does not queue another one.
                temporizador.Stop();
                EjecutarCiclo();
                temporizador.Start();
            };
            temporizador.Start();

            Application.Run(new frmEstadisticas());
        }

        /// <summary>
        /// One timer step. Each part runs in its own try, so a failure is reported to the monitor
        /// and the parts after it still run.
        /// </summary>
        internal static void EjecutarCiclo()
        {
            Ejecutar(() => new clsRegistroGS().ObtenerEncabezadosPendientesGS());
            Ejecutar(() => new clsRegistroFC_GS().ObtenerFacturaComprasPendientesGS());
            Ejecutar(() => Core.EnviarWebApi());
            Ejecutar(() => Core.EnviarWebApiRecibos());
            Ejecutar(() => Core.ObtenerEstadosWebApi());
            Ejecutar(() => Core.ObtenerEstadosWebApiRecibo());
        }

        private static void Ejecutar(Action paso)
        {
            try
            {
                paso();
            }
            catch (Exception ex)
            {
                new clsDataBase().RegistrarError("Error: " + ex.Message + ", StackTrace:  " + ex.StackTrace);
            }
        }
    }
}
