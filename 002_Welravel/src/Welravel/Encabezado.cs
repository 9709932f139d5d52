using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;

namespace Welravel
{
    public class Encabezado
    {
        EnvioWebService.clsDataBase BaseDatos = new EnvioWebService.clsDataBase();
        public List<Encabezado> registros = new List<Encabezado>();

        /*--- Atributos de encabezado para cliente ---*/

        //Id de este documento en la tabla de encabezado
        public int id { get; set; }
        //Usuario y contraseña para el acceso rápido
        public int _44 { get; set; }
        public string usuario { get; set; }
        public string password { get; set; }
        //Clave numérica del documento
        public string clave { get; set; }
        //Nombre del proveedor de sistemas (persona jurídica)
        public string proveedor_sistemas { get; set; }
        //Código de actividad económica del Emisor
        public string codigo_actividad_emisor { get; set; }
        //Código de actividad económica del Receptor
        public string codigo_actividad_receptor { get; set; }
        //Tipo de documento
        public string tipo_documento{ get; set; }
        //Fecha de emisión del documento
        public DateTime fecha { get; set; }
        //Consecutivo incompleto 
        public string consecutivo_incompleto { get; set; }
        //Consecutivo completo 
        public string consecutivo_completo { get; set; }

        //Nombre del emisor.
        public string emisor_nombre { get; set; }
        //Nombre comercial del emisor
        public string emisor_nom_comercial { get; set; }
        //Tipo de identificación del emisor
        public string emisor_tipo { get; set; }
        //Identificación del emisor
        public string emisor_identificacion { get; set; }
        //Registro fiscal 8707
        public string registro_fiscal_8707 { get; set; }
        //Provincia del emisor
        public string emisor_provincia{ get; set; }
        //Cantón del emisor
        public string emisor_canton { get; set; }
        //Distrito del emisor
        public string emisor_distrito { get; set; }
        //Dirección del emisor
        public string emisor_direccion { get; set; }
        //Dirección del emisor extranjero
        public string emisor_direccion_extranjero { get; set; }
        //Teléfono del emisor
        /* DOC HACIENDA
         * Códigos de país del 1 al 506 
         * Número telefónico, mínimo 8 número y máximo 20 número. */
        public string emisor_telefono { get; set; }
        //Correo electrónico del emisor
        public string emisor_email1 { get; set; }
        public string emisor_email2 { get; set; }
        public string emisor_email3 { get; set; }
        public string emisor_email4 { get; set; }

        //Indicador booleano para incluir o no los datos del receptor. 
        public int receptor_incluir { get; set; }

