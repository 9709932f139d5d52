using System;
using System.Configuration;

namespace Welravel
{
    /// <summary>
    /// Settings of the program, read from the appSettings of EnvioWebService.exe.config. URL and
    /// URLMonitor end with '/', because the endpoint names are appended to them.
    /// </summary>
    public static class VariableGlobales
    {
        public static string URL = ConfigurationManager.AppSettings["URL"];
        public static string URLMonitor = ConfigurationManager.AppSettings["URLMonitor"];
        //Servicios públicos de Hacienda que usa ConsultasAPI
        public static string URLHacienda = ConfigurationManager.AppSettings["URLHacienda"];
        //Máximo de encabezados que se leen de MySQL en cada corrida
        public static int LimiteMYSQL = Convert.ToInt32(ConfigurationManager.AppSettings["LimiteMYSQL"]);
        //Máximo de documentos que se leen del punto de venta en cada corrida
        public static int LimiteDBF = Convert.ToInt32(ConfigurationManager.AppSettings["LimiteDBF"]);
    }
}
