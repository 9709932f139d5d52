/*
 * Loads receipt header rows from the recibo_encabezado MySQL table into ReciboEncabezado objects,
 * validating and normalising each row, and writes back the results of sending and of later status
 * queries. ObtenerEncabezado picks rows whose estado_envio is not '1', and ActualizarEncabezado
 * records each send attempt. Rows stored with estado_envio '1' and estado_hacienda 0 are then
 * picked by ObtenerEncabezadoEstados, and ActualizarEncabezadoEstados records each status reply.
 * Both loaders refill the shared registros list through EncabezadoDeTablaALista, which flags rows
 * that fail validation instead of dropping them, and RepararEmail with VerificarEstructuraCorreo
 * cleans the receiver email during loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using System.Data;    
using EnvioWebService;
using MySql.Data.MySqlClient;
 
namespace Welravel
{
    /// <summary>
    /// Each instance is both one header record and, for the instance a caller holds, the loader
    /// whose registros list receives the records built from query rows; every record gets its own
    /// clsDataBase and its own empty list.
    /// </summary>
    public class ReciboEncabezado
    {
        /// <summary>
        /// Cleared and refilled on every ObtenerEncabezado or ObtenerEncabezadoEstados call, so
        /// records from a previous call are gone; it holds one entry per returned row, in query
        /// order, failed rows included.
        /// </summary>
        public List<ReciboEncabezado> registros = new List<ReciboEncabezado>();
        /// <summary>
        /// Set to true by EncabezadoDeTablaALista on the record whose row failed; nothing in this
        /// class sets it back to false.
        /// </summary>
        public bool error_recibo_encabezado = false;
        /// <summary>
        /// Not set in this class; ReciboLinea.DetalleDeTablaALista sets it on the header passed to
        /// it when any of that header's line rows fails, appending the line error to the same
        /// mensaje_envio.
        /// </summary>
        public bool error_recibo_linea = false;
        /// <summary>
        /// Every database call in this class goes through this one clsDataBase instance.
        /// </summary>
        private clsDataBase BaseDatos = new clsDataBase();

        public int id { get; set; }
        /// <summary>
        /// Only rows with _44 = 1 are picked by ObtenerEncabezado; ObtenerEncabezadoEstados does
        /// not filter on it.
        /// </summary>
        public int _44 { get; set; }
        public string usuario { get; set; }
        public string password { get; set; }
        public string clave { get; set; }
        public string proveedor_sistemas { get; set; }
        /// <summary>
        /// Required: a NULL fecha column makes the row fail validation, and every field read after
        /// it keeps its default.
        /// </summary>
        public DateTime fecha { get; set; }
        /// <summary>
        /// Not filled by EncabezadoDeTablaALista; only consecutivo_completo is read from the row.
        /// </summary>
        public string consecutivo_incompleto { get; set; }
        public string consecutivo_completo { get; set; }            
        public string emisor_nombre { get; set; }
        public string emisor_tipo { get; set; }
        public string emisor_identificacion { get; set; }
        public string emisor_email1 { get; set; }
        public string emisor_email2 { get; set; }
        public string emisor_email3 { get; set; }
        public string emisor_email4 { get; set; }
        public string receptor_nombre { get; set; }
        public string receptor_tipo { get; set; }
        public string receptor_identificacion { get; set; }
        public string receptor_email { get; set; }
        public string correos_adicionales { get; set; }
        public string condicion_venta { get; set; }
        public string moneda { get; set; }
        public decimal tipo_cambio { get; set; }
        public string tipo_medio_pago1 { get; set; }
        public string medio_pago_otros1 { get; set; }
        public decimal total_medio_pago1 { get; set; }
        public string tipo_medio_pago2 { get; set; }
        public string medio_pago_otros2 { get; set; }
        public decimal total_medio_pago2 { get; set; }
        public string tipo_medio_pago3 { get; set; }
        public string medio_pago_otros3 { get; set; }
        public decimal total_medio_pago3 { get; set; }
        public string tipo_medio_pago4 { get; set; }
        public string medio_pago_otros4 { get; set; }
        public decimal total_medio_pago4 { get; set; }
        public string ref_tipo_doc { get; set; }
        public string ref_tipo_doc_otro { get; set; }
        public string ref_clave { get; set; }
        public DateTime ref_fecha { get; set; }
        public string ref_codigo { get; set; }
        public string ref_codigo_otro { get; set; }
        public string ref_razon { get; set; }
        /// <summary>
        /// xml and the four estado/mensaje properties below are not read from the row by
        /// EncabezadoDeTablaALista; mensaje_envio only receives validation error text there.
        /// </summary>
        public string xml { get; set; }
        public string estado_envio { get; set; }
        public string mensaje_envio { get; set; }
        public string estado_hacienda { get; set; }
        public string mensaje_hacienda { get; set; }

        /// <summary>
        /// Ejecuta un Comando
        /// </summary>
        /// <param name="Comando">Es el código SQL a ejecutar</param>
        /// <returns>Retorna una tabla con el resultado</returns>
        public DataTable EjecutarConsulta(string Comando)
        {         
            // The command text is passed on unchanged; nothing here escapes values inside it.
            DataTable Tabla = BaseDatos.ObtenerConjunto(Comando);
            
            return Tabla;
        }

        public void EjecutarComando(string Comando)
        {
            // Any value EjecutarSQL returns is discarded; EjectarSQL passes it back instead.
            BaseDatos.EjecutarSQL(Comando);    
        }

        public void ObtenerEncabezado()
        {            
            // The IS NULL test is needed because NULL <> '1' is not true in SQL, so without it
            // rows with a NULL estado_envio would be skipped. Ordering by contador_intentos
            // ascending puts rows with fewer send attempts first, newest id first within a tie, so
            // a row that keeps failing drops below newer ones; LIMIT takes at most
            // VariableGlobales.LimiteMYSQL rows from offset 0.
            string Query = @"SELECT * 
                FROM recibo_encabezado 
                WHERE (estado_envio <> '1' OR estado_envio IS NULL) AND _44 = 1
                ORDER BY contador_intentos ASC, id DESC LIMIT 0, " + VariableGlobales.LimiteMYSQL;

            DataTable Tabla = BaseDatos.ObtenerConjunto(Query);
            // Replaces the contents of registros with the records built from this result.
            EncabezadoDeTablaALista(Tabla);            
        }                

        public void ObtenerEncabezadoEstados() 
        {
            // Picks rows stored as sent whose estado_hacienda is still 0, from a fixed cutoff date
            // on. ActualizarEncabezado sets estado_hacienda to 0 on every send attempt and
            // ActualizarEncabezadoEstados stores a reply of '5' as 0, so both put or keep a row in
            // this set; rows with fewer status queries come first.
            string Query = @"SELECT * 
                FROM recibo_encabezado 
                WHERE estado_envio = 1 AND estado_hacienda = 0 AND DATE(fecha) >= '2018-10-01'
                ORDER BY contador_intentos_consultar ASC, id DESC LIMIT 0, " + VariableGlobales.LimiteMYSQL; 

            DataTable Tabla = BaseDatos.ObtenerConjunto(Query);
            EncabezadoDeTablaALista(Tabla);
        }

        /// <summary>
        /// Returns the int from clsDataBase.EjecutarSQL unchanged.
        /// </summary>
        public int EjectarSQL(string Query)
        {
            return BaseDatos.EjecutarSQL(Query);
        }                      
        
        /// <summary>
        /// Records the outcome of one send attempt: stores estado_envio, the cleaned message and
        /// fecha_envio, resets estado_hacienda to '0' and mensaje_hacienda to empty, and adds one
        /// to contador_intentos, which moves the row down in ObtenerEncabezado's order. mensaje
        /// must not be null, since Replace is called on it first.
        /// </summary>
        public int ActualizarEncabezado(int id, string estado_envio, string mensaje, DateTime fecha_envio)
        {
            // Strips the listed schema namespace strings before the length cut below, so they do
            // not use up part of the 500 characters.
            mensaje = mensaje.Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/facturaElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaDebitoElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/TiqueteElectronico", "");


            // Example: a 620-character message keeps its first 500; single quotes are removed only
            // after this cut, so the stored text can end up shorter than 500.
            if (mensaje.Length > 500) //Acortar a 500 la cadena para que no de error en la BD
                mensaje = mensaje.Substring(0, 500);

            // Single quotes are removed and the rest escaped with MySqlHelper.EscapeString, and a
            // null estado_envio is stored as an empty string. fecha_envio is written as yyyy-MM-dd
            // HH:mm:ss, the layout MySQL reads for DATETIME values, and id goes in as plain
            // digits.
            string Query = string.Format("UPDATE recibo_encabezado SET estado_envio = '{0}', mensaje_envio = '{1}', fecha_envio = '{2}', estado_hacienda = '0', mensaje_hacienda = '', contador_intentos = (contador_intentos + 1) WHERE id = {3}", MySqlHelper.EscapeString(estado_envio ?? ""), MySqlHelper.EscapeString(mensaje.Replace("'", "")), fecha_envio.ToString("yyyy-MM-dd HH:mm:ss"), id);

            return BaseDatos.EjecutarSQL(Query);               
        }

        /// <summary>
        /// Records one status reply for a row already sent: stores estado_hacienda and the cleaned
        /// message and adds one to contador_intentos_consultar. The message goes through the same
        /// namespace removal, 500-character cut and quoting as in ActualizarEncabezado, and must
        /// not be null.
        /// </summary>
        public int ActualizarEncabezadoEstados(int id, string estado_hacienda, string mensaje)
        {
            mensaje = mensaje.Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/facturaElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaDebitoElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/TiqueteElectronico", "");


            if (mensaje.Length > 500) //Acortar a 500 la cadena para que no de error en la BD
                mensaje = mensaje.Substring(0, 500);

            /*
                estado_hacienda = '1' (Aceptado)
                estado_hacienda = '2' (Rechazado)
                estado_hacienda = '3' (Error al consultar - se envía al buzón)
                estado_hacienda = '4' (En proceso)
                estado_hacienda = '5' (Proceso Normal)                
             */

            if (estado_hacienda == "5")
                estado_hacienda = "0";

            // After the mapping above a '5' is stored as '0', so ObtenerEncabezadoEstados, which
            // wants estado_hacienda = 0, picks the row again; '1' to '4' are stored as given and
            // take the row out of that set.
            string Query = string.Format("UPDATE recibo_encabezado SET estado_hacienda = '{0}', mensaje_hacienda = '{1}', contador_intentos_consultar = (contador_intentos_consultar + 1) WHERE id = {2}", MySqlHelper.EscapeString(estado_hacienda ?? ""), MySqlHelper.EscapeString(mensaje.Replace("'", "")), id);

            return BaseDatos.EjecutarSQL(Query);
        }

        /// <summary>
        /// Returns whatever decimal.TryParse accepts under the current culture, so "7" and "-3"
        /// give true while null, "" and "abc" give false; the parsed value is thrown away.
        /// </summary>
        public static bool IsNumeric(string valor)
        {
            decimal num_entero = 0;
            return decimal.TryParse(valor, out num_entero);            
        }

        /// <summary>
        /// Every row becomes a record, even when it fails validation. The error text goes on that
        /// record's mensaje_envio, and that record's error_recibo_encabezado flag is set. Fields
        /// after the failing one keep their defaults.
        /// </summary>
        private void EncabezadoDeTablaALista(DataTable Tabla)
        {
            //Borrar los registros anteriores
            this.registros.Clear();

            // Rows are visited in the order the query returned them, so registros keeps that
            // priority order.
            for (int i = 0; i < Tabla.Rows.Count; i++)
            {    
                // A fresh instance per row: its error flags start false and its mensaje_envio
                // starts null.
                ReciboEncabezado registro_recibo_encabezado = new ReciboEncabezado();

                // Explicit throws and conversion failures both land in the catch. A NULL
                // total_medio_pago1 makes Convert.ToDecimal throw InvalidCastException, while a
                // NULL text column such as emisor_email1 becomes "" through Convert.ToString and
                // passes.
                try
                {
                    //id
                    registro_recibo_encabezado.id = Convert.ToInt32(Tabla.Rows[i]["id"]);

                    //campo '44'
                    registro_recibo_encabezado._44 = Convert.ToInt32(Tabla.Rows[i]["_44"]);

                    //usuario
                    registro_recibo_encabezado.usuario = Convert.ToString(Tabla.Rows[i]["usuario"]).Trim();

                    //password
                    registro_recibo_encabezado.password = Convert.ToString(Tabla.Rows[i]["password"]).Trim();

                    //proveedor_sistemas
                    registro_recibo_encabezado.proveedor_sistemas = Convert.ToString(Tabla.Rows[i]["proveedor_sistemas"]).Trim();

                    //clave
                    registro_recibo_encabezado.clave = Convert.ToString(Tabla.Rows[i]["clave"]).Trim();

                    //fecha
                    if (Tabla.Rows[i]["fecha"] == DBNull.Value)
                        throw new Exception("fecha no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.fecha = Convert.ToDateTime(Tabla.Rows[i]["fecha"]);

                    //consecutivo_completo
                    registro_recibo_encabezado.consecutivo_completo = Convert.ToString(Tabla.Rows[i]["consecutivo_completo"]).Trim();

                    //emisor_nombre
                    registro_recibo_encabezado.emisor_nombre = Convert.ToString(Tabla.Rows[i]["emisor_nombre"]).Trim();

                    //emisor_tipo
                    registro_recibo_encabezado.emisor_tipo = Convert.ToString(Tabla.Rows[i]["emisor_tipo"]).Trim();

                    //emisor_identificacion
                    registro_recibo_encabezado.emisor_identificacion = Convert.ToString(Tabla.Rows[i]["emisor_identificacion"]).Trim();

                    //emisor_email1
                    registro_recibo_encabezado.emisor_email1 = Convert.ToString(Tabla.Rows[i]["emisor_email1"]).Trim();

                    //emisor_email2
                    registro_recibo_encabezado.emisor_email2 = Convert.ToString(Tabla.Rows[i]["emisor_email2"]).Trim();

                    //emisor_email3
                    registro_recibo_encabezado.emisor_email3 = Convert.ToString(Tabla.Rows[i]["emisor_email3"]).Trim();

                    //emisor_email4
                    registro_recibo_encabezado.emisor_email4 = Convert.ToString(Tabla.Rows[i]["emisor_email4"]).Trim();

                    //receptor_nombre
                    if (Tabla.Rows[i]["receptor_nombre"] == DBNull.Value)
                        throw new Exception("receptor_nombre no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.receptor_nombre = Convert.ToString(Tabla.Rows[i]["receptor_nombre"]).Trim();

                    //receptor_tipo
                    if (Tabla.Rows[i]["receptor_tipo"] == DBNull.Value)
                        throw new Exception("receptor_tipo no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.receptor_tipo = Convert.ToString(Tabla.Rows[i]["receptor_tipo"]).Trim();

                    //receptor_identificacion
                    if (Tabla.Rows[i]["receptor_identificacion"] == DBNull.Value)
                        throw new Exception("receptor_identificacion no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.receptor_identificacion = Convert.ToString(Tabla.Rows[i]["receptor_identificacion"]).Trim();

                    //receptor_email
                    registro_recibo_encabezado.receptor_email = Convert.ToString(Tabla.Rows[i]["receptor_email"]).Trim();

                    //Si hay correo se verifica la estructura básica del correo
                    if (!string.IsNullOrWhiteSpace(registro_recibo_encabezado.receptor_email))
                        registro_recibo_encabezado.receptor_email = RepararEmail(registro_recibo_encabezado.receptor_email);

                    //correos_adicionales
                    registro_recibo_encabezado.correos_adicionales = Convert.ToString(Tabla.Rows[i]["correos_adicionales"]).Trim();

                    //condicion_venta
                    registro_recibo_encabezado.condicion_venta = Convert.ToString(Tabla.Rows[i]["condicion_venta"]).Trim();

                    //moneda
                    registro_recibo_encabezado.moneda = Convert.ToString(Tabla.Rows[i]["moneda"]).Trim();

                    //tipo_cambio
                    if (Tabla.Rows[i]["tipo_cambio"] == DBNull.Value)
                        throw new Exception("tipo_cambio no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.tipo_cambio = Convert.ToDecimal(Tabla.Rows[i]["tipo_cambio"]);

                    //tipo_medio_pago1
                    registro_recibo_encabezado.tipo_medio_pago1 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago1"]).Trim();

                    //medio_pago_otros1
                    registro_recibo_encabezado.medio_pago_otros1 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros1"]).Trim();

                    //total_medio_pago1
                    registro_recibo_encabezado.total_medio_pago1 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago1"]);

                    //Si no viene la descripción para el código 99 no se puede enviar el medio de pago
                    if (string.IsNullOrWhiteSpace(registro_recibo_encabezado.medio_pago_otros1) && registro_recibo_encabezado.tipo_medio_pago1 == "99")
                        throw new Exception("medio_pago_otros1 no puede venir vacío cuando tipo_medio_pago1 viene con código 99.");

                    //tipo_medio_pago2
                    registro_recibo_encabezado.tipo_medio_pago2 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago2"]).Trim();

                    //medio_pago_otros2
                    registro_recibo_encabezado.medio_pago_otros2 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros2"]).Trim();

                    //total_medio_pago2
                    registro_recibo_encabezado.total_medio_pago2 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago2"]);

                    //Si no viene la descripción para el código 99 no se puede enviar el medio de pago
                    if (string.IsNullOrWhiteSpace(registro_recibo_encabezado.medio_pago_otros2) && registro_recibo_encabezado.tipo_medio_pago2 == "99")
                        throw new Exception("medio_pago_otros2 no puede venir vacío cuando tipo_medio_pago2 viene con código 99.");

                    //tipo_medio_pago3
                    registro_recibo_encabezado.tipo_medio_pago3 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago3"]).Trim();

                    //medio_pago_otros3
                    registro_recibo_encabezado.medio_pago_otros3 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros3"]).Trim();

                    //total_medio_pago3
                    registro_recibo_encabezado.total_medio_pago3 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago3"]);

                    //Si no viene la descripción para el código 99 no se puede enviar el medio de pago
                    if (string.IsNullOrWhiteSpace(registro_recibo_encabezado.medio_pago_otros3) && registro_recibo_encabezado.tipo_medio_pago3 == "99")
                        throw new Exception("medio_pago_otros3 no puede venir vacío cuando tipo_medio_pago3 viene con código 99.");

                    //tipo_medio_pago4
                    registro_recibo_encabezado.tipo_medio_pago4 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago4"]).Trim();

                    //medio_pago_otros4
                    registro_recibo_encabezado.medio_pago_otros4 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros4"]).Trim();

                    //total_medio_pago4
                    registro_recibo_encabezado.total_medio_pago4 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago4"]);

                    //Si no viene la descripción para el código 99 no se puede enviar el medio de pago
                    if (string.IsNullOrWhiteSpace(registro_recibo_encabezado.medio_pago_otros4) && registro_recibo_encabezado.tipo_medio_pago4 == "99")
                        throw new Exception("medio_pago_otros4 no puede venir vacío cuando tipo_medio_pago4 viene con código 99.");

                    //ref_tipo_doc
                    if (Tabla.Rows[i]["ref_tipo_doc"] == DBNull.Value)
                        throw new Exception("ref_tipo_doc no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.ref_tipo_doc = Convert.ToString(Tabla.Rows[i]["ref_tipo_doc"]).Trim();

                    //ref_tipo_doc_otro
                    registro_recibo_encabezado.ref_tipo_doc_otro = Convert.ToString(Tabla.Rows[i]["ref_tipo_doc_otro"]).Trim();

                    //Si no viene la descripción para el código 99 no se puede enviar la referencia
                    if (string.IsNullOrWhiteSpace(registro_recibo_encabezado.ref_tipo_doc_otro) && registro_recibo_encabezado.ref_tipo_doc == "99")
                        throw new Exception("ref_tipo_doc_otro no puede venir vacío cuando ref_tipo_doc viene con código 99.");

                    //ref_clave
                    if (Tabla.Rows[i]["ref_clave"] == DBNull.Value)
                        throw new Exception("ref_clave no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.ref_clave = Convert.ToString(Tabla.Rows[i]["ref_clave"]).Trim();

                    //ref_fecha
                    if (Tabla.Rows[i]["ref_fecha"] == DBNull.Value)
                        throw new Exception("ref_fecha no puede ser un valor nulo.");
                    else
                        registro_recibo_encabezado.ref_fecha = Convert.ToDateTime(Tabla.Rows[i]["ref_fecha"]);

                    //ref_codigo
                    registro_recibo_encabezado.ref_codigo = Convert.ToString(Tabla.Rows[i]["ref_codigo"]).Trim();
                                        
                    //ref_codigo_otro
                    registro_recibo_encabezado.ref_codigo_otro = Convert.ToString(Tabla.Rows[i]["ref_codigo_otro"]).Trim();

                    //Si no viene la descripción para el código 99 no se puede enviar la referencia
                    if (string.IsNullOrWhiteSpace(registro_recibo_encabezado.ref_codigo_otro) && registro_recibo_encabezado.ref_codigo == "99")
                        throw new Exception("ref_codigo_otro no puede venir vacío cuando ref_codigo viene con código 99.");

                    //ref_razon
                    registro_recibo_encabezado.ref_razon = Convert.ToString(Tabla.Rows[i]["ref_razon"]).Trim();
                }
                catch (Exception z)
                {
                    // mensaje_envio is still null on a fresh record, so += yields just the
                    // prefixed text, e.g. "Error en recibo_encabezado: fecha no puede ser un valor
                    // nulo."
                    registro_recibo_encabezado.mensaje_envio += "Error en recibo_encabezado: " + z.Message;
                    registro_recibo_encabezado.error_recibo_encabezado = true;
                }

                //Guardar el registro en la lista
                this.registros.Add(registro_recibo_encabezado);
            }            
        }

        //Intenta agregar la @ faltante en correos de outlook, hotmail, gmail o yahoo.
        //Retorna vacío si el correo no tiene una estructura válida
        public static string RepararEmail(string correo)
        {            
            string correo_minusculas = correo.ToLower();//se pasa el correo a minúsculas para buscar los dominios conocidos
            //Si no tiene @, se intenta insertar antes del dominio conocido
            if (!correo_minusculas.Contains("@"))
            {   
                // Domains are tried in this fixed order and the first match wins; a repaired
                // address is returned without passing through VerificarEstructuraCorreo.
                if (correo_minusculas.Contains("outlook."))
                {
                    int indiceOutlook = correo_minusculas.IndexOf("outlook.");
                    string caracterSeparador = "@";
                    return (correo.Insert(indiceOutlook, caracterSeparador));
                }
                if (correo_minusculas.Contains("hotmail."))
                {
                    int indiceHotmail = correo_minusculas.IndexOf("hotmail.");
                    string caracterSeparador = "@";
                    return (correo.Insert(indiceHotmail, caracterSeparador));
                }
                if (correo_minusculas.Contains("gmail."))
                {
                    int indiceGmail = correo_minusculas.IndexOf("gmail.");
                    string caracterSeparador = "@";
                    return (correo.Insert(indiceGmail, caracterSeparador));
                }
                if (correo_minusculas.Contains("yahoo."))
                {
                    int indiceYahoo = correo_minusculas.IndexOf("yahoo.");
                    string caracterSeparador = "@";
                    return (correo.Insert(indiceYahoo, caracterSeparador));
                }
            }

            // Reached when the address already has an @ or contains none of the listed domains.
            // Without an @ the pattern cannot match, so such input returns "", and an address that
            // passes is returned untouched.
            if (!VerificarEstructuraCorreo(correo))
                return "";
            else
                return correo;
        }

        /// <summary>
        /// Verifica que el correo tenga una estructura correcta
        /// </summary>
        /// <param name="correo">Debe enviarse el correo</param>
        /// <returns>Retorna true si la estructura es correcta</returns>
        public static bool VerificarEstructuraCorreo(string correo)
        {   
            //Validación de correo
            string patron_email = @"^\s*\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*\s*$";                        

            Match resultado_match = Regex.Match(correo, patron_email);
            if (resultado_match.Success)
                return true;
            else
                return false;
        }
            
    }
}