        //Nombre del receptor
        public string receptor_nombre { get; set; }
        //Nombre comercial del receptor
        public string receptor_nom_comercial { get; set; }
        //Tipo de identificación del receptor
        public string receptor_tipo { get; set; }
        //Identificación del receptor
        public string receptor_identificacion { get; set; }
        //Indicador booleano para incluir o no la ubicación del receptor. 
        public int receptor_ubicacion_incluir { get; set; }
        //Provincia del comprador
        public string receptor_provincia { get; set; }
        //Cantón del receptor
        public string receptor_canton { get; set; }
        //Distrito del comprador
        public string receptor_distrito { get; set; }
        //Dirección comprador
        public string receptor_direccion { get; set; }
        //Dirección del rceptor
        public string receptor_direccion_extranjero { get; set; }
        //Teléfono del cliente
        public string receptor_telefono { get; set; }
        //Correo electrónico del cliente
        public string receptor_email { get; set; }
        //Correos adicionales de notificación
        public string correos_adicionales { get; set; }
        //Código de la condición de la venta
        public string condicion_venta { get; set; }
        //Este campo debe de ir en caso de que el tipo de condición de venta sea "Otros"
        public string condicion_venta_otros { get; set; }
        //Plazo de crédito
        public int plazo_credito { get; set; }
        //Código de moneda
        public string moneda { get; set; }
        //Para monedas distintas a las del país
        public decimal tipo_cambio { get; set; }
        //Total IVA devuelto
        public decimal total_iva_devuelto { get; set; }
        //Código de medio de pago #1
        public string tipo_medio_pago1 { get; set; }
        /*Este campo debe de ir en caso de que el tipo de medio de pago número uno sea otros.*/
        public string medio_pago_otros1 { get; set; }
        //Total medio de pago
        public decimal total_medio_pago1 { get; set; }
        //Código de medio de pago #2
        public string tipo_medio_pago2 { get; set; }
        /*Este campo debe de ir en caso de que el tipo de medio de pago número uno sea otros.*/
        public string medio_pago_otros2 { get; set; }
        //Total medio de pago
        public decimal total_medio_pago2 { get; set; }
        //Código de medio de pago #3
        public string tipo_medio_pago3 { get; set; }
        /*Este campo debe de ir en caso de que el tipo de medio de pago número uno sea otros.*/
        public string medio_pago_otros3 { get; set; }
        //Total medio de pago
        public decimal total_medio_pago3 { get; set; }
        //Código de medio de pago #4
        public string tipo_medio_pago4 { get; set; }
        /*Este campo debe de ir en caso de que el tipo de medio de pago número uno sea otros.*/
        public string medio_pago_otros4 { get; set; }
        //Total medio de pago
        public decimal total_medio_pago4 { get; set; }
        /// <summary>
        /// Referencia
        /// </summary>
        //Tipo de documento de referencia
        public string ref_tipo_doc { get; set; }
        //En caso de que sea otros agregar este atributo
        public string ref_tipo_doc_otro { get; set; }
        //Clave una fecha de emisión del documento de referencia
        public string ref_clave { get; set; }
        //Clave una fecha de emisión del documento de referencia
        public DateTime ref_fecha { get; set; }
        //Código de la referencia
        public string ref_codigo { get; set; }
        //Este campo debe de ir en caso de que el código de referencia tenga al otros
        public string ref_codigo_otro { get; set; }
        //Razón
        public string ref_razon { get; set; }

        //Otros
        public string otros { get; set; }

        //Xml al crear
        public string xml { get; set; }

        //Estado de envío
        public string estado_envio { get; set; }
        //Msg de estado de envío
        public string mensaje_envio { get; set; }

        //Estado de respuesta de Hacienda
        public string estado_hacienda { get; set; }
        //Msg de respuesta de Hacienda
        public string mensaje_hacienda { get; set; }

        /// <summary>
        /// Indicadores de error al cargar el documento
        /// </summary>
        public bool error_encabezado = false;
        public bool error_linea = false;
        public bool error_otro_cargo = false;

        public DataTable EjecutarConsulta(string Comando)
        {
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            return dttDatos;
        }

        public void EjecutarComando(string Comando)
        {
            BaseDatos.EjecutarSQL(Comando);
        }

        public void ObtenerEncabezado()
        {
            // Picks up to LimiteMYSQL headers that have not been sent and are marked _44 = 1.
            // Types 02 and 03 are held back until four minutes after fecha_insercion. Ordering by
            // contador_intentos first lets rows that have failed less often go ahead of rows that
            // keep failing.
            string Comando = $@"SELECT * 
                FROM encabezado 
                WHERE (estado_envio <> '1' OR estado_envio IS NULL) AND _44 = 1
                AND ((tipo_documento IN ('02', '03') AND fecha_insercion <= NOW() - INTERVAL 4 MINUTE) OR tipo_documento NOT IN ('02', '03'))
                ORDER BY contador_intentos ASC, id ASC LIMIT 0, {VariableGlobales.LimiteMYSQL}";

            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            EncabezadoDeTablaALista(dttDatos);
        }

