using System;
using System.Data;
using System.Net;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Welravel
{
    /// <summary>
    /// Look-ups in the tax authority's public services under VariableGlobales.URLHacienda.
    /// </summary>
    public class ConsultasAPI
    {
        private JToken Consultar(string recurso)
        {
            RestClient miCliente = new RestClient(VariableGlobales.URLHacienda + recurso);
            RestRequest peticion = new RestRequest();
            peticion.Timeout = 30000;
            peticion.Method = RestSharp.Method.GET;

            IRestResponse respuesta = miCliente.Execute(peticion);
            if (respuesta.StatusCode != HttpStatusCode.OK)
                throw new Exception("Error retornado por el API: " + respuesta.StatusCode + " " + respuesta.Content);

            return JToken.Parse(respuesta.Content);
        }

        /// <summary>
        /// Tipo de identificación del contribuyente; "" si no se pudo consultar, y el llamador
        /// conserva el tipo guardado.
        /// </summary>
        public string ObtenerTipoIdentificacion(string identificacion)
        {
            try
            {
                return Convert.ToString(Consultar("fe/ae?identificacion=" + Uri.EscapeDataString(identificacion))["tipoIdentificacion"]);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Porcentaje de impuesto del primer artículo CABYS con ese código; "" si no se pudo consultar.
        /// </summary>
        public string ObtenerPorcentajeCABYS(string codigo)
        {
            try
            {
                JToken articulos = Consultar("fe/cabys?codigo=" + Uri.EscapeDataString(codigo));
                if (!articulos.HasValues)
                    return "";
                return Convert.ToString(articulos[0]["impuesto"], System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Tipo de cambio de venta del dólar en la fecha. Sin respuesta lanza la excepción, y el
        /// documento queda pendiente.
        /// </summary>
        public decimal ObtenerTipoCambioVenta(DateTime fecha)
        {
            string dia = fecha.ToString("yyyy-MM-dd");
            JToken tipos = Consultar("indicadores/tc/dolar/historico?d=" + dia + "&h=" + dia);
            return tipos[0]["venta"].Value<decimal>();
        }

        /// <summary>
        /// Datos de la exoneración autorizada con ese número; tabla vacía si no se pudo consultar.
        /// </summary>
        public DataTable ObtenerDatosExoneracion(string autorizacion)
        {
            DataTable datos = new DataTable();
            datos.Columns.Add("tipoDocumento");
            datos.Columns.Add("codigoInstitucion");
            datos.Columns.Add("fechaEmision");
            try
            {
                JToken exoneracion = Consultar("fe/ex?autorizacion=" + Uri.EscapeDataString(autorizacion));
                JToken tipo = exoneracion["tipoDocumento"];
                datos.Rows.Add(Convert.ToString(tipo is JObject ? tipo["codigo"] : tipo),
                    Convert.ToString(exoneracion["codigoInstitucion"]),
                    Convert.ToString(exoneracion["fechaEmision"]));
            }
            catch (Exception)
            {
            }
            return datos;
        }
    }
}
