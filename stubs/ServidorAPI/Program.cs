// Stand-in for the electronic-invoicing API and the tax authority's public look-ups, which can't
// be had here. A small HTTP server on 127.0.0.1 that does their work from each request:
//   POST EnviarXMLVersion2  checks and keeps a document (in <folder>/recibidos/<Clave>.xml)
//   POST ConsultarHacienda  the state of a kept document
//   POST RegistrarError     appends the reported error to <folder>/RegistrarError.log
//   GET  fe/ae, fe/cabys, indicadores/tc/dolar/historico, fe/ex  answered from datos.json
//   GET  any other path     the file of that name under <folder>
// Usage: mono ServidorAPI.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ServidorAPI
{
    static class Program
    {
        static readonly Dictionary<string, string> TiposDocumento = new Dictionary<string, string>
        {
            { "01", "FacturaElectronica" }, { "02", "NotaDebitoElectronica" }, { "03", "NotaCreditoElectronica" },
            { "04", "TiqueteElectronico" }, { "08", "FacturaElectronicaCompra" }, { "09", "FacturaElectronicaExportacion" },
            { "10", "ReciboElectronicoPago" },
        };

        // Digits of a receptor's identification number by its type.
        static readonly Dictionary<string, int[]> LargosIdentificacion = new Dictionary<string, int[]>
        {
            { "01", new[] { 9 } }, { "02", new[] { 10 } }, { "03", new[] { 11, 12 } }, { "04", new[] { 10 } },
        };

        static string carpeta;
        static string recibidos;
        static JObject datos;

        static void Main(string[] args)
        {
            carpeta = Path.GetFullPath(args[1]);
            recibidos = Path.Combine(carpeta, "recibidos");
            Directory.CreateDirectory(recibidos);
            datos = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.json")));

            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            servidor.Start();
            Console.WriteLine("ServidorAPI en http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                try
                {
                    Atender(contexto);
                }
                catch (Exception ex)
                {
                    Responder(contexto, 500, "text/plain", ex.Message);
                }
            }
        }

        static void Atender(HttpListenerContext contexto)
        {
            string ruta = contexto.Request.Url.AbsolutePath.Trim('/');
            if (contexto.Request.HttpMethod == "POST")
            {
                string cuerpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject peticion = JObject.Parse(cuerpo);
                if (ruta == "RegistrarError")
                {
                    string mensaje = Encoding.UTF8.GetString(Convert.FromBase64String((string)peticion["Mensaje"]));
                    File.AppendAllText(Path.Combine(carpeta, "RegistrarError.log"), DateTime.Now.ToString("s") + "\t" + peticion["Cedula"] + "\t" +
                        peticion["Nombre"] + "\t" + peticion["Sucursal"] + "\t" + mensaje.Replace("\n", " ") + "\n");
                    ResponderJson(contexto, Resultado("0", "Registrado"));
                    return;
                }
                if (string.IsNullOrWhiteSpace((string)peticion["EmailUsuario"]) || string.IsNullOrWhiteSpace((string)peticion["PassUsuario"]))
                {
                    Responder(contexto, 401, "text/plain", "Usuario o contraseña inválidos");
                    return;
                }
                if (ruta == "EnviarXMLVersion2")
                    ResponderJson(contexto, Recibir((string)peticion["Tipo"], (string)peticion["Xml"]));
                else if (ruta == "ConsultarHacienda")
                    ResponderJson(contexto, Consultar((string)peticion["Clave"]));
                else
                    Responder(contexto, 404, "text/plain", "No existe " + ruta);
                return;
            }

            JToken respuesta = null;
            string clave = contexto.Request.QueryString["identificacion"] ?? contexto.Request.QueryString["codigo"] ?? contexto.Request.QueryString["autorizacion"] ?? "";
            // The name here is built from the number itself, unlike the real taxpayer look-up,
            // which returns the name on record.
            if (ruta == "fe/ae" && datos["contribuyentes"][clave] != null)
                respuesta = new JObject { ["nombre"] = "Contribuyente " + clave, ["tipoIdentificacion"] = datos["contribuyentes"][clave] };
            else if (ruta == "fe/cabys")
                respuesta = new JArray(datos["cabys"].Children<JProperty>().Where(p => p.Name == clave)
                    .Select(p => new JObject { ["codigo"] = p.Name, ["impuesto"] = p.Value }));
            else if (ruta == "indicadores/tc/dolar/historico")
            {
                DateTime desde = DateTime.Parse(contexto.Request.QueryString["d"]), hasta = DateTime.Parse(contexto.Request.QueryString["h"]);
                // The buying rate here is always the selling rate less 5, unlike the real
                // exchange-rate service, which returns the published buying rate for each day.
                respuesta = new JArray(datos["tipoCambio"].Children<JProperty>()
                    .Where(p => DateTime.Parse(p.Name) >= desde && DateTime.Parse(p.Name) <= hasta)
                    .Select(p => new JObject { ["fecha"] = p.Name + "T00:00:00", ["venta"] = p.Value, ["compra"] = (decimal)p.Value - 5 }));
            }
            else if (ruta == "fe/ex" && datos["exoneraciones"][clave] != null)
                respuesta = datos["exoneraciones"][clave];
            else if (ruta.Length > 0 && !ruta.StartsWith("fe/") && !ruta.Contains("..") && File.Exists(Path.Combine(carpeta, ruta)))
            {
                Responder(contexto, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(carpeta, ruta)));
                return;
            }

            if (respuesta == null)
                Responder(contexto, 404, "application/json", "{\"code\":404,\"status\":\"No encontrado\"}");
            else
                ResponderJson(contexto, respuesta);
        }

        static JObject Resultado(string codigo, string mensaje)
        {
            return new JObject { ["Codigo"] = codigo, ["Mensaje"] = mensaje };
        }

        /// <summary>
        /// Checks one document as the API does and keeps it when it passes.
        /// </summary>
        static JObject Recibir(string tipo, string xmlBase64)
        {
            XDocument documento;
            try
            {
                documento = XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(xmlBase64)));
            }
            catch (Exception ex)
            {
                return Resultado("1", "El documento xml no está bien formado: " + ex.Message);
            }

            XElement raiz = documento.Root;
            string raizEsperada;
            if (!TiposDocumento.TryGetValue(tipo ?? "", out raizEsperada) || raiz.Name.LocalName != raizEsperada)
                return Resultado("2", "El elemento raíz " + raiz.Name.LocalName + " no corresponde al tipo de documento " + tipo + ".");

            string clave = (string)raiz.Element("Clave") ?? "";
            string consecutivo = (string)raiz.Element("NumeroConsecutivo") ?? "";
            if (clave.Length != 50 || clave.Any(c => !char.IsDigit(c)))
                return Resultado("2", "La clave debe tener 50 dígitos.");
            if (File.Exists(Path.Combine(recibidos, clave + ".xml")))
                return Resultado("3", "Ya existe un documento con esa clave");
            foreach (string archivo in Directory.GetFiles(recibidos, "*.xml"))
                if ((string)XDocument.Load(archivo).Root.Element("NumeroConsecutivo") == consecutivo)
                    return Resultado("3", "Ya existe un documento con ese consecutivo");

            XElement detalle = raiz.Element("DetalleServicio");
            if (detalle != null && !detalle.Elements("LineaDetalle").Any())
                return Resultado("2", "DetalleServicio está incompleto. Lista esperada de elementos posibles: LineaDetalle");
            if (raiz.Descendants("LineaDetalle").Any(l => string.IsNullOrWhiteSpace((string)l.Element("Detalle"))))
                return Resultado("2", "La descripción del producto no puede venir vacía");

            XElement identificacion = raiz.Element("Receptor")?.Element("Identificacion");
            if (identificacion != null)
            {
                string tipoId = (string)identificacion.Element("Tipo") ?? "";
                string numero = (string)identificacion.Element("Numero") ?? "";
                if (LargosIdentificacion.ContainsKey(tipoId) && !LargosIdentificacion[tipoId].Contains(numero.Length))
                    return Resultado("2", "El número de identificación del receptor en el documento xml es de tipo " + tipoId +
                        " y debe tener " + string.Join(" o ", LargosIdentificacion[tipoId]) + " dígitos; tiene " + numero.Length + ".");
            }

            documento.Save(Path.Combine(recibidos, clave + ".xml"));
            return Resultado("0", "Documento recibido");
        }

        /// <summary>
        /// A kept document has been accepted (Estado "1"); an unknown key is reported as such.
        /// </summary>
        static JObject Consultar(string clave)
        {
            if (string.IsNullOrEmpty(clave) || !File.Exists(Path.Combine(recibidos, clave + ".xml")))
                return Resultado("4", "No existe un documento con la clave " + clave);
            JObject resultado = Resultado("0", "Aceptado");
            resultado["Estado"] = "1";
            return resultado;
        }

        static void ResponderJson(HttpListenerContext contexto, JToken respuesta)
        {
            Responder(contexto, 200, "application/json", respuesta.ToString(Newtonsoft.Json.Formatting.None));
        }

        static void Responder(HttpListenerContext contexto, int estado, string tipo, string texto)
        {
            Responder(contexto, estado, tipo + "; charset=utf-8", Encoding.UTF8.GetBytes(texto));
        }

        static void Responder(HttpListenerContext contexto, int estado, string tipo, byte[] contenido)
        {
            contexto.Response.StatusCode = estado;
            contexto.Response.ContentType = tipo;
            contexto.Response.ContentLength64 = contenido.Length;
            contexto.Response.OutputStream.Write(contenido, 0, contenido.Length);
            contexto.Response.Close();
        }
    }
}