        public void ObtenerEncabezadoEstados()
        {
            // Picks sent headers (estado_envio = 1) whose estado_hacienda is still 0, with fecha
            // on or after the fixed cutoff in the query. Rows queried fewer times go first, by
            // contador_intentos_consultar.
            string Comando = $@"SELECT * 
                FROM encabezado 
                WHERE estado_envio = 1 AND estado_hacienda = 0 AND DATE(fecha) >= '2018-10-01'
                ORDER BY contador_intentos_consultar ASC, id ASC LIMIT 0, {VariableGlobales.LimiteMYSQL}";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            EncabezadoDeTablaALista(dttDatos);
        }

        /// <summary>
        /// Obtener la información del registro de facturación que se ingresará en la sesión
        /// </summary>
        /// <returns>Tabla del encabezado</returns>
        public DataTable ObtenerEncabezadoSesion()
        {
            // Reads the login data and issuer names from the newest header of a type other than
            // 08. The branch is the first three characters of consecutivo_completo.
            string Comando = "SELECT usuario, password, emisor_identificacion, emisor_nombre, emisor_nom_comercial, SUBSTRING(consecutivo_completo,1,3) AS sucursal FROM encabezado WHERE tipo_documento <> 08 ORDER BY id DESC LIMIT 1";
            DataTable dttDatos = BaseDatos.ObtenerConjunto(Comando);
            return dttDatos;
        }

        public int EjectarSQL(string Query)
        {
            return BaseDatos.EjecutarSQL(Query);
        }

        public int ActualizarEncabezado(int id, string estado_envio, string mensaje, DateTime fecha_envio)
        {
            // Schema namespace URLs are removed from the message so the 500-character cut keeps
            // more of the useful text. The same note-of-credit URL is replaced twice; the second
            // call finds nothing.
            mensaje = mensaje
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/facturaElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaDebitoElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/TiqueteElectronico", "");

            // Keeps at most 500 characters. Stripping single quotes and escaping happen after
            // this, so escaping can make the stored text longer than 500.
            if (mensaje.Length > 500)
                mensaje = mensaje.Substring(0, 500);

            // Every send attempt resets estado_hacienda to '0' and clears mensaje_hacienda, so the
            // status query starts fresh for this row. It also adds one to contador_intentos, which
            // pushes the row back in the ObtenerEncabezado order.
            string Comando = string.Format("UPDATE encabezado SET estado_envio = '{0}', mensaje_envio = '{1}', fecha_envio = '{2}', estado_hacienda = '0', mensaje_hacienda = '', contador_intentos = (contador_intentos + 1) WHERE id = {3}",
                MySql.Data.MySqlClient.MySqlHelper.EscapeString(estado_envio ?? ""),
                MySql.Data.MySqlClient.MySqlHelper.EscapeString(mensaje.Replace("'", "")),
                fecha_envio.ToString("yyyy-MM-dd HH:mm:ss"),
                id);
            return BaseDatos.EjecutarSQL(Comando);
        }

        public int ActualizarEncabezadoEstados(int id, string estado_hacienda, string mensaje)
        {
            mensaje = mensaje
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/facturaElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaDebitoElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/notaCreditoElectronica", "")
                .Replace("https://tribunet.hacienda.go.cr/docs/esquemas/2017/v4.2/TiqueteElectronico", "");

            if (mensaje.Length > 500)
                mensaje = mensaje.Substring(0, 500);

            // A status of "5" is stored as "0". The row then still matches
            // ObtenerEncabezadoEstados and is queried again.
            if (estado_hacienda == "5")
                estado_hacienda = "0";

            string Comando = string.Format("UPDATE encabezado SET estado_hacienda = '{0}', mensaje_hacienda = '{1}', contador_intentos_consultar = (contador_intentos_consultar + 1) WHERE id = {2}",
                MySql.Data.MySqlClient.MySqlHelper.EscapeString(estado_hacienda ?? ""),
                MySql.Data.MySqlClient.MySqlHelper.EscapeString(mensaje.Replace("'", "")),
                id);
            return BaseDatos.EjecutarSQL(Comando);
        }

