/*
 * Builds XML tax documents (invoices, debit and credit notes, tickets, purchase and export
 * invoices, receipts, judging by the root elements it writes), sends them to a web API, and later
 * asks the same API for each document's status. The two send passes load header records, then for
 * each record load its lines and other charges, join the fragments from the Crear* builders in a
 * fixed order, escape and Base64-encode the result, and post it inside JSON. Each outcome is
 * written back through ActualizarEncabezado. The two status passes load records through
 * ObtenerEncabezadoEstados, post each key to a status endpoint, and store the reply through
 * ActualizarEncabezadoEstados. Two static flags make a pass return null while another pass of the
 * same kind holds its flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Net;

namespace Welravel
{
    /// <summary>
    /// Every member is static, so the two busy flags below are shared by all callers in the
    /// process. Each public pass works only on the header and line objects it creates itself.
    /// </summary>
    public static class Core
    {
        /// <summary>
        /// Busy flag shared by EnviarWebApi and EnviarWebApiRecibos. Each pass checks the flag,
        /// returns null if it is set, sets it, and clears it in a finally block. A call that
        /// arrives while either send pass holds the flag returns null, and a pass that throws still
        /// leaves the flag cleared for the next call.
        /// </summary>
        public static bool procesando = false;
        /// <summary>
        /// Busy flag for the two status-query passes. It is used the same way as procesando but is
        /// independent of it, so a status pass can start while a send pass holds its own flag.
        /// </summary>
        public static bool procesando_consultar = false;

        /// <summary>
        /// Converts the text to its UTF-8 bytes and then to standard Base64, so non-ASCII
        /// characters survive as multi-byte sequences; for example "abc" becomes "YWJj". A null
        /// argument makes GetBytes throw, and the calling loop records that as a detail error.
        /// </summary>
        private static string Base64Encode(string cadena)
        {
            byte[] dataByte = System.Text.Encoding.UTF8.GetBytes(cadena);
            string strValor = Convert.ToBase64String(dataByte);
            return strValor;
        }

        /// <summary>
        /// Posts one invoice-side JSON payload to the send endpoint and translates the reply into
        /// estado_envio and mensaje_envio on the given record. It throws only for a non-OK HTTP
        /// status or a body that does not parse, and the caller turns that into an "Error al enviar
        /// al API" message. The record is saved later by the caller, not here.
        /// </summary>
        private static void EnviarWebApi(string json, Encabezado encabezado)
        {
            // The endpoint name is appended to VariableGlobales.URL with no separator, so that
            // setting has to end with whatever separator the service path needs.
            RestClient miCliente = new RestClient(VariableGlobales.URL + "EnviarXMLVersion2");
            RestRequest peticion = new RestRequest();

            peticion.Timeout = 180000; //3 minutos
            peticion.Method = RestSharp.Method.POST;
            peticion.RequestFormat = RestSharp.DataFormat.Json;
            peticion.AddBody(json);

            // Execute is synchronous and blocks the pass for up to the request timeout. RestSharp
            // returns a response object rather than throwing on a timeout or a connection failure;
            // such a response does not have status OK, so it takes the throw below with whatever
            // Content it carries.
            IRestResponse respuesta = miCliente.Execute(peticion);

            // Any status other than 200 counts as an error, including other 2xx codes. The prefix
            // is 28 characters long, so at most 472 characters of the response body survive the
            // cut to 500.
            if (respuesta.StatusCode != HttpStatusCode.OK)
            {
                string mensaje = "Error retornado por el API: " + respuesta.Content;
                if (mensaje.Length > 500)
                    mensaje = mensaje.Substring(0, 500);

                throw new Exception(mensaje);
            }

            string strOutput = respuesta.Content;
            // The body of a 200 reply has to be a JSON object; anything else makes Parse throw,
            // and the exception reaches the caller's send catch. A missing Codigo or Mensaje
            // property reads as an empty string through Convert.ToString.
            JObject o = JObject.Parse(strOutput);

            string Codigo = Convert.ToString(o["Codigo"]);
            string Mensaje = Convert.ToString(o["Mensaje"]);

            // A rejection saying that a document with the same key or the same sequence number
            // already exists is treated as sent. The state becomes "1" and the API's own message
            // is kept, so resending an accepted document is not recorded as a failure. This check
            // runs before Codigo is looked at.
            if (Mensaje.Contains("Ya existe un documento con esa clave") || Mensaje.Contains("Ya existe un documento con ese consecutivo"))
            {
                encabezado.estado_envio = "1";
                encabezado.mensaje_envio = Mensaje;
            }
            else
            {
                // Codigo "0" is the only success code. The message is set to empty, so a
                // successful record carries no text.
                if (Codigo == "0")
                {
                    encabezado.estado_envio = "1";
                    encabezado.mensaje_envio = "";
                }
                else
                {
                    // Any other Codigo leaves the state empty and stores the API message with its
                    // single and double quotes removed. For example, a reply text Clave 'X'
                    // invalida is stored as Clave X invalida.
                    encabezado.estado_envio = "";
                    encabezado.mensaje_envio = "Error de validación en el API: " + Convert.ToString(o["Mensaje"]).Replace("'", "").Replace("\"", "");
                }
            }

            // Both branches above can produce text longer than 500 characters, so the stored
            // message is cut to that length here, after the prefix has been added.
            if (encabezado.mensaje_envio.Length > 500)
                encabezado.mensaje_envio = encabezado.mensaje_envio.Substring(0, 500);
        }

        /// <summary>
        /// Repeats the request, the reply handling and the 500-character cuts of the invoice
        /// overload above, line for line, for a receipt record. A change to the reply rules has to
        /// be made in both methods to keep invoices and receipts consistent.
        /// </summary>
        private static void EnviarWebApiRecibo(string json, ReciboEncabezado recibo_encabezado)
        {
            RestClient miCliente = new RestClient(VariableGlobales.URL + "EnviarXMLVersion2");
            RestRequest peticion = new RestRequest();

            peticion.Timeout = 180000; //3 minutos
            peticion.Method = RestSharp.Method.POST;
            peticion.RequestFormat = RestSharp.DataFormat.Json;
            peticion.AddBody(json);

            IRestResponse respuesta = miCliente.Execute(peticion);

            if (respuesta.StatusCode != HttpStatusCode.OK)
            {
                string mensaje = "Error retornado por el API: " + respuesta.Content;
                if (mensaje.Length > 500)
                    mensaje = mensaje.Substring(0, 500);

                throw new Exception(mensaje);
            }

            string strOutput = respuesta.Content;
            JObject o = JObject.Parse(strOutput);

            string Codigo = Convert.ToString(o["Codigo"]);
            string Mensaje = Convert.ToString(o["Mensaje"]);

            if (Mensaje.Contains("Ya existe un documento con esa clave") || Mensaje.Contains("Ya existe un documento con ese consecutivo"))
            {
                recibo_encabezado.estado_envio = "1";
                recibo_encabezado.mensaje_envio = Mensaje;
            }
            else
            {
                if (Codigo == "0")
                {
                    recibo_encabezado.estado_envio = "1";
                    recibo_encabezado.mensaje_envio = "";
                }
                else
                {
                    recibo_encabezado.estado_envio = "";
                    recibo_encabezado.mensaje_envio = "Error de validación en el API: " + Convert.ToString(o["Mensaje"]).Replace("'", "").Replace("\"", "");
                }
            }

            if (recibo_encabezado.mensaje_envio.Length > 500)
                recibo_encabezado.mensaje_envio = recibo_encabezado.mensaje_envio.Substring(0, 500);
        }

        /// <summary>
        /// Runs one send pass over invoice-side documents. For each loaded record it loads the
        /// lines and other charges, builds the XML, sends it, and writes the state, the message and
        /// the current time back through ActualizarEncabezado. A record flagged with a load error
        /// is written back with an empty state and with the fixed date built in that call instead
        /// of the current time, and it is not sent. Returns null when the send flag is already set;
        /// otherwise it returns the loaded list with each record's outcome filled in.
        /// </summary>
        public static List<Encabezado> EnviarWebApi()
        {
            // A null return means the pass was skipped. Callers have to tell this apart from an
            // empty list, which means the pass ran and nothing was loaded.
            if (procesando)
                return null;

            procesando = true;

            // The line and other-charge loaders are created once and reused for every record.
            // Their registros lists are read right after the load for the current record, so each
            // load must stay directly before the builders that use it.
            Encabezado encabezado = new Encabezado();
            Linea linea = new Linea();
            OtrosCargos otros_cargos = new OtrosCargos();

            try
            {
                // If loading the headers fails, the exception reaches the outer catch. When no
                // record was loaded it is rethrown, and the finally block clears the busy flag
                // before the caller sees it.
                encabezado.ObtenerEncabezado();

                // Count is read on every pass through the loop, so the loop covers exactly the
                // records the header load produced. Each iteration ends with the write-back at the
                // bottom unless a load-error check skips it with continue.
                for (int i = 0; i < encabezado.registros.Count; i++)
                {
                    try
                    {
                        // Header-level load error: the message already on the record is stored
                        // with an empty state. Continue then skips both the send and the
                        // write-back at the bottom of the loop.
                        if (encabezado.registros[i].error_encabezado == true)
                        {
                            encabezado.registros[i].ActualizarEncabezado(encabezado.registros[i].id, "", encabezado.registros[i].mensaje_envio, new DateTime(1900, 1, 1));
                            continue;
                        }

                        string json = "";
                        string encabezadoXML = "";
                        string lineaXML = "";
                        string otrosCargosXML = "";
                        string pieXML = "";

                        string strModeloXML = "";

                        // Fills linea.registros for this record. The loader can flag a problem
                        // through error_linea, which is checked right after; any exception it
                        // throws goes to the per-record catch as a detail error.
                        linea.ObtenerDetalle(encabezado.registros[i]);

                        if (encabezado.registros[i].error_linea == true)
                        {
                            encabezado.registros[i].ActualizarEncabezado(encabezado.registros[i].id, "", encabezado.registros[i].mensaje_envio, new DateTime(1900, 1, 1));
                            continue;
                        }

                        // Follows the same pattern for other charges: they are loaded into
                        // otros_cargos.registros, and error_otro_cargo is checked before any XML
                        // is built.
                        otros_cargos.ObtenerOtrosCargos(encabezado.registros[i]);

                        if (encabezado.registros[i].error_otro_cargo == true)
                        {
                            encabezado.registros[i].ActualizarEncabezado(encabezado.registros[i].id, "", encabezado.registros[i].mensaje_envio, new DateTime(1900, 1, 1));
                            continue;
                        }

                        // The four fragments are joined in a fixed order: header, DetalleServicio
                        // with its lines, zero or more OtrosCargos, then ResumenFactura and what
                        // follows it. CrearEncabezado can change the record by setting
                        // receptor_tipo from an API lookup and plazo_credito to 15. CrearLineas
                        // can call the API once per line.
                        encabezadoXML = CrearEncabezado(encabezado.registros[i]);
                        lineaXML += CrearLineas(encabezado.registros[i], linea.registros);
                        otrosCargosXML += CrearOtrosCargos(encabezado.registros[i], otros_cargos.registros);
                        pieXML = CrearPie(encabezado.registros[i], linea.registros);

                        strModeloXML = encabezadoXML + lineaXML + otrosCargosXML + pieXML;

                        // The root element is chosen from tipo_documento, and 01, 02, 03, 04, 08,
                        // 09 and 10 each get their own root. Any other code leaves the fragments
                        // without a root, so the document sent has several top-level elements
                        // after the declaration.
                        if (encabezado.registros[i].tipo_documento == "01")
                            strModeloXML = "<FacturaElectronica>" + strModeloXML + "</FacturaElectronica>";

                        else if (encabezado.registros[i].tipo_documento == "02")
                            strModeloXML = "<NotaDebitoElectronica>" + strModeloXML + "</NotaDebitoElectronica>";

                        else if (encabezado.registros[i].tipo_documento == "03")
                            strModeloXML = "<NotaCreditoElectronica>" + strModeloXML + "</NotaCreditoElectronica>";

                        else if (encabezado.registros[i].tipo_documento == "04")
                            strModeloXML = "<TiqueteElectronico>" + strModeloXML + "</TiqueteElectronico>";

                        else if (encabezado.registros[i].tipo_documento == "08")
                            strModeloXML = "<FacturaElectronicaCompra>" + strModeloXML + "</FacturaElectronicaCompra>";

                        else if (encabezado.registros[i].tipo_documento == "09")
                            strModeloXML = "<FacturaElectronicaExportacion>" + strModeloXML + "</FacturaElectronicaExportacion>";

                        else if (encabezado.registros[i].tipo_documento == "10")
                            strModeloXML = "<ReciboElectronicoPago>" + strModeloXML + "</ReciboElectronicoPago>";

                        // The declaration is added before escaping; it contains no ampersand, so
                        // the Replace below leaves it unchanged. Because the text is later encoded
                        // as UTF-8 for Base64, the declared encoding matches the bytes actually
                        // sent.
                        strModeloXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + strModeloXML;
                        // Every "&" becomes "&amp;", including any already escaped in the data.
                        // For example, stored "A&amp;B" turns into "A&amp;amp;B". Only "&" is
                        // replaced.
                        strModeloXML = strModeloXML.Replace("&", "&amp;");
                        // Removes the control characters U+0002 and U+0003 anywhere in the
                        // document, because XML 1.0 does not allow them in content. Other control
                        // characters are left in place.
                        strModeloXML = strModeloXML.Replace("\u0002", "");
                        strModeloXML = strModeloXML.Replace("\u0003", "");

                        // The API receives the document as Base64 text inside the JSON, not as raw
                        // XML.
                        strModeloXML = Base64Encode(strModeloXML);

                        // The JSON is written by the serializer, so a quote in a stored value is
                        // escaped.
                        json = JsonConvert.SerializeObject(new { CorreosAdicionales = encabezado.registros[i].correos_adicionales, EmailUsuario = encabezado.registros[i].usuario, PassUsuario = encabezado.registros[i].password, Tipo = encabezado.registros[i].tipo_documento, Xml = strModeloXML });

                        // The inner try separates network and API failures, recorded as "Error al
                        // enviar al API", from failures while loading or building, which the outer
                        // catch records as "Error de detalle". In both cases the state is left
                        // empty.
                        try
                        {
                            EnviarWebApi(json, encabezado.registros[i]);
                        }
                        catch (Exception exenv)
                        {
                            encabezado.registros[i].estado_envio = "";
                            encabezado.registros[i].mensaje_envio = "Error al enviar al API: " + exenv.Message;
                        }
                    }
                    catch (Exception exdet)
                    {
                        // Any exception from loading or building this record is recorded on this
                        // record only, and the loop moves on to the next record after the
                        // write-back below.
                        encabezado.registros[i].estado_envio = "";
                        encabezado.registros[i].mensaje_envio = "Error de detalle: " + exdet.Message;
                    }

                    // The one write-back for a record that was not skipped. It carries the state
                    // and message set by the send or by a catch, plus the current local time.
                    encabezado.registros[i].ActualizarEncabezado(encabezado.registros[i].id, encabezado.registros[i].estado_envio, encabezado.registros[i].mensaje_envio, DateTime.Now);
                }
            }
            catch (Exception exenc)
            {
                // With no record loaded there is none to write the error into: the caller gets it.
                if (encabezado.registros.Count == 0)
                    throw;
                // Reached only when something outside the per-record handling fails, such as the
                // header load or a write-back. The first record is written with an empty state and
                // its own message, and the text built here is appended to the loader object's
                // mensaje_envio. If this write also fails, that exception goes to the caller.
                encabezado.registros[0].estado_envio = "";
                encabezado.mensaje_envio = encabezado.mensaje_envio + "Error en encabezado: " + exenc.Message;
                encabezado.registros[0].ActualizarEncabezado(encabezado.registros[0].id, encabezado.registros[0].estado_envio, encabezado.registros[0].mensaje_envio, DateTime.Now);
            }
            finally
            {
                // Runs on every exit path, including the rethrow, so a failed pass does not make
                // later passes return null.
                procesando = false;
            }

            // Returns the same list that was loaded, with per-record outcomes. If the outer catch
            // ran, the records after the failure keep the values they were loaded with.
            return encabezado.registros;
        }

        /// <summary>
        /// Send pass for receipts, with the same steps as EnviarWebApi using receipt types: one
        /// detail loader, no other charges, a fixed ReciboElectronicoPago root and Tipo "10" in the
        /// payload. It shares the procesando flag with the invoice pass, so while either pass holds
        /// the flag the other returns null.
        /// </summary>
        public static List<ReciboEncabezado> EnviarWebApiRecibos()
        {
            if (procesando)
                return null;

            procesando = true;

            ReciboEncabezado recibo_encabezado = new ReciboEncabezado();
            ReciboLinea recibo_linea = new ReciboLinea();

            try
            {
                // Loads the receipt headers. The flags error_recibo_encabezado and
                // error_recibo_linea play the same roles as the invoice error flags.
                recibo_encabezado.ObtenerEncabezado();

                for (int i = 0; i < recibo_encabezado.registros.Count; i++)
                {
                    try
                    {
                        if (recibo_encabezado.registros[i].error_recibo_encabezado == true)
                        {
                            recibo_encabezado.registros[i].ActualizarEncabezado(recibo_encabezado.registros[i].id, "", recibo_encabezado.registros[i].mensaje_envio, new DateTime(1900, 1, 1));
                            continue;
                        }

                        string json = "";
                        string encabezadoXML = "";
                        string lineaXML = "";
                        string otrosCargosXML = "";
                        string pieXML = "";

                        string strModeloXML = "";

                        // recibo_linea is reused across receipts in the same way as the invoice
                        // loaders, and its registros list is consumed right after this load.
                        recibo_linea.ObtenerDetalle(recibo_encabezado.registros[i]);

                        if (recibo_encabezado.registros[i].error_recibo_linea == true)
                        {
                            recibo_encabezado.registros[i].ActualizarEncabezado(recibo_encabezado.registros[i].id, "", recibo_encabezado.registros[i].mensaje_envio, new DateTime(1900, 1, 1));
                            continue;
                        }

                        // Receipts have no other-charges builder, so otrosCargosXML stays empty
                        // and the join below contains only header, lines and summary.
                        encabezadoXML = CrearReciboEncabezado(recibo_encabezado.registros[i]);
                        lineaXML += CrearReciboLineas(recibo_encabezado.registros[i], recibo_linea.registros);
                        pieXML = CrearReciboPie(recibo_encabezado.registros[i]);

                        strModeloXML = encabezadoXML + lineaXML + otrosCargosXML + pieXML;

                        // Receipts always get this root, whatever type fields the record holds.
                        strModeloXML = "<ReciboElectronicoPago>" + strModeloXML + "</ReciboElectronicoPago>";

                        strModeloXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + strModeloXML;
                        strModeloXML = strModeloXML.Replace("&", "&amp;");
                        strModeloXML = strModeloXML.Replace("\u0002", "");
                        strModeloXML = strModeloXML.Replace("\u0003", "");

                        strModeloXML = Base64Encode(strModeloXML);

                        // Tipo is fixed to "10", the code that the invoice pass also maps to the
                        // ReciboElectronicoPago root.
                        json = JsonConvert.SerializeObject(new { CorreosAdicionales = recibo_encabezado.registros[i].correos_adicionales, EmailUsuario = recibo_encabezado.registros[i].usuario, PassUsuario = recibo_encabezado.registros[i].password, Tipo = "10", Xml = strModeloXML });

                        try
                        {
                            EnviarWebApiRecibo(json, recibo_encabezado.registros[i]);
                        }
                        catch (Exception exenv)
                        {
                            recibo_encabezado.registros[i].estado_envio = "";
                            recibo_encabezado.registros[i].mensaje_envio = "Error al enviar al API: " + exenv.Message;
                        }
                    }
                    catch (Exception exdet)
                    {
                        recibo_encabezado.registros[i].estado_envio = "";
                        recibo_encabezado.registros[i].mensaje_envio = "Error de detalle: " + exdet.Message;
                    }

                    // Written back with the current time, as in the invoice pass.
                    recibo_encabezado.registros[i].ActualizarEncabezado(recibo_encabezado.registros[i].id, recibo_encabezado.registros[i].estado_envio, recibo_encabezado.registros[i].mensaje_envio, DateTime.Now);
                }
            }
            catch (Exception exenc)
            {
                // With no receipt loaded there is none to write the error into: the caller gets it.
                if (recibo_encabezado.registros.Count == 0)
                    throw;
                // Same fallback as in the invoice pass: the first receipt is written with an empty
                // state and its stored message, and the rethrow above handles the case with no
                // receipts.
                recibo_encabezado.registros[0].estado_envio = "";
                recibo_encabezado.mensaje_envio = recibo_encabezado.mensaje_envio + "Error en encabezado: " + exenc.Message;
                recibo_encabezado.registros[0].ActualizarEncabezado(recibo_encabezado.registros[0].id, recibo_encabezado.registros[0].estado_envio, recibo_encabezado.registros[0].mensaje_envio, DateTime.Now);
            }
            finally
            {
                // Clears the shared send flag, which also lets the invoice pass start again.
                procesando = false;
            }

            return recibo_encabezado.registros;
        }

        /// <summary>
        /// Builds the header part of an invoice-side document, up to and including PlazoCredito, by
        /// appending elements in output order. Which elements appear depends on tipo_documento and
        /// on which fields are blank. Values are inserted unchanged, and the later whole-document
        /// Replace turns only &amp; into &amp;amp;. Short text values get trailing spaces. The
        /// method can change receptor_tipo and plazo_credito on the record it receives.
        /// </summary>
        private static string CrearEncabezado(Encabezado encabezado)
        {
            string encabezadoXML = "";

            encabezadoXML += "<Clave>" + encabezado.clave + "</Clave>" +
                "<ProveedorSistemas>" + encabezado.proveedor_sistemas + "</ProveedorSistemas>";

            // For type 08 the activity code is written only when it has a value. For every other
            // type it is always written, and a blank value gives an empty element.
            if (!String.IsNullOrWhiteSpace(encabezado.codigo_actividad_emisor) || encabezado.tipo_documento != "08")
                encabezadoXML += "<CodigoActividadEmisor>" + encabezado.codigo_actividad_emisor + "</CodigoActividadEmisor>";

            // The receiver's activity code must be non-blank and exactly 6 characters long, and it
            // is never written for types 04 and 09. A 5-character code, for example, is dropped
            // without any message.
            if (!String.IsNullOrWhiteSpace(encabezado.codigo_actividad_receptor) && encabezado.codigo_actividad_receptor.Length == 6 && encabezado.tipo_documento != "04" && encabezado.tipo_documento != "09")
                encabezadoXML += "<CodigoActividadReceptor>" + encabezado.codigo_actividad_receptor + "</CodigoActividadReceptor>";

            // Dates use a custom format with a literal T and no offset, so the stored clock time
            // is sent without zone information. A name shorter than 5 characters gets five spaces
            // appended rather than padding to a fixed width: "Ana" becomes "Ana" plus five spaces,
            // 8 characters in all.
            encabezadoXML += "<NumeroConsecutivo>" + encabezado.consecutivo_completo + "</NumeroConsecutivo>" +
                "<FechaEmision>" + encabezado.fecha.ToString("yyyy-MM-ddTHH:mm:ss") + "</FechaEmision>" +
                "<Emisor>" +
                "<Nombre>" + encabezado.emisor_nombre + (encabezado.emisor_nombre.Length < 5 ? "     " : "") + "</Nombre>" +
                "<Identificacion>" +
                "<Tipo>" + encabezado.emisor_tipo + "</Tipo>" +
                "<Numero>" + encabezado.emisor_identificacion + "</Numero>" +
                "</Identificacion>";

            // From here on, most optional elements are written only when the field is not null,
            // empty or whitespace.
            if (!String.IsNullOrWhiteSpace(encabezado.registro_fiscal_8707))
                encabezadoXML += "<Registrofiscal8707>" + encabezado.registro_fiscal_8707 + "</Registrofiscal8707>";

            // A commercial name shorter than 3 characters gets three spaces appended, so a
            // 2-character name becomes 5 characters.
            if (!String.IsNullOrWhiteSpace(encabezado.emisor_nom_comercial))
                encabezadoXML += "<NombreComercial>" + encabezado.emisor_nom_comercial + (encabezado.emisor_nom_comercial.Length < 3 ? "   " : "") + "</NombreComercial>";

            // The issuer's location block follows the same rule as the activity code: it is always
            // written for types other than 08, and for 08 only when an address is set. The Length
            // check on emisor_direccion means that field must not be null whenever this block is
            // written.
            if (!String.IsNullOrWhiteSpace(encabezado.emisor_direccion) || encabezado.tipo_documento != "08")
            {
                encabezadoXML += "<Ubicacion>" +
                    "<Provincia>" + encabezado.emisor_provincia + "</Provincia>" +
                    "<Canton>" + encabezado.emisor_canton + "</Canton>" +
                    "<Distrito>" + encabezado.emisor_distrito + "</Distrito>" +
                    "<OtrasSenas>" + encabezado.emisor_direccion + (encabezado.emisor_direccion.Length < 5 ? "     " : "") + "</OtrasSenas>" +
                    "</Ubicacion>";
            }

            // The issuer's foreign-address element is written only on type 08 documents.
            if (!String.IsNullOrWhiteSpace(encabezado.emisor_direccion_extranjero) && encabezado.tipo_documento == "08")
                encabezadoXML += "<OtrasSenasExtranjero>" + encabezado.emisor_direccion_extranjero + "</OtrasSenasExtranjero>";

            // The country code in the phone element is a fixed literal and is not taken from the
            // record.
            if (!String.IsNullOrWhiteSpace(encabezado.emisor_telefono))
            {
                encabezadoXML += "<Telefono>" +
                    "<CodigoPais>506</CodigoPais>" +
                    "<NumTelefono>" + encabezado.emisor_telefono + "</NumTelefono>" +
                    "</Telefono>";
            }

            // The first issuer e-mail is always written, except on type 08 when it is blank. Up to
            // three more addresses follow, each only when set, so zero to four CorreoElectronico
            // elements appear.
            if (!String.IsNullOrWhiteSpace(encabezado.emisor_email1) || encabezado.tipo_documento != "08")
                encabezadoXML += "<CorreoElectronico>" + encabezado.emisor_email1 + "</CorreoElectronico>";

            if (!String.IsNullOrWhiteSpace(encabezado.emisor_email2))
                encabezadoXML += "<CorreoElectronico>" + encabezado.emisor_email2 + "</CorreoElectronico>";

            if (!String.IsNullOrWhiteSpace(encabezado.emisor_email3))
                encabezadoXML += "<CorreoElectronico>" + encabezado.emisor_email3 + "</CorreoElectronico>";

            if (!String.IsNullOrWhiteSpace(encabezado.emisor_email4))
                encabezadoXML += "<CorreoElectronico>" + encabezado.emisor_email4 + "</CorreoElectronico>";

            encabezadoXML += "</Emisor>";

            // The receiver block is written only when receptor_incluir is exactly 1; any other
            // value leaves out the whole block.
            if (encabezado.receptor_incluir == 1)
            {
                encabezadoXML += "<Receptor>" +
                    "<Nombre>" + encabezado.receptor_nombre + (encabezado.receptor_nombre.Length < 5 ? "     " : "") + "</Nombre>";

                // && binds tighter than ||, so the identification is written when it has a value,
                // or when the type is none of 02, 03 and 04. On a type 01 document it is therefore
                // always written, even when blank.
                if (!String.IsNullOrWhiteSpace(encabezado.receptor_identificacion) || encabezado.tipo_documento != "02" &&
                    encabezado.tipo_documento != "03" && encabezado.tipo_documento != "04")
                {
                    // Decides from the stored type and the identification length whether to ask
                    // the API for the type. Again && binds before ||, so a lookup happens for
                    // length 9 with a stored type other than 01, for any length 10, or for length
                    // 11 or 12 with a stored type other than 03. Example: type 02 with 9 digits
                    // triggers a lookup, and type 01 with 9 digits does not.
                    // receptor_identificacion must not be null when this line is reached.
                    if (encabezado.receptor_tipo != "01" && encabezado.receptor_identificacion.Length == 9 ||
                        encabezado.receptor_identificacion.Length == 10 ||
                        (encabezado.receptor_tipo != "03" && (encabezado.receptor_identificacion.Length == 11 || encabezado.receptor_identificacion.Length == 12)))
                    {
                        // Consulta el tipo de identificación
                        ConsultasAPI consultas_api = new ConsultasAPI();
                        // Makes one API call for each document that matches. A blank answer keeps
                        // the stored type; any other answer replaces it on the record and is the
                        // value written just below.
                        string tipo = consultas_api.ObtenerTipoIdentificacion(encabezado.receptor_identificacion);
                        if (!String.IsNullOrWhiteSpace(tipo))
                            encabezado.receptor_tipo = tipo;
                    }

                    encabezadoXML += "<Identificacion>" +
                        "<Tipo>" + encabezado.receptor_tipo + "</Tipo>" +
                        "<Numero>" + encabezado.receptor_identificacion + "</Numero>" +
                        "</Identificacion>";
                }

                if (!String.IsNullOrWhiteSpace(encabezado.receptor_nom_comercial))
                    encabezadoXML += "<NombreComercial>" + encabezado.receptor_nom_comercial + (encabezado.receptor_nom_comercial.Length < 3 ? "   " : "") + "</NombreComercial>";

                // The receiver location needs receptor_ubicacion_incluir equal to 1 and is never
                // written for type 09. receptor_direccion must not be null then.
                if (encabezado.receptor_ubicacion_incluir == 1 && encabezado.tipo_documento != "09")
                {
                    encabezadoXML += "<Ubicacion>" +
                        "<Provincia>" + encabezado.receptor_provincia + "</Provincia>" +
                        "<Canton>" + encabezado.receptor_canton + "</Canton>" +
                        "<Distrito>" + encabezado.receptor_distrito + "</Distrito>" +
                        "<OtrasSenas>" + encabezado.receptor_direccion + (encabezado.receptor_direccion.Length < 5 ? "     " : "") + "</OtrasSenas>" +
                        "</Ubicacion>";
                }

                // The receiver's foreign address is written for every type except 08, while the
                // issuer's is written only on 08.
                if (!String.IsNullOrWhiteSpace(encabezado.receptor_direccion_extranjero) && encabezado.tipo_documento != "08")
                    encabezadoXML += "<OtrasSenasExtranjero>" + encabezado.receptor_direccion_extranjero + "</OtrasSenasExtranjero>";

                if (!String.IsNullOrWhiteSpace(encabezado.receptor_telefono))
                {
                    encabezadoXML += "<Telefono>" +
                        "<CodigoPais>506</CodigoPais>" +
                        "<NumTelefono>" + encabezado.receptor_telefono + "</NumTelefono>" +
                        "</Telefono>";
                }

                if (!String.IsNullOrWhiteSpace(encabezado.receptor_email))
                    encabezadoXML += "<CorreoElectronico>" + encabezado.receptor_email + "</CorreoElectronico>";

                encabezadoXML += "</Receptor>";
            }

            // CondicionVenta is always written, even when blank.
            encabezadoXML += "<CondicionVenta>" + encabezado.condicion_venta + "</CondicionVenta>";

            if (!String.IsNullOrWhiteSpace(encabezado.condicion_venta_otros))
                encabezadoXML += "<CondicionVentaOtros>" + encabezado.condicion_venta_otros + (encabezado.condicion_venta_otros.Length < 5 ? "     " : "") + "</CondicionVentaOtros>";

            // Sale condition 02 with a zero term gets 15 as its term. The record itself is
            // changed, so the new value also appears on the returned object. A zero term on any
            // other condition is written as 0.
            if (encabezado.condicion_venta == "02" && encabezado.plazo_credito == 0)
                encabezado.plazo_credito = 15;

            // PlazoCredito is always written, after any default set above.
            encabezadoXML += "<PlazoCredito>" + encabezado.plazo_credito + "</PlazoCredito>";

            return encabezadoXML;
        }

        /// <summary>
        /// Receipt version of CrearEncabezado with a fixed set of elements. There are no activity
        /// codes, issuer location, phone or commercial names, and the receiver block is always
        /// present. This method does not change the record.
        /// </summary>
        private static string CrearReciboEncabezado(ReciboEncabezado recibo_encabezado)
        {
            string encabezadoXML = "";

            encabezadoXML += "<Clave>" + recibo_encabezado.clave + "</Clave>" +
                "<ProveedorSistemas>" + recibo_encabezado.proveedor_sistemas + "</ProveedorSistemas>" +
                "<NumeroConsecutivo>" + recibo_encabezado.consecutivo_completo + "</NumeroConsecutivo>" +
                "<FechaEmision>" + recibo_encabezado.fecha.ToString("yyyy-MM-ddTHH:mm:ss") + "</FechaEmision>" +
                "<Emisor>" +
                "<Nombre>" + recibo_encabezado.emisor_nombre + (recibo_encabezado.emisor_nombre.Length < 5 ? "     " : "") + "</Nombre>" +
                "<Identificacion>" +
                "<Tipo>" + recibo_encabezado.emisor_tipo + "</Tipo>" +
                "<Numero>" + recibo_encabezado.emisor_identificacion + "</Numero>" +
                "</Identificacion>";

            // The first issuer e-mail is always written, even when blank; the other three only
            // when set.
            encabezadoXML += "<CorreoElectronico>" + recibo_encabezado.emisor_email1 + "</CorreoElectronico>";

            if (!String.IsNullOrWhiteSpace(recibo_encabezado.emisor_email2))
                encabezadoXML += "<CorreoElectronico>" + recibo_encabezado.emisor_email2 + "</CorreoElectronico>";

            if (!String.IsNullOrWhiteSpace(recibo_encabezado.emisor_email3))
                encabezadoXML += "<CorreoElectronico>" + recibo_encabezado.emisor_email3 + "</CorreoElectronico>";

            if (!String.IsNullOrWhiteSpace(recibo_encabezado.emisor_email4))
                encabezadoXML += "<CorreoElectronico>" + recibo_encabezado.emisor_email4 + "</CorreoElectronico>";

            // The receiver's type comes from the identification length, not from the stored value:
            // 9 characters give 01 and 10 characters give 02, whatever the stored type (a stored
            // 02 falls through to itself). Any other length uses receptor_tipo, so a 12-character
            // identification stored with type 03 is sent with 03.
            encabezadoXML += "</Emisor>" +
                "<Receptor>" +
                "<Nombre>" + recibo_encabezado.receptor_nombre + (recibo_encabezado.receptor_nombre.Length < 5 ? "     " : "") + "</Nombre>" +
                "<Identificacion>" +
                "<Tipo>" + (recibo_encabezado.receptor_identificacion.Length == 9 ? "01" : (recibo_encabezado.receptor_identificacion.Length == 10 && recibo_encabezado.receptor_tipo != "02") ? "02" : recibo_encabezado.receptor_tipo) + "</Tipo>" +
                "<Numero>" + recibo_encabezado.receptor_identificacion + "</Numero>" +
                "</Identificacion>";

            if (!String.IsNullOrWhiteSpace(recibo_encabezado.receptor_email))
                encabezadoXML += "<CorreoElectronico>" + recibo_encabezado.receptor_email + "</CorreoElectronico>";

            // The receipt header ends at CondicionVenta and has no PlazoCredito element.
            encabezadoXML += "</Receptor>" +
                "<CondicionVenta>" + recibo_encabezado.condicion_venta + "</CondicionVenta>";

            return encabezadoXML;
        }

        /// <summary>
        /// Builds DetalleServicio with one LineaDetalle per loaded line, in list order; an empty
        /// list gives an empty DetalleServicio. Each line can cause a LineaSurtido load and a CABYS
        /// API call, so the cost grows with the number of lines. Numbers are joined with their
        /// default ToString, so the decimal separator follows the thread's current culture.
        /// </summary>
        private static string CrearLineas(Encabezado encabezado, List<Linea> linea)
        {
            string lineaXML = "<DetalleServicio>";

            for (int i = 0; i < linea.Count; i++)
            {
                lineaXML += "<LineaDetalle>" +
                    "<NumeroLinea>" + linea[i].numero_linea + "</NumeroLinea>";

                // The tariff heading is written only when set and only for types other than 01, 04
                // and 08.
                if (!String.IsNullOrWhiteSpace(linea[i].partida_arancelaria) &&
                    encabezado.tipo_documento != "01" &&
                    encabezado.tipo_documento != "04" &&
                    encabezado.tipo_documento != "08")
                    lineaXML += "<PartidaArancelaria>" + linea[i].partida_arancelaria + "</PartidaArancelaria>";

                // CodigoCABYS is always written, even when blank.
                lineaXML += "<CodigoCABYS>" + linea[i].codigo_cabys + "</CodigoCABYS>";

                if (!String.IsNullOrWhiteSpace(linea[i].codigo_producto))
                {
                    lineaXML += "<CodigoComercial>" +
                        "<Tipo>" + linea[i].tipo_cod_producto + "</Tipo>" +
                        "<Codigo>" + linea[i].codigo_producto + "</Codigo>" +
                        "</CodigoComercial>";
                }

                // When there is a CABYS code, Servicio comes from its first character: a digit
                // from 0 to 4 gives 0, and a digit from 5 to 9 gives 1. A code starting with 2
                // gives 0 and one starting with 8 gives 1. If the first character is not a digit,
                // Convert.ToInt32 throws and the stored servicio value is used instead, the same
                // as for a blank code.
                if (!String.IsNullOrWhiteSpace(linea[i].codigo_cabys))
                {
                    try
                    {
                        lineaXML += "<Servicio>" + (Convert.ToInt32(linea[i].codigo_cabys.Substring(0, 1)) < 5 ? 0 : 1) + "</Servicio>";
                    }
                    catch (Exception)
                    {
                        lineaXML += "<Servicio>" + linea[i].servicio + "</Servicio>";
                    }
                }
                else
                {
                    lineaXML += "<Servicio>" + linea[i].servicio + "</Servicio>";
                }

                // Quantity and unit are always written. The transaction type is written only when
                // set and not on type 04.
                lineaXML += "<Cantidad>" + linea[i].cantidad + "</Cantidad>" +
                    "<UnidadMedida>" + linea[i].unidad_medida + "</UnidadMedida>";

                if (!String.IsNullOrWhiteSpace(linea[i].tipo_transaccion) && encabezado.tipo_documento != "04")
                    lineaXML += "<TipoTransaccion>" + linea[i].tipo_transaccion + "</TipoTransaccion>";

                // A description shorter than 3 characters gets three spaces appended; detalle must
                // not be null.
                lineaXML += "<Detalle>" + linea[i].detalle + (linea[i].detalle.Length < 3 ? "   " : "") + "</Detalle>";

                // Up to four serial numbers follow, each written only when set, in slot order.
                if (!String.IsNullOrWhiteSpace(linea[i].numero_vin1))
                    lineaXML += "<NumeroVINoSerie>" + linea[i].numero_vin1 + "</NumeroVINoSerie>";

                if (!String.IsNullOrWhiteSpace(linea[i].numero_vin2))
                    lineaXML += "<NumeroVINoSerie>" + linea[i].numero_vin2 + "</NumeroVINoSerie>";

                if (!String.IsNullOrWhiteSpace(linea[i].numero_vin3))
                    lineaXML += "<NumeroVINoSerie>" + linea[i].numero_vin3 + "</NumeroVINoSerie>";

                if (!String.IsNullOrWhiteSpace(linea[i].numero_vin4))
                    lineaXML += "<NumeroVINoSerie>" + linea[i].numero_vin4 + "</NumeroVINoSerie>";

                // The medicine registration is written only together with a non-blank
                // pharmaceutical form, and it is written even if the registration itself is blank.
                if (!String.IsNullOrWhiteSpace(linea[i].forma_farmaceutica))
                {
                    lineaXML += "<RegistroMedicamento>" + linea[i].registro_medicamento + "</RegistroMedicamento>" +
                        "<FormaFarmaceutica>" + linea[i].forma_farmaceutica + "</FormaFarmaceutica>";
                }

                // The components of each line are loaded here. When there are any, their block
                // goes before the price, and the line's own rate code, rate, factor and
                // specific-tax data are left out below; each component carries its own rate in
                // CrearLineasSurtido instead.
                LineaSurtido linea_surtido = new LineaSurtido();
                linea_surtido.ObtenerDetalle(encabezado, linea[i]);
                if(linea_surtido.registros.Count > 0)
                    lineaXML += CrearLineasSurtido(encabezado, linea_surtido.registros);

                lineaXML += "<PrecioUnitario>" + linea[i].precio_unitario + "</PrecioUnitario>" +
                    "<MontoTotal>" + linea[i].monto_total + "</MontoTotal>";

                // The discount block appears only for a positive amount. A zero or negative amount
                // leaves out the block together with its code and nature.
                if (linea[i].monto_descuento > 0)
                {
                    lineaXML += "<Descuento>" +
                        "<MontoDescuento>" + linea[i].monto_descuento + "</MontoDescuento>" +
                        "<CodigoDescuento>" + linea[i].codigo_descuento + "</CodigoDescuento>";

                    if (!String.IsNullOrWhiteSpace(linea[i].codigo_descuento_otro))
                        lineaXML += "<CodigoDescuentoOtro>" + linea[i].codigo_descuento_otro + (linea[i].codigo_descuento_otro.Length < 5 ? "     " : "") + "</CodigoDescuentoOtro>";

                    if (!String.IsNullOrWhiteSpace(linea[i].naturaleza_descuento))
                        lineaXML += "<NaturalezaDescuento>" + linea[i].naturaleza_descuento + (linea[i].naturaleza_descuento.Length < 3 ? "   " : "") + "</NaturalezaDescuento>";

                    lineaXML += "</Descuento>";
                }

                lineaXML += "<SubTotal>" + linea[i].subtotal + "</SubTotal>";

                if (!String.IsNullOrWhiteSpace(linea[i].iva_cobrado_fabrica))
                    lineaXML += "<IVACobradoFabrica>" + linea[i].iva_cobrado_fabrica + "</IVACobradoFabrica>";

                // BaseImponible is left out only on type 09 documents.
                if (encabezado.tipo_documento != "09")
                    lineaXML += "<BaseImponible>" + linea[i].base_imponible + "</BaseImponible>";

                // A first tax code of exactly two characters opens a tax block. Any other length
                // skips the block, and the branch below handles the empty "0" case.
                // impuesto1_codigo must not be null.
                if (linea[i].impuesto1_codigo.Length == 2)
                {
                    lineaXML += "<Impuesto>" +
                        "<Codigo>" + linea[i].impuesto1_codigo + "</Codigo>";

                    if (!String.IsNullOrWhiteSpace(linea[i].impuesto1_codigo_otro))
                        lineaXML += "<CodigoImpuestoOTRO>" + linea[i].impuesto1_codigo_otro + (linea[i].impuesto1_codigo_otro.Length < 5 ? "     " : "") + "</CodigoImpuestoOTRO>";

                    // The VAT rate code is written only for codes 01 and 07, and only when the
                    // line has no components.
                    if (linea_surtido.registros.Count == 0 && (linea[i].impuesto1_codigo == "01" || linea[i].impuesto1_codigo == "07"))
                        lineaXML += "<CodigoTarifaIVA>" + linea[i].impuesto1_codigo_tarifa + "</CodigoTarifaIVA>";

                    // Every code except 08 carries a Tarifa, again only when the line has no
                    // components.
                    if (linea_surtido.registros.Count == 0 && (linea[i].impuesto1_codigo != "08"))
                        lineaXML += "<Tarifa>" + linea[i].impuesto1_tarifa + "</Tarifa>";

                    if (linea_surtido.registros.Count == 0 && (linea[i].impuesto1_factor_iva > 0))
                        lineaXML += "<FactorCalculoIVA>" + linea[i].impuesto1_factor_iva + "</FactorCalculoIVA>";

                    // Specific-tax data need especifico1_incluir equal to 1, a tax code from 03 to
                    // 06, a type other than 08 and 09, and no components.
                    if (linea_surtido.registros.Count == 0 && (linea[i].especifico1_incluir == 1 &&
                        encabezado.tipo_documento != "08" &&
                        encabezado.tipo_documento != "09" && 
                        (linea[i].impuesto1_codigo == "03" || linea[i].impuesto1_codigo == "04" || linea[i].impuesto1_codigo == "05" || linea[i].impuesto1_codigo == "06")))
                    {
                        lineaXML += "<DatosImpuestoEspecifico>" +
                            "<CantidadUnidadMedida>" + linea[i].especifico1_cantidad_unidad_medida + "</CantidadUnidadMedida>" +
                            "<Porcentaje>" + linea[i].especifico1_porcentaje + "</Porcentaje>" +
                            "<Proporcion>" + linea[i].especifico1_proporcion + "</Proporcion>" +
                            "<VolumenUnidadConsumo>" + linea[i].especifico1_volumen_unidad_consumo + "</VolumenUnidadConsumo>" +
                            "<ImpuestoUnidad>" + linea[i].especifico1_impuesto_unidad + "</ImpuestoUnidad>" +
                            "</DatosImpuestoEspecifico>";
                    }

                    // The tax amount is always written inside the block, whatever the checks above
                    // decided.
                    lineaXML += "<Monto>" + linea[i].impuesto1_monto + "</Monto>";

                    // The export amount needs a non-empty tariff heading and a type other than 01,
                    // 04 and 08; partida_arancelaria must not be null here.
                    if (linea[i].partida_arancelaria.Length > 0 &&
                        encabezado.tipo_documento != "01" &&
                        encabezado.tipo_documento != "04" &&
                        encabezado.tipo_documento != "08")
                        lineaXML += "<MontoExportacion>" + linea[i].impuesto1_monto_exportacion + "</MontoExportacion>";

                    // The exemption sub-block sits inside the tax block. It is written only when
                    // exoneracion1_incluir is 1 and the type is not 09.
                    if (linea[i].exoneracion1_incluir == 1 && encabezado.tipo_documento != "09")
                    {
                        lineaXML += "<Exoneracion>" +
                            "<TipoDocumentoEX1>" + linea[i].exoneracion1_tipo_doc + "</TipoDocumentoEX1>";

                        if (!String.IsNullOrWhiteSpace(linea[i].exoneracion1_tipo_doc_otro))
                            lineaXML += "<TipoDocumentoOTRO>" + linea[i].exoneracion1_tipo_doc_otro + (linea[i].exoneracion1_tipo_doc_otro.Length < 5 ? "     " : "") + "</TipoDocumentoOTRO>";

                        lineaXML += "<NumeroDocumento>" + linea[i].exoneracion1_numero_doc + "</NumeroDocumento>";

                        // Article and clause are written only for exemption document types 02, 03,
                        // 06, 07 and 08.
                        if (linea[i].exoneracion1_tipo_doc == "02" || linea[i].exoneracion1_tipo_doc == "03" || linea[i].exoneracion1_tipo_doc == "06" || linea[i].exoneracion1_tipo_doc == "07" || linea[i].exoneracion1_tipo_doc == "08")
                        {
                            lineaXML += "<Articulo>" + linea[i].exoneracion1_articulo + "</Articulo>" +
                                "<Inciso>" + linea[i].exoneracion1_inciso + "</Inciso>";
                        }

                        lineaXML += "<NombreInstitucion>" + linea[i].exoneracion1_institucion + "</NombreInstitucion>";

                        if (!String.IsNullOrWhiteSpace(linea[i].exoneracion1_institucion_otros))
                            lineaXML += "<NombreInstitucionOtros>" + linea[i].exoneracion1_institucion_otros + (linea[i].exoneracion1_institucion_otros.Length < 5 ? "     " : "") + "</NombreInstitucionOtros>";

                        // The exemption date uses the same format as the issue date, with no
                        // offset.
                        lineaXML += "<FechaEmisionEX>" + linea[i].exoneracion1_fecha_doc.ToString("yyyy-MM-ddTHH:mm:ss") + "</FechaEmisionEX>" +
                            "<TarifaExonerada>" + linea[i].exoneracion1_tarifa_exonerada + "</TarifaExonerada>" +
                            "<MontoExoneracion>" + linea[i].exoneracion1_monto_exoneracion + "</MontoExoneracion>" +
                            "</Exoneracion>";
                    }

                    lineaXML += "</Impuesto>";
                }
                else if (linea[i].impuesto1_codigo == "0" && linea[i].impuesto1_codigo_tarifa == "0" && linea[i].impuesto1_tarifa == 0 && linea[i].impuesto1_monto == 0)
                {
                    // Si los impuestos están vacíos consulta si el CABYS es Gravado o Exento. 
                    ConsultasAPI consultas_api = new ConsultasAPI();
                    // When the first tax is empty (code "0", rate code "0", rate and amount zero),
                    // the API is asked for the CABYS percentage. Only an answer of exactly "0"
                    // adds a fixed tax block with code 01 and rate code 10. Any other answer,
                    // including a positive rate or a blank, adds no tax block. A code that is not
                    // two characters long, or a "0" whose other fields are not all empty, also
                    // writes no first tax.
                    string porcentaje = consultas_api.ObtenerPorcentajeCABYS(linea[i].codigo_cabys);

                    if (porcentaje == "0") // Exento
                    {
                        lineaXML += "<Impuesto>" +
                            "<Codigo>01</Codigo>" +
                            "<CodigoTarifaIVA>10</CodigoTarifaIVA>" +
                            "<Tarifa>0</Tarifa>" +
                            "<Monto>0</Monto>" +
                            "</Impuesto>";
                    }
                }

                // The second tax follows the first one's rules field for field, using the
                // impuesto2, especifico2 and exoneracion2 fields, but an empty second tax triggers
                // no API lookup. Both blocks can appear on one line, first tax before second.
                if (linea[i].impuesto2_codigo.Length == 2)
                {
                    lineaXML += "<Impuesto>" +
                        "<Codigo>" + linea[i].impuesto2_codigo + "</Codigo>";

                    if (!String.IsNullOrWhiteSpace(linea[i].impuesto2_codigo_otro))
                        lineaXML += "<CodigoImpuestoOTRO>" + linea[i].impuesto2_codigo_otro + (linea[i].impuesto2_codigo_otro.Length < 5 ? "     " : "") + "</CodigoImpuestoOTRO>";

                    if (linea_surtido.registros.Count == 0 && (linea[i].impuesto2_codigo == "01" || linea[i].impuesto2_codigo == "07"))
                        lineaXML += "<CodigoTarifaIVA>" + linea[i].impuesto2_codigo_tarifa + "</CodigoTarifaIVA>";

                    if (linea_surtido.registros.Count == 0 && (linea[i].impuesto2_codigo != "08"))
                        lineaXML += "<Tarifa>" + linea[i].impuesto2_tarifa + "</Tarifa>";

                    if (linea_surtido.registros.Count == 0 && (linea[i].impuesto2_factor_iva > 0))
                        lineaXML += "<FactorCalculoIVA>" + linea[i].impuesto2_factor_iva + "</FactorCalculoIVA>";

                    if (linea_surtido.registros.Count == 0 && (linea[i].especifico2_incluir == 1 &&
                        encabezado.tipo_documento != "08" &&
                        encabezado.tipo_documento != "09" &&
                        (linea[i].impuesto2_codigo == "03" || linea[i].impuesto2_codigo == "04" || linea[i].impuesto2_codigo == "05" || linea[i].impuesto2_codigo == "06")))
                    {
                        lineaXML += "<DatosImpuestoEspecifico>" +
                            "<CantidadUnidadMedida>" + linea[i].especifico2_cantidad_unidad_medida + "</CantidadUnidadMedida>" +
                            "<Porcentaje>" + linea[i].especifico2_porcentaje + "</Porcentaje>" +
                            "<Proporcion>" + linea[i].especifico2_proporcion + "</Proporcion>" +
                            "<VolumenUnidadConsumo>" + linea[i].especifico2_volumen_unidad_consumo + "</VolumenUnidadConsumo>" +
                            "<ImpuestoUnidad>" + linea[i].especifico2_impuesto_unidad + "</ImpuestoUnidad>" +
                            "</DatosImpuestoEspecifico>";
                    }

                    lineaXML += "<Monto>" + linea[i].impuesto2_monto + "</Monto>";

                    if (linea[i].partida_arancelaria.Length > 0 &&
                        encabezado.tipo_documento != "01" &&
                        encabezado.tipo_documento != "04" &&
                        encabezado.tipo_documento != "08")
                        lineaXML += "<MontoExportacion>" + linea[i].impuesto2_monto_exportacion + "</MontoExportacion>";

                    if (linea[i].exoneracion2_incluir == 1 && encabezado.tipo_documento != "09")
                    {
                        lineaXML += "<Exoneracion>" +
                            "<TipoDocumentoEX1>" + linea[i].exoneracion2_tipo_doc + "</TipoDocumentoEX1>";

                        if (!String.IsNullOrWhiteSpace(linea[i].exoneracion2_tipo_doc_otro))
                            lineaXML += "<TipoDocumentoOTRO>" + linea[i].exoneracion2_tipo_doc_otro + (linea[i].exoneracion2_tipo_doc_otro.Length < 5 ? "     " : "") + "</TipoDocumentoOTRO>";

                        lineaXML += "<NumeroDocumento>" + linea[i].exoneracion2_numero_doc + "</NumeroDocumento>";

                        if (linea[i].exoneracion2_tipo_doc == "02" || linea[i].exoneracion2_tipo_doc == "03" || linea[i].exoneracion2_tipo_doc == "06" || linea[i].exoneracion2_tipo_doc == "07" || linea[i].exoneracion2_tipo_doc == "08")
                        {
                            lineaXML += "<Articulo>" + linea[i].exoneracion2_articulo + "</Articulo>" +
                                "<Inciso>" + linea[i].exoneracion2_inciso + "</Inciso>";
                        }

                        lineaXML += "<NombreInstitucion>" + linea[i].exoneracion2_institucion + "</NombreInstitucion>";

                        if (!String.IsNullOrWhiteSpace(linea[i].exoneracion2_institucion_otros))
                            lineaXML += "<NombreInstitucionOtros>" + linea[i].exoneracion2_institucion_otros + (linea[i].exoneracion2_institucion_otros.Length < 5 ? "     " : "") + "</NombreInstitucionOtros>";

                        lineaXML += "<FechaEmisionEX>" + linea[i].exoneracion2_fecha_doc.ToString("yyyy-MM-ddTHH:mm:ss") + "</FechaEmisionEX>" +
                            "<TarifaExonerada>" + linea[i].exoneracion2_tarifa_exonerada + "</TarifaExonerada>" +
                            "<MontoExoneracion>" + linea[i].exoneracion2_monto_exoneracion + "</MontoExoneracion>" +
                            "</Exoneracion>";
                    }

                    lineaXML += "</Impuesto>";
                }

                // These elements close the line. The assumed tax is left out for types 08 and 09,
                // the net tax only for 09, and MontoTotalLinea is always written.
                if (encabezado.tipo_documento != "08" && encabezado.tipo_documento != "09")
                    lineaXML += "<ImpuestoAsumidoEmisorFabrica>" + linea[i].impuesto_asumido_emisor_fabrica + "</ImpuestoAsumidoEmisorFabrica>";

                if (encabezado.tipo_documento != "09")
                    lineaXML += "<ImpuestoNeto>" + linea[i].impuesto_neto + "</ImpuestoNeto>";

                lineaXML += "<MontoTotalLinea>" + linea[i].monto_total_linea + "</MontoTotalLinea>" +
                    "</LineaDetalle>";
            }

            lineaXML += "</DetalleServicio>";

            return lineaXML;
        }

        /// <summary>
        /// Builds the component block for one line, in component order, with the same element rules
        /// as CrearLineas under names ending in Surtido. Each component always carries its rate
        /// code and rate where its tax code allows. Components have no exemption, factor or export
        /// amount. The wrapper and each component's description both use the name DetalleSurtido.
        /// </summary>
        private static string CrearLineasSurtido(Encabezado encabezado, List<LineaSurtido> lineas_surtido)
        {
            string lineasSurtidasXML = "<DetalleSurtido>";
            for (int i = 0; i < lineas_surtido.Count; i++)
            {
                lineasSurtidasXML += "<LineaDetalleSurtido>" +
                    "<CodigoCABYSSurtido>" + lineas_surtido[i].codigo_cabys + "</CodigoCABYSSurtido>";

                if (!String.IsNullOrWhiteSpace(lineas_surtido[i].codigo_producto))
                {
                    lineasSurtidasXML += "<CodigoComercialSurtido>" +
                        "<TipoSurtido>" + lineas_surtido[i].tipo_cod_producto + "</TipoSurtido>" +
                        "<CodigoSurtido>" + lineas_surtido[i].codigo_producto + "</CodigoSurtido>" +
                        "</CodigoComercialSurtido>";
                }

                lineasSurtidasXML += "<CantidadSurtido>" + lineas_surtido[i].cantidad + "</CantidadSurtido>" +
                    "<UnidadMedidaSurtido>" + lineas_surtido[i].unidad_medida + "</UnidadMedidaSurtido>" +
                    "<DetalleSurtido>" + lineas_surtido[i].detalle + (lineas_surtido[i].detalle.Length < 3 ? "   " : "") + "</DetalleSurtido>" +
                    "<PrecioUnitarioSurtido>" + lineas_surtido[i].precio_unitario + "</PrecioUnitarioSurtido>" +
                    "<MontoTotalSurtido>" + lineas_surtido[i].monto_total + "</MontoTotalSurtido>";

                // The component discount follows the line rule, except that its other-code text
                // gets three spaces when it is shorter than 3 characters.
                if (lineas_surtido[i].monto_descuento > 0)
                {
                    lineasSurtidasXML += "<DescuentoSurtido>" +
                        "<MontoDescuentoSurtido>" + lineas_surtido[i].monto_descuento + "</MontoDescuentoSurtido>" +
                        "<CodigoDescuentoSurtido>" + lineas_surtido[i].codigo_descuento + "</CodigoDescuentoSurtido>";

                    if (!String.IsNullOrWhiteSpace(lineas_surtido[i].codigo_descuento_otro))
                        lineasSurtidasXML += "<CodigoDescuentoOtroSurtido>" + lineas_surtido[i].codigo_descuento_otro + (lineas_surtido[i].codigo_descuento_otro.Length < 3 ? "   " : "") + "</CodigoDescuentoOtroSurtido>";

                    lineasSurtidasXML += "</DescuentoSurtido>";
                }

                lineasSurtidasXML += "<SubTotalSurtido>" + lineas_surtido[i].subtotal + "</SubTotalSurtido>";

                if (!String.IsNullOrWhiteSpace(lineas_surtido[i].iva_cobrado_fabrica))
                    lineasSurtidasXML += "<IVACobradoFabricaSurtido>" + lineas_surtido[i].iva_cobrado_fabrica + "</IVACobradoFabricaSurtido>";

                if (encabezado.tipo_documento != "09")
                    lineasSurtidasXML += "<BaseImponibleSurtido>" + lineas_surtido[i].base_imponible + "</BaseImponibleSurtido>";

                // Each component can have up to two tax blocks, each written when its code is
                // exactly two characters long. Codes of other lengths, including "0", add nothing
                // and trigger no lookup.
                if (lineas_surtido[i].impuesto1_codigo.Length == 2)
                {
                    lineasSurtidasXML += "<ImpuestoSurtido>" +
                        "<CodigoImpuestoSurtido>" + lineas_surtido[i].impuesto1_codigo + "</CodigoImpuestoSurtido>";

                    if (!String.IsNullOrWhiteSpace(lineas_surtido[i].impuesto1_codigo_otro))
                        lineasSurtidasXML += "<CodigoImpuestoOTROSurtido>" + lineas_surtido[i].impuesto1_codigo_otro + (lineas_surtido[i].impuesto1_codigo_otro.Length < 5 ? "     " : "") + "</CodigoImpuestoOTROSurtido>";

                    if (lineas_surtido[i].impuesto1_codigo == "01" || lineas_surtido[i].impuesto1_codigo == "07")
                        lineasSurtidasXML += "<CodigoTarifaIVASurtido>" + lineas_surtido[i].impuesto1_codigo_tarifa + "</CodigoTarifaIVASurtido>";

                    if (lineas_surtido[i].impuesto1_codigo != "08")
                        lineasSurtidasXML += "<TarifaSurtido>" + lineas_surtido[i].impuesto1_tarifa + "</TarifaSurtido>";

                    if (lineas_surtido[i].especifico1_incluir == 1 &&
                        encabezado.tipo_documento != "08" &&
                        encabezado.tipo_documento != "09" &&
                        (lineas_surtido[i].impuesto1_codigo == "03" || lineas_surtido[i].impuesto1_codigo == "04" || lineas_surtido[i].impuesto1_codigo == "05" || lineas_surtido[i].impuesto1_codigo == "06"))
                    {
                        lineasSurtidasXML += "<DatosImpuestoEspecificoSurtido>" +
                            "<CantidadUnidadMedidaSurtido>" + lineas_surtido[i].especifico1_cantidad_unidad_medida + "</CantidadUnidadMedidaSurtido>" +
                            "<PorcentajeSurtido>" + lineas_surtido[i].especifico1_porcentaje + "</PorcentajeSurtido>" +
                            "<ProporcionSurtido>" + lineas_surtido[i].especifico1_proporcion + "</ProporcionSurtido>" +
                            "<VolumenUnidadConsumoSurtido>" + lineas_surtido[i].especifico1_volumen_unidad_consumo + "</VolumenUnidadConsumoSurtido>" +
                            "<ImpuestoUnidadSurtido>" + lineas_surtido[i].especifico1_impuesto_unidad + "</ImpuestoUnidadSurtido>" +
                            "</DatosImpuestoEspecificoSurtido>";
                    }

                    lineasSurtidasXML += "<MontoImpuestoSurtido>" + lineas_surtido[i].impuesto1_monto + "</MontoImpuestoSurtido>" +
                        "</ImpuestoSurtido>";
                }

                if (lineas_surtido[i].impuesto2_codigo.Length == 2)
                {
                    lineasSurtidasXML += "<ImpuestoSurtido>" +
                        "<CodigoImpuestoSurtido>" + lineas_surtido[i].impuesto2_codigo + "</CodigoImpuestoSurtido>";

                    if (!String.IsNullOrWhiteSpace(lineas_surtido[i].impuesto2_codigo_otro))
                        lineasSurtidasXML += "<CodigoImpuestoOTROSurtido>" + lineas_surtido[i].impuesto2_codigo_otro + (lineas_surtido[i].impuesto2_codigo_otro.Length < 5 ? "     " : "") + "</CodigoImpuestoOTROSurtido>";

                    if (lineas_surtido[i].impuesto2_codigo == "01" || lineas_surtido[i].impuesto2_codigo == "07")
                        lineasSurtidasXML += "<CodigoTarifaIVASurtido>" + lineas_surtido[i].impuesto2_codigo_tarifa + "</CodigoTarifaIVASurtido>";

                    if (lineas_surtido[i].impuesto2_codigo != "08")
                        lineasSurtidasXML += "<TarifaSurtido>" + lineas_surtido[i].impuesto2_tarifa + "</TarifaSurtido>";

                    if (lineas_surtido[i].especifico2_incluir == 1 &&
                        encabezado.tipo_documento != "08" &&
                        encabezado.tipo_documento != "09" &&
                        (lineas_surtido[i].impuesto2_codigo == "03" || lineas_surtido[i].impuesto2_codigo == "04" || lineas_surtido[i].impuesto2_codigo == "05" || lineas_surtido[i].impuesto2_codigo == "06"))
                    {
                        lineasSurtidasXML += "<DatosImpuestoEspecificoSurtido>" +
                            "<CantidadUnidadMedidaSurtido>" + lineas_surtido[i].especifico2_cantidad_unidad_medida + "</CantidadUnidadMedidaSurtido>" +
                            "<PorcentajeSurtido>" + lineas_surtido[i].especifico2_porcentaje + "</PorcentajeSurtido>" +
                            "<ProporcionSurtido>" + lineas_surtido[i].especifico2_proporcion + "</ProporcionSurtido>" +
                            "<VolumenUnidadConsumoSurtido>" + lineas_surtido[i].especifico2_volumen_unidad_consumo + "</VolumenUnidadConsumoSurtido>" +
                            "<ImpuestoUnidadSurtido>" + lineas_surtido[i].especifico2_impuesto_unidad + "</ImpuestoUnidadSurtido>" +
                            "</DatosImpuestoEspecificoSurtido>";
                    }

                    lineasSurtidasXML += "<MontoImpuestoSurtido>" + lineas_surtido[i].impuesto2_monto + "</MontoImpuestoSurtido>" +
                        "</ImpuestoSurtido>";
                }

                lineasSurtidasXML += "</LineaDetalleSurtido>";
            }
            lineasSurtidasXML += "</DetalleSurtido>";

            return lineasSurtidasXML;
        }

        /// <summary>
        /// Builds the receipt DetalleServicio. Each line gets number, service flag, description,
        /// total and subtotal in a fixed order, then up to two plain tax blocks, net tax and line
        /// total. There are no codes, quantities, discounts, components, exemptions or lookups, and
        /// the document type plays no part.
        /// </summary>
        private static string CrearReciboLineas(ReciboEncabezado encabezado, List<ReciboLinea> recibo_lineas)
        {
            string lineaXML = "<DetalleServicio>";

            for (int i = 0; i < recibo_lineas.Count; i++)
            {
                lineaXML += "<LineaDetalle>" +
                    "<NumeroLinea>" + recibo_lineas[i].numero_linea + "</NumeroLinea>" +
                    "<Servicio>" + recibo_lineas[i].servicio + "</Servicio>" +
                    "<Detalle>" + recibo_lineas[i].detalle + (recibo_lineas[i].detalle.Length < 3 ? "   " : "") + "</Detalle>" +
                    "<MontoTotal>" + recibo_lineas[i].monto_total + "</MontoTotal>" +
                    "<SubTotal>" + recibo_lineas[i].subtotal + "</SubTotal>";

                // The tax block rules match invoice lines without components: a rate code for 01
                // and 07, a rate for every code except 08, and a factor only when it is positive.
                if (recibo_lineas[i].impuesto1_codigo.Length == 2)
                {
                    lineaXML += "<Impuesto>" +
                        "<Codigo>" + recibo_lineas[i].impuesto1_codigo + "</Codigo>";

                    if (!String.IsNullOrWhiteSpace(recibo_lineas[i].impuesto1_codigo_otro))
                        lineaXML += "<CodigoImpuestoOTRO>" + recibo_lineas[i].impuesto1_codigo_otro + (recibo_lineas[i].impuesto1_codigo_otro.Length < 5 ? "     " : "") + "</CodigoImpuestoOTRO>";

                    if (recibo_lineas[i].impuesto1_codigo == "01" || recibo_lineas[i].impuesto1_codigo == "07")
                        lineaXML += "<CodigoTarifaIVA>" + recibo_lineas[i].impuesto1_codigo_tarifa + "</CodigoTarifaIVA>";

                    if (recibo_lineas[i].impuesto1_codigo != "08")
                        lineaXML += "<Tarifa>" + recibo_lineas[i].impuesto1_tarifa + "</Tarifa>";

                    if (recibo_lineas[i].impuesto1_factor_iva > 0)
                        lineaXML += "<FactorCalculoIVA>" + recibo_lineas[i].impuesto1_factor_iva + "</FactorCalculoIVA>";

                    lineaXML += "<Monto>" + recibo_lineas[i].impuesto1_monto + "</Monto>" +
                        "</Impuesto>";
                }

                if (recibo_lineas[i].impuesto2_codigo.Length == 2)
                {
                    lineaXML += "<Impuesto>" +
                        "<Codigo>" + recibo_lineas[i].impuesto2_codigo + "</Codigo>";

                    if (!String.IsNullOrWhiteSpace(recibo_lineas[i].impuesto2_codigo_otro))
                        lineaXML += "<CodigoImpuestoOTRO>" + recibo_lineas[i].impuesto2_codigo_otro + (recibo_lineas[i].impuesto2_codigo_otro.Length < 5 ? "     " : "") + "</CodigoImpuestoOTRO>";

                    if (recibo_lineas[i].impuesto2_codigo == "01" || recibo_lineas[i].impuesto2_codigo == "07")
                        lineaXML += "<CodigoTarifaIVA>" + recibo_lineas[i].impuesto2_codigo_tarifa + "</CodigoTarifaIVA>";

                    if (recibo_lineas[i].impuesto2_codigo != "08")
                        lineaXML += "<Tarifa>" + recibo_lineas[i].impuesto2_tarifa + "</Tarifa>";

                    if (recibo_lineas[i].impuesto2_factor_iva > 0)
                        lineaXML += "<FactorCalculoIVA>" + recibo_lineas[i].impuesto2_factor_iva + "</FactorCalculoIVA>";

                    lineaXML += "<Monto>" + recibo_lineas[i].impuesto2_monto + "</Monto>" +
                        "</Impuesto>";
                }

                lineaXML += "<ImpuestoNeto>" + recibo_lineas[i].impuesto_neto + "</ImpuestoNeto>" +
                    "<MontoTotalLinea>" + recibo_lineas[i].monto_total_linea + "</MontoTotalLinea>" +
                    "</LineaDetalle>";
            }

            lineaXML += "</DetalleServicio>";

            return lineaXML;
        }

        /// <summary>
        /// Returns one OtrosCargos element per loaded charge with no wrapping element, or an empty
        /// string when there are none. The charges therefore sit directly between DetalleServicio
        /// and ResumenFactura.
        /// </summary>
        private static string CrearOtrosCargos(Encabezado encabezado, List<OtrosCargos> otros_cargos)
        {
            string otrosCargosXML = "";

            for (int i = 0; i < otros_cargos.Count; i++)
            {
                otrosCargosXML += "<OtrosCargos>" +
                    "<TipoDocumentoOC>" + otros_cargos[i].tipo_documento + "</TipoDocumentoOC>";

                if (!String.IsNullOrWhiteSpace(otros_cargos[i].tipo_documento_otros))
                    otrosCargosXML += "<TipoDocumentoOTROS>" + otros_cargos[i].tipo_documento_otros + (otros_cargos[i].tipo_documento_otros.Length < 5 ? "     " : "") + "</TipoDocumentoOTROS>";

                // The third party's identification and name are written for every type except 08
                // and 09. nombre_tercero must not be null then, and a name shorter than 5
                // characters gets five spaces appended.
                if (encabezado.tipo_documento != "08" && encabezado.tipo_documento != "09")
                {
                    otrosCargosXML += "<IdentificacionTercero>" +
                        "<Tipo>" + otros_cargos[i].tipo_identificacion + "</Tipo>" +
                        "<Numero>" + otros_cargos[i].identificacion_tercero + "</Numero>" +
                        "</IdentificacionTercero>" +
                        "<NombreTercero>" + otros_cargos[i].nombre_tercero + (otros_cargos[i].nombre_tercero.Length < 5 ? "     " : "") + "</NombreTercero>";
                }

                // Detail, percentage and amount are always written, with no blank check or padding
                // on the detail.
                otrosCargosXML += "<Detalle>" + otros_cargos[i].detalle + "</Detalle>" +
                    "<PorcentajeOC>" + otros_cargos[i].porcentaje + "</PorcentajeOC>" +
                    "<MontoCargo>" + otros_cargos[i].monto + "</MontoCargo>" +
                    "</OtrosCargos>";
            }

            return otrosCargosXML;
        }

        /// <summary>
        /// Builds ResumenFactura with currency, returned VAT and payment methods, followed by the
        /// optional reference and Otros elements. The payment part depends on how many of the four
        /// payment totals are positive, on the sale condition and, in one case, on the sum of the
        /// line totals. It therefore needs the same line list that went into CrearLineas.
        /// </summary>
        private static string CrearPie(Encabezado encabezado, List<Linea> linea)
        {
            string pieXML = "";

            pieXML += "<ResumenFactura>" +
                "<CodigoTipoMoneda>" +
                "<CodigoMoneda>" + encabezado.moneda + "</CodigoMoneda>" +
                "<TipoCambio>" + encabezado.tipo_cambio + "</TipoCambio>" +
                "</CodigoTipoMoneda>";

            // Returned VAT is written only when it is positive and the type is not 08 or 09.
            if (encabezado.total_iva_devuelto > 0 && encabezado.tipo_documento != "08" && encabezado.tipo_documento != "09")
                pieXML += "<TotalIVADevuelto>" + encabezado.total_iva_devuelto + "</TotalIVADevuelto>";

            // Single-method case: the first payment total is positive and the other three are
            // exactly zero. The line totals are summed, and the first payment is subtracted from
            // that sum.
            if (encabezado.total_medio_pago1 > 0 && encabezado.total_medio_pago2 == 0 && encabezado.total_medio_pago3 == 0 && encabezado.total_medio_pago4 == 0)
            {
                decimal total_linea = 0, total_fac = 0;
                for (int i = 0; i < linea.Count; i++)
                {
                    total_linea += linea[i].monto_total_linea;
                }
                total_fac = total_linea - encabezado.total_medio_pago1;
                // For types 01, 02 and 03, a difference above 1000 on condition 01, or above 500
                // on condition 02, writes two fixed MedioPago elements with a total of 0.1 each
                // and no type. Example: lines summing to 5000 with a first payment of 3000 on
                // condition 01 give 2000, which is above 1000, so the two fixed elements are
                // written. With a payment of 4500 the difference is 500, and the next branch
                // applies instead.
                if ((encabezado.tipo_documento == "01" || encabezado.tipo_documento == "02" || encabezado.tipo_documento == "03") &&
                    ((encabezado.condicion_venta == "01" && total_fac > 1000) || (encabezado.condicion_venta == "02" && total_fac > 500)))
                {
                    pieXML += "<MedioPago><TotalMedioPago>0.1</TotalMedioPago></MedioPago>" +
                        "<MedioPago><TotalMedioPago>0.1</TotalMedioPago></MedioPago>";
                }
                else if (encabezado.condicion_venta != "02")
                {
                    // Otherwise, on any condition except 02, one MedioPago with the first type and
                    // its optional other-text is written, without a TotalMedioPago. On condition
                    // 02 this case writes nothing unless the fixed elements above were written.
                    pieXML += "<MedioPago>" +
                        "<TipoMedioPago>" + encabezado.tipo_medio_pago1 + "</TipoMedioPago>";

                    if (!String.IsNullOrWhiteSpace(encabezado.medio_pago_otros1))
                        pieXML += "<MedioPagoOtros>" + encabezado.medio_pago_otros1 + "</MedioPagoOtros>";

                    pieXML += "</MedioPago>";
                }
            }
            else if (encabezado.condicion_venta != "02")
            {
                // This branch covers several positive totals, or none at all. Each method with a
                // positive total is written with its type, optional text and total, in order from
                // 1 to 4. With no positive total nothing is written, and condition 02 never enters
                // this branch.
                if (encabezado.total_medio_pago1 > 0)
                {
                    pieXML += "<MedioPago>" +
                        "<TipoMedioPago>" + encabezado.tipo_medio_pago1 + "</TipoMedioPago>";

                    if (!String.IsNullOrWhiteSpace(encabezado.medio_pago_otros1))
                        pieXML += "<MedioPagoOtros>" + encabezado.medio_pago_otros1 + "</MedioPagoOtros>";

                    pieXML += "<TotalMedioPago>" + encabezado.total_medio_pago1 + "</TotalMedioPago>" +
                        "</MedioPago>";
                }

                if (encabezado.total_medio_pago2 > 0)
                {
                    pieXML += "<MedioPago>" +
                        "<TipoMedioPago>" + encabezado.tipo_medio_pago2 + "</TipoMedioPago>";

                    if (!String.IsNullOrWhiteSpace(encabezado.medio_pago_otros2))
                        pieXML += "<MedioPagoOtros>" + encabezado.medio_pago_otros2 + "</MedioPagoOtros>";

                    pieXML += "<TotalMedioPago>" + encabezado.total_medio_pago2 + "</TotalMedioPago>" +
                        "</MedioPago>";
                }

                if (encabezado.total_medio_pago3 > 0)
                {
                    pieXML += "<MedioPago>" +
                        "<TipoMedioPago>" + encabezado.tipo_medio_pago3 + "</TipoMedioPago>";

                    if (!String.IsNullOrWhiteSpace(encabezado.medio_pago_otros3))
                        pieXML += "<MedioPagoOtros>" + encabezado.medio_pago_otros3 + "</MedioPagoOtros>";

                    pieXML += "<TotalMedioPago>" + encabezado.total_medio_pago3 + "</TotalMedioPago>" +
                        "</MedioPago>";
                }

                if (encabezado.total_medio_pago4 > 0)
                {
                    pieXML += "<MedioPago>" +
                        "<TipoMedioPago>" + encabezado.tipo_medio_pago4 + "</TipoMedioPago>";

                    if (!String.IsNullOrWhiteSpace(encabezado.medio_pago_otros4))
                        pieXML += "<MedioPagoOtros>" + encabezado.medio_pago_otros4 + "</MedioPagoOtros>";

                    pieXML += "<TotalMedioPago>" + encabezado.total_medio_pago4 + "</TotalMedioPago>" +
                        "</MedioPago>";
                }
            }

            pieXML += "</ResumenFactura>";

            // Reference information appears when ref_tipo_doc is non-empty, which also means
            // ref_tipo_doc must not be null. Number, date, code and reason are then always
            // written.
            if (encabezado.ref_tipo_doc.Length > 0)
            {
                pieXML += "<InformacionReferencia>" +
                    "<TipoDocIR>" + encabezado.ref_tipo_doc + "</TipoDocIR>";

                if (!String.IsNullOrWhiteSpace(encabezado.ref_tipo_doc_otro))
                    pieXML += "<TipoDocRefOTRO>" + encabezado.ref_tipo_doc_otro + "</TipoDocRefOTRO>";

                pieXML += "<Numero>" + encabezado.ref_clave + "</Numero>" +
                    "<FechaEmisionIR>" + encabezado.ref_fecha.ToString("yyyy-MM-ddTHH:mm:ss") + "</FechaEmisionIR>" +
                    "<Codigo>" + encabezado.ref_codigo + "</Codigo>";

                if (!String.IsNullOrWhiteSpace(encabezado.ref_codigo_otro))
                    pieXML += "<CodigoReferenciaOTRO>" + encabezado.ref_codigo_otro + "</CodigoReferenciaOTRO>";

                pieXML += "<Razon>" + encabezado.ref_razon + "</Razon>" +
                    "</InformacionReferencia>";
            }

            // Otros follows the reference block, outside ResumenFactura, and is written only when
            // set.
            if (!String.IsNullOrWhiteSpace(encabezado.otros))
                pieXML += "<Otros>" + encabezado.otros + "</Otros>";

            return pieXML;
        }

        /// <summary>
        /// Builds the receipt summary: currency, then payment methods, then the reference block.
        /// There is no returned VAT, no threshold logic and no Otros element.
        /// </summary>
        private static string CrearReciboPie(ReciboEncabezado recibo_encabezado)
        {
            string pieXML = "";
            pieXML += "<ResumenFactura>" +
                "<CodigoTipoMoneda>" +
                "<CodigoMoneda>" + recibo_encabezado.moneda + "</CodigoMoneda>" +
                "<TipoCambio>" + recibo_encabezado.tipo_cambio + "</TipoCambio>" +
                "</CodigoTipoMoneda>";

            // The first method is written with its total when the total is positive. With a zero
            // total but a two-character type it is still written, without a total. Methods 2 to 4
            // need a positive total.
            if (recibo_encabezado.total_medio_pago1 > 0)
            {
                pieXML += "<MedioPago>" +
                    "<TipoMedioPago>" + recibo_encabezado.tipo_medio_pago1 + "</TipoMedioPago>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.medio_pago_otros1))
                    pieXML += "<MedioPagoOtros>" + recibo_encabezado.medio_pago_otros1 + "</MedioPagoOtros>";

                pieXML += "<TotalMedioPago>" + recibo_encabezado.total_medio_pago1 + "</TotalMedioPago>" +
                    "</MedioPago>";
            }
            else if (recibo_encabezado.tipo_medio_pago1.Length == 2)
            {
                pieXML += "<MedioPago>" +
                    "<TipoMedioPago>" + recibo_encabezado.tipo_medio_pago1 + "</TipoMedioPago>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.medio_pago_otros1))
                    pieXML += "<MedioPagoOtros>" + recibo_encabezado.medio_pago_otros1 + "</MedioPagoOtros>";

                pieXML += "</MedioPago>";
            }

            if (recibo_encabezado.total_medio_pago2 > 0)
            {
                pieXML += "<MedioPago>" +
                    "<TipoMedioPago>" + recibo_encabezado.tipo_medio_pago2 + "</TipoMedioPago>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.medio_pago_otros2))
                    pieXML += "<MedioPagoOtros>" + recibo_encabezado.medio_pago_otros2 + "</MedioPagoOtros>";

                pieXML += "<TotalMedioPago>" + recibo_encabezado.total_medio_pago2 + "</TotalMedioPago>" +
                    "</MedioPago>";
            }

            if (recibo_encabezado.total_medio_pago3 > 0)
            {
                pieXML += "<MedioPago>" +
                    "<TipoMedioPago>" + recibo_encabezado.tipo_medio_pago3 + "</TipoMedioPago>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.medio_pago_otros3))
                    pieXML += "<MedioPagoOtros>" + recibo_encabezado.medio_pago_otros3 + "</MedioPagoOtros>";

                pieXML += "<TotalMedioPago>" + recibo_encabezado.total_medio_pago3 + "</TotalMedioPago>" +
                    "</MedioPago>";
            }

            if (recibo_encabezado.total_medio_pago4 > 0)
            {
                pieXML += "<MedioPago>" +
                    "<TipoMedioPago>" + recibo_encabezado.tipo_medio_pago4 + "</TipoMedioPago>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.medio_pago_otros4))
                    pieXML += "<MedioPagoOtros>" + recibo_encabezado.medio_pago_otros4 + "</MedioPagoOtros>";

                pieXML += "<TotalMedioPago>" + recibo_encabezado.total_medio_pago4 + "</TotalMedioPago>" +
                    "</MedioPago>";
            }

            pieXML += "</ResumenFactura>";

            // Follows the same reference rules as the invoice summary.
            if (recibo_encabezado.ref_tipo_doc.Length > 0)
            {
                pieXML += "<InformacionReferencia>" +
                    "<TipoDocIR>" + recibo_encabezado.ref_tipo_doc + "</TipoDocIR>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.ref_tipo_doc_otro))
                    pieXML += "<TipoDocRefOTRO>" + recibo_encabezado.ref_tipo_doc_otro + "</TipoDocRefOTRO>";

                pieXML += "<Numero>" + recibo_encabezado.ref_clave + "</Numero>" +
                    "<FechaEmisionIR>" + recibo_encabezado.ref_fecha.ToString("yyyy-MM-ddTHH:mm:ss") + "</FechaEmisionIR>" +
                    "<Codigo>" + recibo_encabezado.ref_codigo + "</Codigo>";

                if (!String.IsNullOrWhiteSpace(recibo_encabezado.ref_codigo_otro))
                    pieXML += "<CodigoReferenciaOTRO>" + recibo_encabezado.ref_codigo_otro + "</CodigoReferenciaOTRO>";

                pieXML += "<Razon>" + recibo_encabezado.ref_razon + "</Razon>" +
                    "</InformacionReferencia>";
            }

            return pieXML;
        }

        /// <summary>
        /// Posts one status query for an invoice-side record, with the same timeout, HTTP check and
        /// 500-character cut as the send call. On Codigo "0" the API's Estado and Mensaje become
        /// the record's status state and message, and the send message is cleared. Otherwise the
        /// state stays as loaded, the status message is cleared, and the API text goes to
        /// mensaje_envio with quotes removed.
        /// </summary>
        private static void ObtenerEstadosWebApi(string json, Encabezado encabezado)
        {
            // The status endpoint is appended to VariableGlobales.URL in the same way as the send
            // endpoint.
            RestClient miCliente = new RestClient(VariableGlobales.URL + "ConsultarHacienda");
            RestRequest peticion = new RestRequest();

            peticion.Timeout = 180000; //3 minutos
            peticion.Method = RestSharp.Method.POST;
            peticion.RequestFormat = RestSharp.DataFormat.Json;
            peticion.AddBody(json);

            IRestResponse respuesta = miCliente.Execute(peticion);

            if (respuesta.StatusCode != HttpStatusCode.OK)
            {
                string mensaje = "Error retornado por el API: " + respuesta.Content;
                if (mensaje.Length > 500)
                    mensaje = mensaje.Substring(0, 500);

                throw new Exception(mensaje);
            }

            string strOutput = respuesta.Content;
            JObject o = JObject.Parse(strOutput);

            string Codigo = Convert.ToString(o["Codigo"]);
            // Estado is read only from the status reply and is stored as text without any check of
            // its value.
            string Estado = Convert.ToString(o["Estado"]);
            string Mensaje = Convert.ToString(o["Mensaje"]);

            if (Codigo == "0")
            {
                encabezado.estado_hacienda = Estado;
                encabezado.mensaje_hacienda = Mensaje;
                encabezado.mensaje_envio = "";
            }
            else
            {
                encabezado.mensaje_envio = "Error de validación en el API: " + Convert.ToString(o["Mensaje"]).Replace("'", "").Replace("\"", "");
                encabezado.mensaje_hacienda = "";
            }

            if (encabezado.mensaje_envio.Length > 500)
                encabezado.mensaje_envio = encabezado.mensaje_envio.Substring(0, 500);
        }

        /// <summary>
        /// Runs one status pass. It loads records through ObtenerEncabezadoEstados, queries each
        /// one by its key, and writes the state and message back through
        /// ActualizarEncabezadoEstados. Records with a load error get state "0" and their stored
        /// message without a query. Returns null when the status flag is already set; otherwise it
        /// returns the loaded list.
        /// </summary>
        public static List<Encabezado> ObtenerEstadosWebApi()
        {
            // Uses the status flag, so this pass can start while a send pass is running, but it
            // returns null while the receipt status pass holds the flag.
            if (procesando_consultar)
                return null;

            procesando_consultar = true;

            Encabezado encabezado = new Encabezado();

            try
            {
                // The loader decides which records are queried. They are processed in list order,
                // with one API call each.
                encabezado.ObtenerEncabezadoEstados();

                for (int i = 0; i < encabezado.registros.Count; i++)
                {
                    try
                    {
                        if (encabezado.registros[i].error_encabezado == true)
                        {
                            // A record with a load error gets state "0" and its stored message,
                            // and continue skips the query and the write-back at the bottom.
                            encabezado.registros[i].ActualizarEncabezadoEstados(encabezado.registros[i].id, "0", encabezado.registros[i].mensaje_hacienda);
                            continue;
                        }

                        // Written by the serializer, like the send payload.
                        string json = JsonConvert.SerializeObject(new { EmailUsuario = encabezado.registros[i].usuario, PassUsuario = encabezado.registros[i].password, Clave = encabezado.registros[i].clave });

                        try
                        {
                            ObtenerEstadosWebApi(json, encabezado.registros[i]);
                        }
                        catch (Exception exenv)
                        {
                            // A network failure, a non-OK status or an unreadable reply sets state
                            // "0" and clears the status message, so the write-back below stores
                            // "0" with an empty message. The error text stays only on
                            // mensaje_envio of the returned record.
                            encabezado.registros[i].estado_hacienda = "0";
                            encabezado.registros[i].mensaje_envio = "Error al enviar al API: " + exenv.Message;
                            encabezado.registros[i].mensaje_hacienda = "";
                        }
                    }
                    catch (Exception exdet)
                    {
                        // A failure outside the query itself sets state "0" on this record and
                        // appends the text to the loader object's mensaje_envio. The record's
                        // status message is written as it stands.
                        encabezado.registros[i].estado_hacienda = "0";
                        encabezado.mensaje_envio = encabezado.mensaje_envio + "Error en encabezado: " + exdet.Message;
                    }

                    // Writes the state and status message that the query or a catch left on the
                    // record. Unlike the send pass, no time is passed.
                    encabezado.registros[i].ActualizarEncabezadoEstados(encabezado.registros[i].id, encabezado.registros[i].estado_hacienda, encabezado.registros[i].mensaje_hacienda);
                }
            }
            catch (Exception exenc)
            {
                try
                {
                    // Fallback for a failure outside the per-record handling: the first record is
                    // written with state "0". With no records, or if this write fails too, the
                    // inner catch logs the original exception's message. The catch does not
                    // rethrow, so the caller gets the list rather than an exception.
                    encabezado.registros[0].estado_hacienda = "0";
                    encabezado.mensaje_envio = encabezado.mensaje_envio + "Error en encabezado: " + exenc.Message;
                    encabezado.registros[0].ActualizarEncabezadoEstados(encabezado.registros[0].id, encabezado.registros[0].estado_hacienda, encabezado.registros[0].mensaje_hacienda);
                }
                catch (Exception)
                {
                    // escribe en el log
                    EnvioWebService.clsDataBase clsDataBase = new EnvioWebService.clsDataBase();

                    clsDataBase.RegistrarError(exenc.Message);
                }
            }
            finally
            {
                // Cleared on every exit path, so the next status pass can run.
                procesando_consultar = false;
            }

            return encabezado.registros;
        }

        /// <summary>
        /// Receipt version of the status call. Its request and reply handling match the invoice
        /// version above, and it writes to a ReciboEncabezado.
        /// </summary>
        private static void ObtenerEstadosWebApiRecibo(string json, ReciboEncabezado recibo_encabezado)
        {
            RestClient miCliente = new RestClient(VariableGlobales.URL + "ConsultarHacienda");
            RestRequest peticion = new RestRequest();

            peticion.Timeout = 180000; //3 minutos
            peticion.Method = RestSharp.Method.POST;
            peticion.RequestFormat = RestSharp.DataFormat.Json;
            peticion.AddBody(json);

            IRestResponse respuesta = miCliente.Execute(peticion);

            if (respuesta.StatusCode != HttpStatusCode.OK)
            {
                string mensaje = "Error retornado por el API: " + respuesta.Content;
                if (mensaje.Length > 500)
                    mensaje = mensaje.Substring(0, 500);

                throw new Exception(mensaje);
            }

            string strOutput = respuesta.Content;
            JObject o = JObject.Parse(strOutput);

            string Codigo = Convert.ToString(o["Codigo"]);
            string Estado = Convert.ToString(o["Estado"]);
            string Mensaje = Convert.ToString(o["Mensaje"]);

            if (Codigo == "0")
            {
                recibo_encabezado.estado_hacienda = Estado;
                recibo_encabezado.mensaje_hacienda = Mensaje;
                recibo_encabezado.mensaje_envio = "";
            }
            else
            {
                recibo_encabezado.mensaje_envio = "Error de validación en el API: " + Convert.ToString(o["Mensaje"]).Replace("'", "").Replace("\"", "");
                recibo_encabezado.mensaje_hacienda = "";
            }

            if (recibo_encabezado.mensaje_envio.Length > 500)
                recibo_encabezado.mensaje_envio = recibo_encabezado.mensaje_envio.Substring(0, 500);
        }

        /// <summary>
        /// Receipt status pass with the same steps and error handling as ObtenerEstadosWebApi. It
        /// shares procesando_consultar with that pass, so while either pass holds the flag the
        /// other returns null.
        /// </summary>
        public static List<ReciboEncabezado> ObtenerEstadosWebApiRecibo()
        {
            if (procesando_consultar)
                return null;

            procesando_consultar = true;

            ReciboEncabezado recibo_encabezado = new ReciboEncabezado();

            try
            {
                recibo_encabezado.ObtenerEncabezadoEstados();

                for (int i = 0; i < recibo_encabezado.registros.Count; i++)
                {
                    try
                    {
                        // Receipts with a load error are written with state "0" and their stored
                        // message, and are skipped as in the invoice pass.
                        if (recibo_encabezado.registros[i].error_recibo_encabezado == true)
                        {
                            recibo_encabezado.registros[i].ActualizarEncabezadoEstados(recibo_encabezado.registros[i].id, "0", recibo_encabezado.registros[i].mensaje_hacienda);
                            continue;
                        }

                        string json = JsonConvert.SerializeObject(new { EmailUsuario = recibo_encabezado.registros[i].usuario, PassUsuario = recibo_encabezado.registros[i].password, Clave = recibo_encabezado.registros[i].clave });

                        try
                        {
                            // Failures here are recorded on the receipt the same way the invoice
                            // pass records them: state "0" and an empty status message.
                            ObtenerEstadosWebApiRecibo(json, recibo_encabezado.registros[i]);
                        }
                        catch (Exception exenv)
                        {
                            recibo_encabezado.registros[i].estado_hacienda = "0";
                            recibo_encabezado.registros[i].mensaje_envio = "Error al enviar al API: " + exenv.Message;
                            recibo_encabezado.registros[i].mensaje_hacienda = "";
                        }
                    }
                    catch (Exception exdet)
                    {
                        recibo_encabezado.registros[i].estado_hacienda = "0";
                        recibo_encabezado.mensaje_envio = recibo_encabezado.mensaje_envio + "Error en encabezado: " + exdet.Message;
                    }

                    // One write-back per receipt that was not skipped, with the state and status
                    // message left by the query or a catch.
                    recibo_encabezado.registros[i].ActualizarEncabezadoEstados(recibo_encabezado.registros[i].id, recibo_encabezado.registros[i].estado_hacienda, recibo_encabezado.registros[i].mensaje_hacienda);
                }
            }
            catch (Exception exenc)
            {
                try
                {
                    // Fallback write to the first receipt. If that write also fails, the original
                    // exception message goes to the error log, as in the invoice run.
                    recibo_encabezado.registros[0].estado_hacienda = "0";
                    // The text built here goes onto the loader object's mensaje_envio; only the
                    // first receipt's state and status message are written.
                    recibo_encabezado.mensaje_envio = recibo_encabezado.mensaje_envio + "Error en encabezado: " + exenc.Message;
                    recibo_encabezado.registros[0].ActualizarEncabezadoEstados(recibo_encabezado.registros[0].id, recibo_encabezado.registros[0].estado_hacienda, recibo_encabezado.registros[0].mensaje_hacienda);
                }
                catch (Exception)
                {
                    new EnvioWebService.clsDataBase().RegistrarError(exenc.Message);
                }
            }
            finally
            {
                procesando_consultar = false;
            }

            // Returns the loaded receipts with their outcomes, or null earlier when the pass was
            // skipped.
            return recibo_encabezado.registros;
        }
    }
}