        /// <summary>
        /// Convertir los datos de la tabla en el objeto de Encabezado
        /// </summary>
        private void EncabezadoDeTablaALista(DataTable Tabla)
        {
            // The list is emptied on every load. Rows from an earlier call are never kept.
            registros.Clear();
            Encabezado Registro;
            for (int i = 0; i < Tabla.Rows.Count; i++)
            {
                Registro = new Encabezado();
                // A failure in one row does not stop the loop. The row is still added with
                // whatever fields were set before the exception, and the error text is appended to
                // mensaje_envio. error_encabezado is set on that row, so Core stores it unsent
                // without posting it.
                try
                {
                    Registro.id = Convert.ToInt32(Tabla.Rows[i]["id"]);
                    //Acceso rápido
                    Registro._44 = Convert.ToInt32(Tabla.Rows[i]["_44"]);
                    //Usuario y contraseña para el acceso rápido
                    Registro.usuario = Convert.ToString(Tabla.Rows[i]["usuario"]).Trim();
                    Registro.password = Convert.ToString(Tabla.Rows[i]["password"]).Trim();

                    Registro.proveedor_sistemas = Convert.ToString(Tabla.Rows[i]["proveedor_sistemas"]).Trim();
                    Registro.codigo_actividad_emisor = Convert.ToString(Tabla.Rows[i]["codigo_actividad_emisor"]).Trim();
                    Registro.codigo_actividad_receptor = Convert.ToString(Tabla.Rows[i]["codigo_actividad_receptor"]).Trim();
                    //Clave es de 50 dígitos y para hacienda será el consecutivo completo
                    Registro.clave = Convert.ToString(Tabla.Rows[i]["clave"]).Trim();
                    Registro.tipo_documento = Convert.ToString(Tabla.Rows[i]["tipo_documento"]).Trim();
                    /* Exepción no puede ser nulo */
                    if (Tabla.Rows[i]["fecha"] == DBNull.Value)
                        throw new Exception("fecha no puede ser un valor nulo.");
                    // Null is rejected above, so Convert.ToDateTime never gets DBNull here.
                    Registro.fecha = Convert.ToDateTime(Tabla.Rows[i]["fecha"]);
                    Registro.consecutivo_completo = Convert.ToString(Tabla.Rows[i]["consecutivo_completo"]).Trim();

                    /*--- EMISOR ---*/
                    Registro.emisor_nombre = Convert.ToString(Tabla.Rows[i]["emisor_nombre"]).Trim();
                    Registro.emisor_nom_comercial = Convert.ToString(Tabla.Rows[i]["emisor_nom_comercial"]).Trim();
                    /*1,2 Personas fisicas, 3 Juridica*/
                    Registro.emisor_tipo = Convert.ToString(Tabla.Rows[i]["emisor_tipo"]).Trim();
                    Registro.emisor_identificacion = Convert.ToString(Tabla.Rows[i]["emisor_identificacion"]).Trim();
                    Registro.registro_fiscal_8707 = Convert.ToString(Tabla.Rows[i]["registro_fiscal_8707"]).Trim();
                    Registro.emisor_provincia = Convert.ToString(Tabla.Rows[i]["emisor_provincia"]).Trim();
                    Registro.emisor_canton = Convert.ToString(Tabla.Rows[i]["emisor_canton"]).Trim();
                    Registro.emisor_distrito = Convert.ToString(Tabla.Rows[i]["emisor_distrito"]).Trim();
                    Registro.emisor_direccion = Convert.ToString(Tabla.Rows[i]["emisor_direccion"]).Trim();
                    Registro.emisor_direccion_extranjero = Convert.ToString(Tabla.Rows[i]["emisor_direccion_extranjero"]).Trim();
                    /* DOC HACIENDA
                     * Códigos de país del 1 al 506 
                     * Número telefónico, mínimo 8 número y máximo 20 número. 
                     */
                    Registro.emisor_telefono = Convert.ToString(Tabla.Rows[i]["emisor_telefono"]).Trim();
                    // Only strips non-digits when the whole text is not a decimal. "2222-3333"
                    // becomes "22223333". "+50622223333" already parses as a decimal and is kept
                    // as it is, including the '+'.
                    if (!IsNumeric(Registro.emisor_telefono))
                        Registro.emisor_telefono = System.Text.RegularExpressions.Regex.Replace(Registro.emisor_telefono, "[^0-9]", "");
                    // Fewer than 8 characters after cleanup counts as no phone. For example
                    // "2222-33" gives "222233", 6 digits, so the phone becomes "".
                    if (Registro.emisor_telefono.Length < 8)
                        Registro.emisor_telefono = "";
                    Registro.emisor_email1 = Convert.ToString(Tabla.Rows[i]["emisor_email1"]).Trim();
                    Registro.emisor_email2 = Convert.ToString(Tabla.Rows[i]["emisor_email2"]).Trim();
                    Registro.emisor_email3 = Convert.ToString(Tabla.Rows[i]["emisor_email3"]).Trim();
                    Registro.emisor_email4 = Convert.ToString(Tabla.Rows[i]["emisor_email4"]).Trim();

                    /*--- RECEPTOR ---*/
                    if (Tabla.Rows[i]["receptor_incluir"] == DBNull.Value)
                        throw new Exception("receptor_incluir no puede ser un valor nulo.");
                    Registro.receptor_incluir = Convert.ToInt32(Tabla.Rows[i]["receptor_incluir"]);
                    Registro.receptor_nombre = Convert.ToString(Tabla.Rows[i]["receptor_nombre"]).Trim();
                    Registro.receptor_nom_comercial = Convert.ToString(Tabla.Rows[i]["receptor_nom_comercial"]).Trim();
                    Registro.receptor_tipo = Convert.ToString(Tabla.Rows[i]["receptor_tipo"]).Trim();
                    Registro.receptor_identificacion = Convert.ToString(Tabla.Rows[i]["receptor_identificacion"]).Trim();

                    // receptor_ubicacion_incluir is read, and required to be non-null, only when
                    // receptor_incluir is 1. Otherwise it stays 0.
                    if (Registro.receptor_incluir == 1)
                    {

                        if (Tabla.Rows[i]["receptor_ubicacion_incluir"] == DBNull.Value)
                            throw new Exception("receptor_ubicacion_incluir no puede ser un valor nulo.");
                        Registro.receptor_ubicacion_incluir = Convert.ToInt32(Tabla.Rows[i]["receptor_ubicacion_incluir"]);
                    }

                    Registro.receptor_provincia = Convert.ToString(Tabla.Rows[i]["receptor_provincia"]).Trim();
                    Registro.receptor_canton = Convert.ToString(Tabla.Rows[i]["receptor_canton"]).Trim();
                    Registro.receptor_distrito = Convert.ToString(Tabla.Rows[i]["receptor_distrito"]).Trim();
                    Registro.receptor_direccion = Convert.ToString(Tabla.Rows[i]["receptor_direccion"]).Trim();
                    Registro.receptor_direccion_extranjero = Convert.ToString(Tabla.Rows[i]["receptor_direccion_extranjero"]).Trim();
                    Registro.receptor_telefono = Convert.ToString(Tabla.Rows[i]["receptor_telefono"]).Trim();
                    if (!IsNumeric(Registro.receptor_telefono))
                        Registro.receptor_telefono = System.Text.RegularExpressions.Regex.Replace(Registro.receptor_telefono, "[^0-9]", "");
                    if (Registro.receptor_telefono.Length < 8)
                        Registro.receptor_telefono = "";
                    Registro.receptor_email = Convert.ToString(Tabla.Rows[i]["receptor_email"]).Trim();
                    // An empty or blank email is left as it is. Anything else goes through
                    // RepararEmail and may come back as "".
                    if (!string.IsNullOrWhiteSpace(Registro.receptor_email))
                        Registro.receptor_email = RepararEmail(Registro.receptor_email);
                    

                    Registro.correos_adicionales = Convert.ToString(Tabla.Rows[i]["correos_adicionales"]).Trim();

                    /*--- RESUMERN ---*/
                    
                    Registro.condicion_venta = Convert.ToString(Tabla.Rows[i]["condicion_venta"]).Trim();
                    
                    Registro.condicion_venta_otros = Convert.ToString(Tabla.Rows[i]["condicion_venta_otros"]).Trim();
                    // Code 99 requires the matching "otros" text. The same rule is checked for
                    // both payment methods, the reference document type and the reference code.
                    if (string.IsNullOrWhiteSpace(Registro.condicion_venta_otros) && Registro.condicion_venta == "99")
                        throw new Exception("condicion_venta_otros no puede venir vacío cuando codicion_venta viene con código 99.");


                    if (Tabla.Rows[i]["plazo_credito"] == DBNull.Value)
                        throw new Exception("plazo_credito no puede ser un valor nulo.");
                    Registro.plazo_credito = Convert.ToInt32(Tabla.Rows[i]["plazo_credito"]);
                    Registro.moneda = Convert.ToString(Tabla.Rows[i]["moneda"]).Trim();

                    if (Tabla.Rows[i]["tipo_cambio"] == DBNull.Value)
                        throw new Exception("tipo_cambio no puede ser un valor nulo.");
                    Registro.tipo_cambio = Convert.ToDecimal(Tabla.Rows[i]["tipo_cambio"]);

                    // When total_iva_devuelto is null, 0 is written into the DataTable row, not
                    // the object. The property then keeps its decimal default of 0.
                    if (Tabla.Rows[i]["total_iva_devuelto"] == DBNull.Value)
                        Tabla.Rows[i]["total_iva_devuelto"] = 0;
                    else
                        Registro.total_iva_devuelto = Convert.ToDecimal(Tabla.Rows[i]["total_iva_devuelto"]);


                    Registro.tipo_medio_pago1 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago1"]).Trim();
                    Registro.medio_pago_otros1 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros1"]).Trim();
                    // Unlike tipo_cambio, these totals have no null check. A null throws inside
                    // Convert.ToDecimal and the row is marked with an error.
                    Registro.total_medio_pago1 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago1"]);
                    if (string.IsNullOrWhiteSpace(Registro.medio_pago_otros1) && Registro.tipo_medio_pago1 == "99")
                        throw new Exception("medio_pago_otros1 no puede venir vacío cuando tipo_medio_pago1 viene con código 99.");

                    Registro.tipo_medio_pago2 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago2"]).Trim();
                    Registro.medio_pago_otros2 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros2"]).Trim();
                    Registro.total_medio_pago2 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago2"]);
                    if (string.IsNullOrWhiteSpace(Registro.medio_pago_otros2) && Registro.tipo_medio_pago2 == "99")
                        throw new Exception("medio_pago_otros2 no puede venir vacío cuando tipo_medio_pago2 viene con código 99.");

                    Registro.tipo_medio_pago3 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago3"]).Trim();
                    Registro.medio_pago_otros3 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros3"]).Trim();
                    Registro.total_medio_pago3 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago3"]);
                    if (string.IsNullOrWhiteSpace(Registro.medio_pago_otros3) && Registro.tipo_medio_pago3 == "99")
                        throw new Exception("medio_pago_otros3 no puede venir vacío cuando tipo_medio_pago3 viene con código 99.");

                    Registro.tipo_medio_pago4 = Convert.ToString(Tabla.Rows[i]["tipo_medio_pago4"]).Trim();
                    Registro.medio_pago_otros4 = Convert.ToString(Tabla.Rows[i]["medio_pago_otros4"]).Trim();
                    Registro.total_medio_pago4 = Convert.ToDecimal(Tabla.Rows[i]["total_medio_pago4"]);
                    if (string.IsNullOrWhiteSpace(Registro.medio_pago_otros4) && Registro.tipo_medio_pago4 == "99")
                        throw new Exception("medio_pago_otros4 no puede venir vacío cuando tipo_medio_pago4 viene con código 99.");


                    /*--- REFERENCIAS ---*/
                    
                    Registro.ref_tipo_doc = Convert.ToString(Tabla.Rows[i]["ref_tipo_doc"]).Trim();
                    Registro.ref_tipo_doc_otro = Convert.ToString(Tabla.Rows[i]["ref_tipo_doc_otro"]).Trim();
                    if (string.IsNullOrWhiteSpace(Registro.ref_tipo_doc_otro) && Registro.ref_tipo_doc == "99")
                        throw new Exception("ref_tipo_doc_otro no puede venir vacío cuando ref_tipo_doc viene con código 99.");


                    Registro.ref_clave = Convert.ToString(Tabla.Rows[i]["ref_clave"]).Trim();

                    // Types 02 and 03 must have ref_fecha. For other types a null leaves ref_fecha
                    // at DateTime.MinValue.
                    if (Registro.tipo_documento == "02" || Registro.tipo_documento == "03")
                        if (Tabla.Rows[i]["ref_fecha"] == DBNull.Value)
                            throw new Exception("ref_fecha no puede ser un valor nulo.");

                    if (Tabla.Rows[i]["ref_fecha"] != DBNull.Value)
                        Registro.ref_fecha = Convert.ToDateTime(Tabla.Rows[i]["ref_fecha"]);

                    Registro.ref_codigo = Convert.ToString(Tabla.Rows[i]["ref_codigo"]).Trim();
                    Registro.ref_codigo_otro = Convert.ToString(Tabla.Rows[i]["ref_codigo_otro"]).Trim();
                    if (string.IsNullOrWhiteSpace(Registro.ref_codigo_otro) && Registro.ref_codigo == "99")
                        throw new Exception("ref_codigo_otro no puede venir vacío cuando ref_codigo viene con código 99.");

                    Registro.ref_razon = Convert.ToString(Tabla.Rows[i]["ref_razon"]).Trim();

                    /*--- OTROS ---*/
                    Registro.otros = Convert.ToString(Tabla.Rows[i]["otros"]).Trim();

                }
                catch (Exception e)
                {
                    Registro.mensaje_envio = Registro.mensaje_envio + "Error en encabezado: " + e.Message;
                    Registro.error_encabezado = true;
                }
                registros.Add(Registro);
            }
        }

        /// <summary>
        /// Any text that decimal.TryParse accepts under the current culture counts, including
        /// signs, separators and surrounding spaces. An empty string is not numeric.
        /// </summary>
        public static bool IsNumeric(string valor)
        {
            decimal output;
            return decimal.TryParse(valor, out output);
        }

        public static string RepararEmail(string correo)
        {
            string correo_minuscula = correo.ToLower();
            if(!(correo_minuscula.Contains("@")))
            {
                if (correo_minuscula.Contains("outlook."))
                {
                    int pos = correo_minuscula.IndexOf("outlook.");
                    return correo.Insert(pos, "@");
                }

                if (correo_minuscula.Contains("hotmail."))
                {
                    int pos = correo_minuscula.IndexOf("hotmail.");
                    return correo.Insert(pos, "@");
                }

                if (correo_minuscula.Contains("gmail."))
                {
                    int pos = correo_minuscula.IndexOf("gmail.");
                    return correo.Insert(pos, "@");
                }

                if (correo_minuscula.Contains("yahoo."))
                {
                    int pos = correo_minuscula.IndexOf("yahoo.");
                    return correo.Insert(pos, "@");
                }
            }

            if(!VerificarEstructuraCorreo(correo))
                return "";

            return correo;
        }

        public static bool VerificarEstructuraCorreo(string correo)
        {
            // The pattern is anchored, so the whole string must be one address.
            string regEx = @"^\s*\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*\s*$";
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(correo, regEx);
            if (m.Success)
                return true;
           
            return false;
        }

    }
}
