/*
 * Reads pending purchase invoices from TABLA350 (rows whose TRIBUTA is null), turns each into one
 * header record and its line records built in clsRegistroGS objects, and writes them to the
 * encabezado and LINEA tables through the shared clsDataBase helper.
 * ObtenerFacturaComprasPendientesGS runs the query and hands the rows to LlenarLista. LlenarLista
 * works through the rows under a row limit and a one-minute budget. For each row it builds a key
 * (clave) that is used both to detect a header already stored and to link every line to its header
 * through obtenerIdEncabezado, so the header must be inserted before its lines. When the key
 * already exists, only the lines after the last stored one are inserted, so a run that stopped
 * partway resumes. Each finished row is marked TERMINADO so the next query no longer selects it; a
 * row that throws is logged and left unmarked for a later call.
 */
using System;
using System.Data;
using System.Globalization;
using MySql.Data.MySqlClient;
using System.Windows;

namespace EnvioWebService
{
    /// <summary>
    /// Field bag whose properties mirror the columns of the encabezado and LINEA inserts: header,
    /// emitter, receiver, payment, reference and status fields, then per-line amounts, taxes and
    /// exonerations. The records actually filled and inserted by LlenarLista are clsRegistroGS
    /// instances, which carry properties of the same names.
    /// </summary>
    class clsRegistroFC_GS
    {
        /// <summary>
        /// Single helper used for every read, insert and status update made by this object; only
        /// the error log in LlenarLista's catch block uses a separately created clsDataBase.
        /// </summary>
        private clsDataBase baseDatos = new clsDataBase();
        public int id
        {
            get;
            set;
        }
        /*Informacion de acceso a auntenticacion*/
        public string usuario { get; set; }
        public string password { get; set; }
        /// <summary>
        /// The key of a document; LlenarLista builds it piece by piece, uses it to look for an
        /// existing header, and copies it onto every line so the lines can find their header id.
        /// </summary>
        public string clave { get; set; }
        public string proveedor_sistemas { get; set; }
        /// <summary>
        /// Six-character activity code; LlenarLista left-pads five-digit values from the source
        /// with one zero.
        /// </summary>
        public string codigo_actividad_emisor { get; set; }
        /*INFORMACION DE ENCABEZADO*/
        public string tipo_documento { get; set; }
        /// <summary>
        /// Taken from FECHACREA after a round trip through the hu-HU culture, and written into the
        /// INSERT text in the current culture's default DateTime format.
        /// </summary>
        public DateTime fecha { get; set; }
        /// <summary>
        /// Assembled by appending to a null string, which C# treats as empty: SUCURSAL, then
        /// "00001", then tipo_documento, then CONSECUTIV padded to ten digits; the value goes into
        /// the consecutivo_completo column.
        /// </summary>
        public string consecutivo_incompleto { get; set; }
        public string consecutivo_completo { get; set; }

        /******EMISOR********/
        public string emisor_nombre { get; set; }
        public string emisor_nom_comercial { get; set; }
        /// <summary>
        /// Built as "0" plus TIPOCED from the supplier row, so a one-character type becomes two
        /// characters.
        /// </summary>
        public string emisor_tipo { get; set; }
        public string emisor_identificacion { get; set; }
        public string emisor_provincia { get; set; }
        public string emisor_canton { get; set; }
        public string emisor_distrito { get; set; }
        public string emisor_direccion { get; set; }
        /// <summary>
        /// Falls back to a fixed placeholder number when the supplier's TELEFONO is empty.
        /// </summary>
        public string emisor_telefono { get; set; }
        public string emisor_email1 { get; set; }

        /******RECEPTOR********/
        public int receptor_incluir { get; set; }
        /// <summary>
        /// Comes from the ACTIVIDAD of the company table, with the same five-to-six-digit padding
        /// as the emitter's code.
        /// </summary>
        public string codigo_actividad_receptor { get; set; }
        public string receptor_nombre { get; set; }
        public string receptor_nom_comercial { get; set; }
        public string receptor_tipo { get; set; }
        public string receptor_identificacion { get; set; }
        /// <summary>
        /// Filled from the same CORREO column as receptor_email, with the same placeholder when
        /// empty.
        /// </summary>
        public string correos_adicionales { get; set; }
        /// <summary>
        /// Flag stored as an int; LlenarLista always sets it to 1 so the receiver's province,
        /// canton, district and address are sent.
        /// </summary>
        public int receptor_ubicacion_incluir { get; set; }
        public string receptor_provincia { get; set; }
        public string receptor_canton { get; set; }
        public string receptor_distrito { get; set; }
        public string receptor_direccion { get; set; }
        public string receptor_telefono { get; set; }
        public string receptor_email { get; set; }

        /******INFORMACION GENERAL********/
        public string condicion_venta { get; set; }
        /// <summary>
        /// Days of credit; nonzero only when condicion_venta is "02" and PLAZO is not null.
        /// </summary>
        public int plazo_credito { get; set; }
        public string tipo_medio_pago1 { get; set; }
        public string medio_pago_otros1 { get; set; }
        /// <summary>
        /// For cash rows it is the whole MONTOFAC; for credit rows it is 0 and the payment type and
        /// text are empty.
        /// </summary>
        public decimal total_medio_pago1 { get; set; }
        public string moneda { get; set; }
        /// <summary>
        /// Always 1, matching the fixed currency CRC.
        /// </summary>
        public decimal tipo_cambio { get; set; }

        /******INFORMACION DE REFERENCIA********/
        public string ref_tipo_doc { get; set; }
        public string ref_clave { get; set; }
        /// <summary>
        /// Set to the day the program runs, not to the invoice's date.
        /// </summary>
        public DateTime ref_fecha { get; set; }
        public string ref_codigo { get; set; }
        public string ref_razon { get; set; }
        /// <summary>
        /// Holds the note text already wrapped in an OtroTexto element, or empty when NOTAFAC is
        /// null.
        /// </summary>
        public string otros { get; set; }

        /// <summary>
        /// These result and status fields are reset to empty on each new header, but the header
        /// INSERT does not list them.
        /// </summary>
        public string xml { get; set; }
        public string estado_envio { get; set; }
        public string mensaje_envio { get; set; }
        public string estado_hacienda { get; set; }
        public string mensaje_hacienda { get; set; }

        //--- Detalle de lineas ---//
        public int numero_linea { get; set; }
        /// <summary>
        /// Always "0" in LlenarLista and not part of the LINEA insert.
        /// </summary>
        public string partida_arancelaria { get; set; }
        public string codigo_cabys { get; set; }

        public string tipo_cod_producto { get; set; }
        public string codigo_producto { get; set; }
        /// <summary>
        /// Int flag; LlenarLista always sets 0.
        /// </summary>
        public int servicio { get; set; }
        /// <summary>
        /// Must not come from a null CANTIDAD; lines with a null quantity are skipped before this
        /// is set.
        /// </summary>
        public decimal cantidad { get; set; }
        public string unidad_medida { get; set; }
        public string detalle { get; set; }
        public decimal precio_unitario { get; set; }
        /// <summary>
        /// Gross line amount: cantidad times precio_unitario, before discount.
        /// </summary>
        public decimal monto_total { get; set; }
        public string codigo_descuento { get; set; }
        /// <summary>
        /// Derived as monto_total minus the source DESCUENTO, truncated to five decimals; 0 when
        /// DESCUENTO is null or not positive.
        /// </summary>
        public decimal monto_descuento { get; set; }
        public string naturaleza_descuento { get; set; }
        /// <summary>
        /// monto_total minus monto_descuento; all tax amounts are computed from this or from
        /// base_imponible.
        /// </summary>
        public decimal subtotal { get; set; }
        /// <summary>
        /// Percentage share of subtotal given by the line's base column; stays 0 when that value is
        /// zero or negative, equals subtotal when it cannot be converted.
        /// </summary>
        public decimal base_imponible { get; set; }
        public string impuesto1_codigo { get; set; }
        public string impuesto1_codigo_tarifa { get; set; }
        /// <summary>
        /// A percentage, not a fraction: 13 means 13 percent and is divided by 100 before use.
        /// </summary>
        public decimal impuesto1_tarifa { get; set; }
        /// <summary>
        /// Tax truncated to five decimals; computed on base_imponible when impuesto1_codigo is
        /// "07", otherwise on subtotal.
        /// </summary>
        public decimal impuesto1_monto { get; set; }
        /// <summary>
        /// 1 only when the header row's INCLUIREXO is 1 and every exoneration field converted
        /// without error.
        /// </summary>
        public int exoneracion1_incluir { get; set; }
        public string exoneracion1_tipo_doc { get; set; }
        public string exoneracion1_numero_doc { get; set; }
        public string exoneracion1_institucion { get; set; }
        public DateTime exoneracion1_fecha_doc { get; set; }
        /// <summary>
        /// impuesto1_monto times exoneracion1_tarifa_exonerada divided by 100.
        /// </summary>
        public decimal exoneracion1_monto_exoneracion { get; set; }
        /// <summary>
        /// Whole percentage taken from EXONERAPOR through Convert.ToInt32.
        /// </summary>
        public decimal exoneracion1_tarifa_exonerada { get; set; }
        public string impuesto2_codigo { get; set; }
        public decimal impuesto2_tarifa { get; set; }
        public decimal impuesto2_monto { get; set; }
        public int exoneracion2_incluir { get; set; }
        public string exoneracion2_tipo_doc { get; set; }
        public string exoneracion2_numero_doc { get; set; }
        public string exoneracion2_institucion { get; set; }
        public DateTime exoneracion2_fecha_doc { get; set; }
        public decimal exoneracion2_monto_exoneracion { get; set; }
        /// <summary>
        /// Declared as int, unlike the decimal exoneracion1_tarifa_exonerada.
        /// </summary>
        public int exoneracion2_tarifa_exonerada { get; set; }

        //---
        public decimal impuesto_neto { get; set; }
        /// <summary>
        /// subtotal plus the tax after exoneration, the amount stored as the line's total.
        /// </summary>
        public decimal monto_total_linea { get; set; }


        /*FACTURA*/
        public void ObtenerFacturaComprasPendientesGS()
        {
            // Selects only rows not yet processed (TRIBUTA null) created on or after a fixed
            // cutoff, newest first; rows marked TERMINADO by LlenarLista drop out of later runs.
            string query = "SELECT * FROM TABLA350 WHERE TRIBUTA IS NULL AND FECHACREA >= #09/01/2025# ORDER BY fechacrea DESC";
            DataTable tabla = baseDatos.Obtenerfacturacompra(query);
            // An empty result does nothing; LlenarLista is reached only when at least one row is
            // pending.
            if (tabla.Rows.Count > 0)
            {
                LlenarLista(tabla);
            }
        }


        /// <summary>
        /// Left-pads numero with zeros up to numFor characters. Example: numFor 12 and "12345" run
        /// the loop 12 - 5 = 7 times, giving "000000012345". A string already as long as numFor or
        /// longer makes the loop run zero times and is returned unchanged, not cut.
        /// </summary>
        public string llenarEspacioCeros(int numFor, string numero)
        {
            int CantidadCaracteres = numero.Length;

            string strCadenaCeros = "";
            // The bound numFor - length - 1 makes the loop add exactly numFor - length zeros; when
            // that difference is zero or negative the loop body never runs.
            for (int i = 0; i <= numFor - CantidadCaracteres - 1; i++)
            {
                strCadenaCeros = strCadenaCeros + "0";
            }
            strCadenaCeros = strCadenaCeros + numero;
            return strCadenaCeros;
        }

        /// <summary>
        /// Cuts value to at most length decimal places without rounding, by splitting its text at
        /// the dot. Example: 12.3456789 with length 5 becomes "12" + "." + "34567", giving
        /// 12.34567; -1.234567 becomes -1.23456, so it always moves toward zero.
        /// </summary>
        private decimal Truncate(decimal value, int length)
        {
            // value.ToString() and Convert.ToDecimal both use the current culture; where the
            // decimal separator is not a dot, Split yields one part and the value comes back
            // unchanged.
            string[] decimales = value.ToString().Split('.');
            if (decimales.Length > 1)
            {
                // With fewer digits than length the fractional part is kept whole, so 2.5 with
                // length 5 stays 2.5.
                if (decimales[1].Length >= length)
                    return Convert.ToDecimal(decimales[0] + "." + decimales[1].Substring(0, length));
                else
                    return Convert.ToDecimal(decimales[0] + "." + decimales[1].Substring(0, decimales[1].Length));
            }
            else
            {
                // Values with no fractional part come back as they are.
                return value;
            }

        }




        /// <summary>
        /// Processes the pending rows in order. Each header row either gets a new header and all
        /// its lines, or, when its key already exists, only the lines missing from LINEA. Then the
        /// source row is set to TERMINADO. Each row has its own try block, so one failing invoice
        /// is logged and the loop moves on to the next.
        /// </summary>
        private void LlenarLista(DataTable tabla)
        {

            // Row 0 of this table is the receiving company. Its CEDULA and ACTIVIDAD go into the
            // key and into codigo_actividad_receptor, and its other columns fill the receptor
            // fields. The supplier from infoReceptorProveedor fills the emisor fields. An empty
            // table throws on every row and each row is only logged.
            DataTable emisor = baseDatos.infoEmisor();

            // A fresh clsRegistroGS is created for every header and every line, so no value
            // carries over between records through these variables.
            clsRegistroGS registro, detalle;
            DataTable lineaDetalle;
            int factura;

            // Holds the receiving company's name so it can be written as the exoneration
            // institution of each line.
            string nombreReceptor = "";
            // Starts true and is set false the first time an exoneration is applied; nothing in
            // the loop sets it back. The total-line choice still matches, because impuesto_neto
            // equals impuesto1_monto on any line without an exoneration.
            bool sinExoneracion = true;
            // Start time of this call, used to stop once more than one minute has passed.
            DateTime tiempoBucle = DateTime.Now;
            for (int f = 0; f <= tabla.Rows.Count - 1; f++)
            {
                try
                {
                    // With f counting from 0, returning when f reaches LimiteDBF processes at most
                    // LimiteDBF rows per call; the rest stay TRIBUTA null for the next call.
                    if (f == Welravel.VariableGlobales.LimiteDBF)
                        return;

                    // The time check runs before each row, so a row already started always
                    // finishes; unprocessed rows are picked up again by the next query because
                    // their TRIBUTA is still null.
                    if (DateTime.Now.Subtract(tiempoBucle).TotalMinutes > 1)
                        return;

                    // Rows without an invoice number are skipped and left unmarked, so every later
                    // query selects them again.
                    if (string.IsNullOrEmpty(Convert.ToString(tabla.Rows[f]["Factura"])))
                    {
                        continue;
                    }
                    else
                    {
                        //***SE PONE ESTA VARIABLE PARA PODER INTERCEPTAR EN CASO DE COMPILACION*****//
                        bool enviar = true;
                        //*************************************************************************//

                        string tributo = Convert.ToString(tabla.Rows[f]["TRIBUTA"]);


                        // Six characters made of two-digit day, month and year of FECHACREA; they
                        // become part of the key right after its fixed three-character prefix.
                        string fechas = "";
                        DateTime fechaGe = Convert.ToDateTime(tabla.Rows[f]["Fechacrea"]);
                        fechas += fechaGe.ToString("dd");
                        fechas += fechaGe.ToString("MM");
                        fechas += fechaGe.ToString("yy");

                        // Convert.ToString of a DBNull value gives an empty string, so rows
                        // selected by TRIBUTA IS NULL take this branch.
                        if (tributo.Equals(""))
                        {
                            // Holds every header field; its key is computed first because the
                            // repeat check and the line inserts depend on it.
                            registro = new clsRegistroGS();

                            //*INFORMACION PARA LLENADO DE TABLAS CON PARAMETROS EN DURO*/
                            registro.usuario = "usuario@facturacion.example";
                            // Fixed access values written into every header row alongside the
                            // invoice data.
                            registro.password = "<PASSWORD>";
                            registro.proveedor_sistemas = "0000000000";
                            // The key starts with a fixed three-character prefix, then the six
                            // date digits.
                            registro.clave = "506";
                            registro.clave += fechas;

                            // Supplier data for the row's CODIGO; only row 0 is read, and an empty
                            // result throws inside the try block, so the invoice is logged and
                            // stays pending.
                            DataTable infoProveedor = baseDatos.infoReceptorProveedor(Convert.ToInt32(tabla.Rows[f]["CODIGO"]));
                            // The receiving company's id, padded to 12 characters, is the third
                            // piece of the key.
                            registro.clave += llenarEspacioCeros(12, Convert.ToString(emisor.Rows[0]["CEDULA"]));
                            registro.codigo_actividad_receptor = Convert.ToString(emisor.Rows[0]["ACTIVIDAD"]);

                            // Only a five-character code is padded to six; codes of any other
                            // length are kept as they are.
                            if (registro.codigo_actividad_receptor.Length == 5)
                            {
                                registro.codigo_actividad_receptor = "0" + registro.codigo_actividad_receptor;
                            }
                            // The emitter's activity comes from the supplier row, with the same
                            // one-zero padding.
                            registro.codigo_actividad_emisor = Convert.ToString(infoProveedor.Rows[0]["ACTIVIDAD"]);
                            if (registro.codigo_actividad_emisor.Length == 5)
                            {
                                registro.codigo_actividad_emisor = "0" + registro.codigo_actividad_emisor;
                            }
                            // Both known series map to the same document type; any other SERIE
                            // leaves tipo_documento null, which then adds nothing to the
                            // consecutive.
                            switch (Convert.ToString(tabla.Rows[f]["SERIE"]))
                            {
                                case "CON":
                                    registro.tipo_documento = "08";
                                    break;
                                case "CRE":
                                    registro.tipo_documento = "08";
                                    break;
                            }

                            // FECHACREA is turned into text and parsed back with the same culture,
                            // so the round trip keeps the date and time as read.
                            var culture = new CultureInfo("hu-HU");
                            string fechan = Convert.ToString(tabla.Rows[f]["FECHACREA"], culture);

                            registro.fecha = Convert.ToDateTime(fechan, culture);
                            // For a three-character SUCURSAL the consecutive has 3 + 5 + 2 + 10 =
                            // 20 characters.
                            registro.consecutivo_incompleto += Convert.ToString(emisor.Rows[0]["SUCURSAL"]);
                            registro.consecutivo_incompleto += "00001";
                            registro.consecutivo_incompleto += registro.tipo_documento;
                            // CONSECUTIV is padded to ten digits, so 123 becomes "0000000123"; a
                            // longer value is kept whole and lengthens the key.
                            registro.consecutivo_incompleto += llenarEspacioCeros(10, Convert.ToString(tabla.Rows[f]["CONSECUTIV"]));

                            // Convert.ToInt32 throws on an empty or non-numeric FACTURA, sending
                            // the row to the catch block.
                            factura = Convert.ToInt32(tabla.Rows[f]["FACTURA"]);
                            // Key order: prefix(3) + date(6) + company id(12) + consecutive(20) +
                            // "1" + eight fixed digits, 50 characters when every piece has its
                            // usual length.
                            registro.clave += registro.consecutivo_incompleto;
                            registro.clave += "1";
                            registro.clave += "99999999";

                            registro.codigo_actividad_emisor = Convert.ToString(infoProveedor.Rows[0]["ACTIVIDAD"]);
                            if (registro.codigo_actividad_emisor.Length == 5)
                            {
                                registro.codigo_actividad_emisor = "0" + registro.codigo_actividad_emisor;
                            }
                            // From here the emisor fields describe the supplier row, not the
                            // receiving company.
                            registro.emisor_nombre = Convert.ToString(infoProveedor.Rows[0]["RAZON"]);
                            registro.emisor_nom_comercial = Convert.ToString(infoProveedor.Rows[0]["NOMBRE"]);
                            registro.emisor_tipo = "0" + Convert.ToString(infoProveedor.Rows[0]["TIPOCED"]);
                            registro.emisor_identificacion = Convert.ToString(infoProveedor.Rows[0]["CEDULA"]);
                            registro.emisor_provincia = Convert.ToString(infoProveedor.Rows[0]["PROVIN"]);
                            registro.emisor_canton = Convert.ToString(infoProveedor.Rows[0]["CANTON"]);
                            registro.emisor_distrito = Convert.ToString(infoProveedor.Rows[0]["DISTRITO"]);
                            registro.emisor_direccion = Convert.ToString(infoProveedor.Rows[0]["DIRECCION"]);
                            // Empty supplier phone and e-mail are replaced by fixed placeholder
                            // values.
                            registro.emisor_telefono = Convert.ToString(infoProveedor.Rows[0]["TELEFONO"]) != "" ? Convert.ToString(infoProveedor.Rows[0]["TELEFONO"]) : "88888888";
                            registro.emisor_email1 = Convert.ToString(infoProveedor.Rows[0]["EMAIL"]) != "" ? Convert.ToString(infoProveedor.Rows[0]["EMAIL"]) : "email@email.com";

                            // The receiver is always included and is the company from the emisor
                            // table.
                            registro.receptor_incluir = 1;
                            registro.receptor_nombre = Convert.ToString(emisor.Rows[0]["NOMBRE"]);
                            nombreReceptor = registro.receptor_nombre;
                            registro.receptor_identificacion = Convert.ToString(emisor.Rows[0]["CEDULA"]);
                            if (registro.receptor_identificacion != null)
                            {
                                // The company's TIPO column is taken as given, with no zero
                                // padding, unlike emisor_tipo.
                                registro.receptor_tipo = Convert.ToString(emisor.Rows[0]["TIPO"]);
                            }
                            else
                                registro.receptor_tipo = "00";
                            // Both e-mail fields fall back to the same placeholder when CORREO is
                            // empty.
                            registro.correos_adicionales = Convert.ToString(emisor.Rows[0]["CORREO"]) != "" ? Convert.ToString(emisor.Rows[0]["CORREO"]) : "email@email.com";

                            registro.receptor_email = Convert.ToString(emisor.Rows[0]["CORREO"]) != "" ? Convert.ToString(emisor.Rows[0]["CORREO"]) : "email@email.com";
                            // An empty TEL is replaced by a fixed placeholder number.
                            registro.receptor_telefono = Convert.ToString(emisor.Rows[0]["TEL"]) != "" ? Convert.ToString(emisor.Rows[0]["TEL"]) : "88888888";

                            // The receiver's location is always sent, taken from the same company
                            // row.
                            registro.receptor_ubicacion_incluir = 1;
                            registro.receptor_provincia = Convert.ToString(emisor.Rows[0]["PROVIN"]);
                            registro.receptor_canton = Convert.ToString(emisor.Rows[0]["CANTON"]);
                            registro.receptor_distrito = Convert.ToString(emisor.Rows[0]["DISTRITO"]);
                            registro.receptor_direccion = Convert.ToString(emisor.Rows[0]["DIRECCION"]);
                            // "CON" is handled as cash with payment text EFECTIVO and the full
                            // MONTOFAC; "CRE" is handled as credit with empty payment fields.
                            // Other series leave all four fields unset.
                            switch (Convert.ToString(tabla.Rows[f]["SERIE"]))
                            {
                                case "CON":
                                    registro.condicion_venta = "01";
                                    registro.tipo_medio_pago1 = "01";
                                    registro.medio_pago_otros1 = "EFECTIVO";
                                    // Convert.ToDecimal throws on a null MONTOFAC, which sends the
                                    // row to the catch block.
                                    registro.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[f]["MONTOFAC"]);
                                    break;
                                case "CRE":
                                    registro.condicion_venta = "02";
                                    registro.tipo_medio_pago1 = "";
                                    registro.medio_pago_otros1 = "";
                                    registro.total_medio_pago1 = 0;
                                    break;
                            }

                            // A null PLAZO on a credit row gives 0 days instead of throwing.
                            if (registro.condicion_venta == "02")
                            {
                                if (tabla.Rows[f]["PLAZO"] is DBNull)
                                {
                                    registro.plazo_credito = 0;
                                }
                                else
                                    registro.plazo_credito = Convert.ToInt32(tabla.Rows[f]["PLAZO"]);
                            }
                            else
                                registro.plazo_credito = 0;
                            // Currency is fixed with an exchange rate of 1, whatever the source
                            // row holds.
                            registro.moneda = "CRC";
                            registro.tipo_cambio = 1;
                            // Reference data points at the source invoice number with fixed type
                            // and code values and a fixed reason text.
                            registro.ref_tipo_doc = "14";
                            registro.ref_clave = Convert.ToString(tabla.Rows[f]["FACTURA"]);
                            registro.ref_fecha = DateTime.Today;
                            registro.ref_codigo = "04";
                            registro.ref_razon = "FACTURA DE COMPRA SIMPLIFICADA";

                            // A null NOTAFAC gives an empty otros; a non-null note is wrapped in
                            // tags and later stripped of apostrophes.
                            if (!(tabla.Rows[f]["NOTAFAC"] is DBNull))
                            {
                                registro.otros = "<OtroTexto>" + Convert.ToString(tabla.Rows[f]["NOTAFAC"]) + "</OtroTexto>";
                            }
                            else
                                registro.otros = "";

                            // Result and status fields are cleared for every new header.
                            registro.xml = "";
                            registro.estado_envio = "";
                            registro.mensaje_envio = "";
                            registro.estado_hacienda = "";
                            registro.mensaje_hacienda = "";

                            // The header INSERT is built as text. Free-text fields have
                            // apostrophes removed with Replace so a name like O'Brien does not end
                            // the quoted literal. The date, decimals and ints are written with
                            // their default ToString, so their format follows the current culture.
                            // The first column always receives 1.
                            string preregistro = "INSERT INTO encabezado( `_44`,`usuario`,`password`,`proveedor_sistemas`, `clave`,`codigo_actividad_emisor` ,`tipo_documento`, `fecha`, `consecutivo_completo`, `emisor_nombre`, `emisor_nom_comercial`, `emisor_tipo`,`emisor_identificacion`,`emisor_provincia`, `emisor_canton`, `emisor_distrito`, `emisor_direccion`, `emisor_telefono`, `emisor_email1`,`receptor_incluir`, `codigo_actividad_receptor`,  `receptor_nombre`, `receptor_tipo`,  `receptor_identificacion`, `correos_adicionales`, `receptor_ubicacion_incluir`, `receptor_provincia`, `receptor_canton`, `receptor_distrito`, `receptor_direccion`,`receptor_telefono`,`receptor_email`, `condicion_venta`, `plazo_credito`, `tipo_medio_pago1`,`medio_pago_otros1`,`total_medio_pago1`, `moneda`, `tipo_cambio` , `ref_tipo_doc`, `ref_clave`, `ref_fecha`, `ref_codigo`, `ref_razon`, `Otros`)VALUES ('" + 1 + "','" + registro.usuario + "','" + registro.password + "', '" + registro.proveedor_sistemas + "', '" + registro.clave + "', '" + registro.codigo_actividad_emisor + "','" + registro.tipo_documento + "', '" + registro.fecha + "', '" + registro.consecutivo_incompleto + "', '" + registro.emisor_nombre.Replace("'", "") + "', '" + registro.emisor_nom_comercial.Replace("'", "") + "',";
                            preregistro += "'" + registro.emisor_tipo + "', '" + registro.emisor_identificacion + "', '" + registro.emisor_provincia + "', '" + registro.emisor_canton + "','" + registro.emisor_distrito + "', '" + registro.emisor_direccion.Replace("'", "") + "', '" + registro.emisor_telefono.Replace("'", "") + "', '" + registro.emisor_email1.Replace("'", "") + "', '" + registro.receptor_incluir + "', '" + registro.codigo_actividad_receptor + "', '" + registro.receptor_nombre.Replace("'", "") + "', '" + registro.receptor_tipo + "', '" + registro.receptor_identificacion + "','" + registro.correos_adicionales.Replace("'", "") + "', '" + registro.receptor_ubicacion_incluir + "', '" + registro.receptor_provincia + "', '" + registro.receptor_canton + "', '" + registro.receptor_distrito + "', '" + registro.receptor_direccion.Replace("'", "") + "',";
                            preregistro += "'" + registro.receptor_telefono.Replace("'", "") + "', '" + registro.receptor_email.Replace("'", "") + "', '" + registro.condicion_venta + "', '" + registro.plazo_credito + "',  '" + registro.tipo_medio_pago1 + "',  '" + registro.medio_pago_otros1 + "',  '" + registro.total_medio_pago1 + "',   '" + registro.moneda + "', '" + registro.tipo_cambio + "',  '" + registro.ref_tipo_doc + "',  '" + registro.ref_clave + "', '" + registro.ref_fecha + "', '" + registro.ref_codigo + "', '" + registro.ref_razon + "', '" + registro.otros.Replace("'", "") + "' )";

                            //validar si existe antes de registrar una factura repetida
                            var validar = baseDatos.validarRepetidos(registro.clave);


                            // An empty answer means no header with this key exists yet: insert the
                            // header, then all lines. Any other answer means an earlier run stored
                            // it, and the else branch only completes the lines.
                            if (validar == "")
                            {



                                // enviar is set to true just above, so the header is always
                                // inserted here.
                                if (enviar == true)
                                {

                                    //Registrando el ENCABEZADO de la primera factura
                                    baseDatos.actualizarTablas(preregistro);


                                }
                                // The lines are read by invoice number and supplier code, and are
                                // only inserted after the header so obtenerIdEncabezado can find
                                // its id.
                                lineaDetalle = baseDatos.obtenerDetalleFacturasCompra(factura, Convert.ToInt32(tabla.Rows[f]["codigo"]));

                                //registrar detalle de la o las facturas
                                if (lineaDetalle.Rows.Count > 0)
                                {
                                    // d follows the source rows one by one, and numero_linea is d
                                    // + 1. The resume branch compares that same number with the
                                    // stored count.
                                    for (int d = 0; d <= lineaDetalle.Rows.Count - 1; d++)
                                    {
                                        detalle = new clsRegistroGS();
                                        // A line with a null quantity is skipped but still takes
                                        // up its number, so the stored numbers can have gaps.
                                        if (!(lineaDetalle.Rows[d]["Cantidad"] is DBNull))
                                        {
                                            detalle.clave = registro.clave;
                                            detalle.numero_linea = d + 1;
                                            detalle.partida_arancelaria = "0";
                                            detalle.tipo_cod_producto = "01";
                                            detalle.codigo_producto = Convert.ToString(lineaDetalle.Rows[d]["CODIGO"]);
                                            detalle.servicio = 0;
                                            detalle.cantidad = Convert.ToDecimal(lineaDetalle.Rows[d]["CANTIDAD"]);
                                            detalle.unidad_medida = "Unid";
                                            detalle.detalle = Convert.ToString(lineaDetalle.Rows[d]["ARTICULO"]);
                                            detalle.precio_unitario = Convert.ToDecimal(lineaDetalle.Rows[d]["PCOSTO"]);
                                            detalle.codigo_cabys = Convert.ToString(lineaDetalle.Rows[d]["CABYS"]);
                                            // Example: CANTIDAD 2 and PCOSTO 100 give a
                                            // monto_total of 200.
                                            detalle.monto_total = detalle.cantidad * detalle.precio_unitario;

                                            // A null DESCUENTO means no discount, and so does a
                                            // zero or negative value.
                                            if (lineaDetalle.Rows[d]["DESCUENTO"] is DBNull)
                                            {
                                                detalle.monto_descuento = 0;
                                            }
                                            else
                                            {
                                                if (Convert.ToDecimal(lineaDetalle.Rows[d]["DESCUENTO"]) <= 0)
                                                    detalle.monto_descuento = 0;
                                                else
                                                {
                                                    // The discount is the difference between the gross
                                                    // amount and DESCUENTO: with monto_total 200 and
                                                    // DESCUENTO 180, monto_descuento is 20 and the
                                                    // subtotal becomes 180.
                                                    detalle.monto_descuento = detalle.monto_total - Convert.ToDecimal(lineaDetalle.Rows[d]["DESCUENTO"]);
                                                    detalle.monto_descuento = Truncate(detalle.monto_descuento, 5);
                                                }
                                            }

                                            // Only a positive discount gets code "07" and a
                                            // description. A DESCUENTO above monto_total gives a
                                            // negative discount with empty code, which raises the
                                            // subtotal.
                                            if (detalle.monto_descuento > 0)
                                            {
                                                detalle.naturaleza_descuento = "Descuento Comercial";
                                                detalle.codigo_descuento = "07";
                                            }
                                            else
                                            {
                                                detalle.naturaleza_descuento = "";
                                                detalle.codigo_descuento = "";
                                            }

                                            // Example: 200 - 20 = 180.
                                            detalle.subtotal = detalle.monto_total - detalle.monto_descuento;

                                            // A one-character tax code is padded to two characters
                                            // ("1" becomes "01"); an empty value becomes "0".
                                            if (Convert.ToString(lineaDetalle.Rows[d]["CODIMPU"]).Length > 1)
                                                detalle.impuesto1_codigo = Convert.ToString(lineaDetalle.Rows[d]["CODIMPU"]);
                                            else
                                                detalle.impuesto1_codigo = "0" + Convert.ToString(lineaDetalle.Rows[d]["CODIMPU"]);

                                            // The rate code gets the same two-character padding as
                                            // the tax code.
                                            if (Convert.ToString(lineaDetalle.Rows[d]["TARIFA"]).Length > 1)
                                                detalle.impuesto1_codigo_tarifa = Convert.ToString(lineaDetalle.Rows[d]["TARIFA"]);
                                            else
                                                detalle.impuesto1_codigo_tarifa = "0" + Convert.ToString(lineaDetalle.Rows[d]["TARIFA"]);

                                            // With subtotal 180 and base 50, base_imponible is 90.
                                            // A base of 0 or below leaves it at its default 0. A
                                            // value Convert.ToInt32 cannot handle, such as DBNull,
                                            // throws and makes the whole subtotal the base.
                                            try
                                            {
                                                if (Convert.ToInt32(lineaDetalle.Rows[d]["base"]) > 0)
                                                {
                                                    detalle.base_imponible = detalle.subtotal * (Convert.ToDecimal(lineaDetalle.Rows[d]["base"]) / 100);
                                                }
                                            }
                                            catch
                                            {
                                                detalle.base_imponible = detalle.subtotal;
                                            }

                                            // IMPUESTO is a percentage; a null value throws here
                                            // and the whole invoice goes to the catch block.
                                            detalle.impuesto1_tarifa = Convert.ToDecimal(lineaDetalle.Rows[d]["IMPUESTO"]);
                                            if (detalle.impuesto1_tarifa > 0)
                                            {
                                                // Code "07" taxes base_imponible, other codes tax
                                                // subtotal. At 13 percent: 180 gives 23.4, and a
                                                // base of 90 gives 11.7.
                                                if (detalle.impuesto1_codigo != "07")
                                                {
                                                    detalle.impuesto1_monto = (detalle.impuesto1_tarifa / 100) * detalle.subtotal;
                                                }
                                                else
                                                    detalle.impuesto1_monto = (detalle.impuesto1_tarifa / 100) * detalle.base_imponible;

                                                // Truncated, not rounded, to five decimals.
                                                detalle.impuesto1_monto = Truncate(detalle.impuesto1_monto, 5);
                                            }
                                            else
                                                detalle.impuesto1_monto = 0;
                                            // Starts equal to the tax and is reduced only if an
                                            // exoneration applies below.
                                            detalle.impuesto_neto = detalle.impuesto1_monto;


                                            // Exoneration data comes from the invoice's header
                                            // row, so every line of an invoice gets the same
                                            // document, date and percentage. If any conversion
                                            // throws, the line is stored without exoneration, but
                                            // fields already set before the failing step keep
                                            // their values.
                                            try
                                            {
                                                if (!(tabla.Rows[f]["INCLUIREXO"] is DBNull))
                                                {
                                                    if (Convert.ToInt32(tabla.Rows[f]["INCLUIREXO"]) == 1)
                                                    {
                                                        detalle.exoneracion1_incluir = 1;

                                                        // A tipodocex of 8 is written as "99"; any other
                                                        // value gets a leading zero, so 3 becomes "03".
                                                        int dtipo = Convert.ToInt32(tabla.Rows[f]["tipodocex"]);
                                                        if (dtipo == 8)
                                                        {
                                                            detalle.exoneracion1_tipo_doc = "99";
                                                        }
                                                        else
                                                            detalle.exoneracion1_tipo_doc = "0" + Convert.ToString(tabla.Rows[f]["TIPODOCEX"]);


                                                        detalle.exoneracion1_numero_doc = Convert.ToString(tabla.Rows[f]["NUMDOC"]);
                                                        // The institution is the receiving company's name
                                                        // saved from the current header.
                                                        detalle.exoneracion1_institucion = nombreReceptor;

                                                        // FECHAEXO makes the same culture round trip as
                                                        // FECHACREA; a null value turns into an empty
                                                        // string, which fails to parse and triggers the
                                                        // catch.
                                                        string fechaexo = Convert.ToString(tabla.Rows[f]["FECHAEXO"], culture);
                                                        detalle.exoneracion1_fecha_doc = Convert.ToDateTime(fechaexo, culture);
                                                        detalle.exoneracion1_tarifa_exonerada = Convert.ToInt32(tabla.Rows[f]["EXONERAPOR"]);

                                                        // Example: a tax of 23.4 with EXONERAPOR 50 gives
                                                        // 11.7 exonerated and 11.7 left as impuesto_neto.
                                                        detalle.exoneracion1_monto_exoneracion = detalle.impuesto1_monto * (detalle.exoneracion1_tarifa_exonerada / 100);

                                                        detalle.impuesto_neto = detalle.impuesto1_monto - detalle.exoneracion1_monto_exoneracion;

                                                        // From now on every line in this call takes its
                                                        // total from impuesto_neto.
                                                        sinExoneracion = false;
                                                    }
                                                    else
                                                        detalle.exoneracion1_incluir = 0;
                                                }
                                                else
                                                    detalle.exoneracion1_incluir = 0;

                                            }
                                            catch
                                            {
                                                detalle.exoneracion1_incluir = 0;
                                            }


                                            // Example: subtotal 180 plus a net tax of 11.7 gives a
                                            // monto_total_linea of 191.7.
                                            if (sinExoneracion)
                                            {
                                                detalle.monto_total_linea = (detalle.subtotal + detalle.impuesto1_monto);
                                            }
                                            else
                                                detalle.monto_total_linea = (detalle.subtotal + detalle.impuesto_neto);

                                            // Looked up for every line by key; the header inserted
                                            // above must already be visible to this query.
                                            int idEn = baseDatos.obtenerIdEncabezado(detalle.clave);



                                            // Product code and exoneration document and
                                            // institution go in as MySqlParameters; everything
                                            // else is written into the text. tipo_transaccion is
                                            // fixed at '01'. The second tax and exoneration fields
                                            // are never set on this path, so null strings become
                                            // empty, decimals stay 0 and the date is DateTime's
                                            // default.
                                            string precon =
                                                 "INSERT INTO LINEA (`id_encabezado`, `clave`, `numero_linea`,`codigo_cabys`,`tipo_transaccion`, `tipo_cod_producto`,`codigo_producto`, `servicio`, `cantidad`, `unidad_medida`,`detalle`,`precio_unitario`, `monto_total`, `monto_descuento`, `naturaleza_descuento`,`subtotal`,`base_imponible`, `impuesto1_codigo`,impuesto1_codigo_tarifa, `impuesto1_tarifa`, `impuesto1_monto`, `exoneracion1_incluir`, `exoneracion1_tipo_doc`, `exoneracion1_numero_doc`, `exoneracion1_institucion`, `exoneracion1_fecha_doc`, `exoneracion1_monto_exoneracion`, `exoneracion1_tarifa_exonerada`, `impuesto2_codigo`,  `impuesto2_tarifa`, `impuesto2_monto`, `exoneracion2_incluir`, `exoneracion2_tipo_doc`, `exoneracion2_numero_doc`, `exoneracion2_institucion`, `exoneracion2_fecha_doc`, `exoneracion2_monto_exoneracion`, `exoneracion2_tarifa_exonerada`,`impuesto_neto`, `monto_total_linea`) VALUE ( '" + idEn + "','" + detalle.clave + "', '" + detalle.numero_linea + "', '" + detalle.codigo_cabys + "','01','" + detalle.tipo_cod_producto + "',@codigo_producto, '" + detalle.servicio + "', '" + detalle.cantidad + "', '" + detalle.unidad_medida + "', '" + detalle.detalle.Replace("'", "") + "', '" + detalle.precio_unitario + "','" + detalle.monto_total + "', '" + detalle.monto_descuento + "', '" + detalle.naturaleza_descuento + "', '" + detalle.subtotal + "', '" + detalle.base_imponible + "', '" + detalle.impuesto1_codigo + "',  '" + detalle.impuesto1_codigo_tarifa + "','" + detalle.impuesto1_tarifa + "', '" + detalle.impuesto1_monto + "', '" + detalle.exoneracion1_incluir + "', '" + detalle.exoneracion1_tipo_doc + "',@exoneracion1_numero_doc, @exoneracion1_institucion, '" + detalle.exoneracion1_fecha_doc + "', '" + detalle.exoneracion1_monto_exoneracion + "', '" + detalle.exoneracion1_tarifa_exonerada + "', '" + detalle.impuesto2_codigo + "', '" + detalle.impuesto2_tarifa + "', '" + detalle.impuesto2_monto + "', '" + detalle.exoneracion2_incluir + "', '" + detalle.exoneracion2_tipo_doc + "',@exoneracion2_numero_doc, @exoneracion2_institucion, '" + detalle.exoneracion2_fecha_doc + "', '" + detalle.exoneracion2_monto_exoneracion + "', '" + detalle.exoneracion2_tarifa_exonerada + "','" + detalle.impuesto_neto + "', '" + detalle.monto_total_linea + "')";

                                            if (enviar == true)
                                            {
                                                // The ?? "" turns null fields into empty strings, so
                                                // every parameter has a value.
                                                baseDatos.actualizarTablas(precon, new MySqlParameter("@codigo_producto", detalle.codigo_producto ?? ""),
                                                    new MySqlParameter("@exoneracion1_numero_doc", detalle.exoneracion1_numero_doc ?? ""), new MySqlParameter("@exoneracion1_institucion", detalle.exoneracion1_institucion ?? ""),
                                                    new MySqlParameter("@exoneracion2_numero_doc", detalle.exoneracion2_numero_doc ?? ""), new MySqlParameter("@exoneracion2_institucion", detalle.exoneracion2_institucion ?? ""));
                                            }
                                        }

                                    }
                                }

                                else
                                {
                                    // When the invoice has no detail lines, the header row and its
                                    // key are passed to registrarline instead.
                                    if (enviar == true)
                                    {
                                        baseDatos.registrarline(tabla, f, registro.clave);
                                    }
                                }


                                //registrando en la tabla si los registro se enviaron correctamente
                                baseDatos.modificarEstado("UPDATE TABLA350 SET TRIBUTA = 'TERMINADO' WHERE FACTURA = " + tabla.Rows[f]["FACTURA"] + " AND CODIGO = " + tabla.Rows[f]["CODIGO"]);
                            }
                            else
                            {
                                // The header with this key is already stored from an earlier run
                                // that stopped partway; only the missing lines are added here,
                                // then the row is marked.
                                detalle = new clsRegistroGS();



                                // Id of the existing header, which the stored-line count is based
                                // on.
                                int idEn = baseDatos.obtenerIdEncabezado(registro.clave);



                                // The number of the last stored line: a run that failed partway
                                // stored only the first lines, so those after it are inserted now.
                                int cantidatreg = baseDatos.validarRepetidosLineas(idEn);
                                lineaDetalle = baseDatos.obtenerDetalleFacturasCompra(factura, Convert.ToInt32(tabla.Rows[f]["codigo"]));

                                if (cantidatreg == 0 || cantidatreg < lineaDetalle.Rows.Count)
                                {

                                    //registrar detalle de la o las facturas
                                    if (lineaDetalle.Rows.Count > 0)
                                    {
                                        for (int d = 0; d <= lineaDetalle.Rows.Count - 1; d++)
                                        {
                                            detalle = new clsRegistroGS();
                                            // d + 1 > cantidatreg skips the lines already stored,
                                            // and the null-quantity rule still applies.
                                            if (!(lineaDetalle.Rows[d]["Cantidad"] is DBNull) && d + 1 > cantidatreg)
                                            {
                                                // Builds the line the same way as the first-insert
                                                // loop; any change to the discount, tax or
                                                // exoneration rules has to be made in both places so
                                                // resumed lines match.
                                                detalle.clave = registro.clave;
                                                detalle.numero_linea = d + 1;
                                                detalle.partida_arancelaria = "0";
                                                detalle.tipo_cod_producto = "01";
                                                detalle.codigo_producto = Convert.ToString(lineaDetalle.Rows[d]["CODIGO"]);
                                                detalle.servicio = 0;
                                                detalle.cantidad = Convert.ToDecimal(lineaDetalle.Rows[d]["CANTIDAD"]);
                                                detalle.unidad_medida = "Unid";
                                                detalle.detalle = Convert.ToString(lineaDetalle.Rows[d]["ARTICULO"]);
                                                detalle.precio_unitario = Convert.ToDecimal(lineaDetalle.Rows[d]["PCOSTO"]);
                                                detalle.codigo_cabys = Convert.ToString(lineaDetalle.Rows[d]["CABYS"]);
                                                detalle.monto_total = detalle.cantidad * detalle.precio_unitario;

                                                if (lineaDetalle.Rows[d]["DESCUENTO"] is DBNull)
                                                {
                                                    detalle.monto_descuento = 0;
                                                }
                                                else
                                                {
                                                    if (Convert.ToDecimal(lineaDetalle.Rows[d]["DESCUENTO"]) <= 0)
                                                        detalle.monto_descuento = 0;
                                                    else
                                                    {
                                                        // Same discount rule as the first loop: the gross
                                                        // amount minus DESCUENTO, truncated to five
                                                        // decimals.
                                                        detalle.monto_descuento = detalle.monto_total - Convert.ToDecimal(lineaDetalle.Rows[d]["DESCUENTO"]);
                                                        detalle.monto_descuento = Truncate(detalle.monto_descuento, 5);
                                                    }
                                                }

                                                if (detalle.monto_descuento > 0)
                                                {
                                                    detalle.naturaleza_descuento = "Descuento Comercial";
                                                    detalle.codigo_descuento = "07";
                                                }
                                                else
                                                {
                                                    detalle.naturaleza_descuento = "";
                                                    detalle.codigo_descuento = "";
                                                }

                                                detalle.subtotal = detalle.monto_total - detalle.monto_descuento;

                                                if (Convert.ToString(lineaDetalle.Rows[d]["CODIMPU"]).Length > 1)
                                                    detalle.impuesto1_codigo = Convert.ToString(lineaDetalle.Rows[d]["CODIMPU"]);
                                                else
                                                    detalle.impuesto1_codigo = "0" + Convert.ToString(lineaDetalle.Rows[d]["CODIMPU"]);

                                                if (Convert.ToString(lineaDetalle.Rows[d]["TARIFA"]).Length > 1)
                                                    detalle.impuesto1_codigo_tarifa = Convert.ToString(lineaDetalle.Rows[d]["TARIFA"]);
                                                else
                                                    detalle.impuesto1_codigo_tarifa = "0" + Convert.ToString(lineaDetalle.Rows[d]["TARIFA"]);

                                                try
                                                {
                                                    if (Convert.ToInt32(lineaDetalle.Rows[d]["base"]) > 0)
                                                    {
                                                        // Same base rule: a positive percentage scales the
                                                        // subtotal, a conversion failure uses the whole
                                                        // subtotal.
                                                        detalle.base_imponible = detalle.subtotal * (Convert.ToDecimal(lineaDetalle.Rows[d]["base"]) / 100);
                                                    }
                                                }
                                                catch
                                                {
                                                    detalle.base_imponible = detalle.subtotal;
                                                }

                                                detalle.impuesto1_tarifa = Convert.ToDecimal(lineaDetalle.Rows[d]["IMPUESTO"]);
                                                if (detalle.impuesto1_tarifa > 0)
                                                {
                                                    if (detalle.impuesto1_codigo != "07")
                                                    {
                                                        // Same tax rule: code "07" uses base_imponible,
                                                        // every other code uses subtotal.
                                                        detalle.impuesto1_monto = (detalle.impuesto1_tarifa / 100) * detalle.subtotal;
                                                    }
                                                    else
                                                        detalle.impuesto1_monto = (detalle.impuesto1_tarifa / 100) * detalle.base_imponible;

                                                    detalle.impuesto1_monto = Truncate(detalle.impuesto1_monto, 5);
                                                }
                                                else
                                                    detalle.impuesto1_monto = 0;
                                                detalle.impuesto_neto = detalle.impuesto1_monto;


                                                try
                                                {
                                                    if (!(tabla.Rows[f]["INCLUIREXO"] is DBNull))
                                                    {
                                                        if (Convert.ToInt32(tabla.Rows[f]["INCLUIREXO"]) == 1)
                                                        {
                                                            detalle.exoneracion1_incluir = 1;

                                                            int dtipo = Convert.ToInt32(tabla.Rows[f]["tipodocex"]);
                                                            if (dtipo == 8)
                                                            {
                                                                detalle.exoneracion1_tipo_doc = "99";
                                                            }
                                                            else
                                                                detalle.exoneracion1_tipo_doc = "0" + Convert.ToString(tabla.Rows[f]["TIPODOCEX"]);


                                                            detalle.exoneracion1_numero_doc = Convert.ToString(tabla.Rows[f]["NUMDOC"]);
                                                            detalle.exoneracion1_institucion = nombreReceptor;

                                                            string fechaexo = Convert.ToString(tabla.Rows[f]["FECHAEXO"], culture);
                                                            detalle.exoneracion1_fecha_doc = Convert.ToDateTime(fechaexo, culture);
                                                            detalle.exoneracion1_tarifa_exonerada = Convert.ToInt32(tabla.Rows[f]["EXONERAPOR"]);

                                                            // Same exoneration amount: the tax times the
                                                            // percentage divided by 100.
                                                            detalle.exoneracion1_monto_exoneracion = detalle.impuesto1_monto * (detalle.exoneracion1_tarifa_exonerada / 100);

                                                            detalle.impuesto_neto = detalle.impuesto1_monto - detalle.exoneracion1_monto_exoneracion;

                                                            sinExoneracion = false;
                                                        }
                                                        else
                                                            detalle.exoneracion1_incluir = 0;
                                                    }
                                                    else
                                                        detalle.exoneracion1_incluir = 0;

                                                }
                                                catch
                                                {
                                                    detalle.exoneracion1_incluir = 0;
                                                }


                                                if (sinExoneracion)
                                                {
                                                    detalle.monto_total_linea = (detalle.subtotal + detalle.impuesto1_monto);
                                                }
                                                else
                                                    detalle.monto_total_linea = (detalle.subtotal + detalle.impuesto_neto);

                                                // Unlike the first loop, this path sets the second
                                                // tax and exoneration fields to explicit empty or
                                                // zero values. It also stores the line's NOMBRE as
                                                // exoneracion2_institucion.
                                                detalle.impuesto2_codigo = "";
                                                detalle.impuesto2_tarifa = 0;
                                                detalle.impuesto2_monto = 0;
                                                detalle.exoneracion2_incluir = 0;
                                                detalle.exoneracion2_numero_doc = "";
                                                detalle.exoneracion2_institucion = Convert.ToString(lineaDetalle.Rows[d]["NOMBRE"]);
                                                detalle.exoneracion2_monto_exoneracion = 0;
                                                detalle.exoneracion2_tarifa_exonerada = 0;


                                                // Same lookup as idEn above; the header already
                                                // exists on this path.
                                                int idEn2 = baseDatos.obtenerIdEncabezado(detalle.clave);


                                                // Same LINEA insert text as the first loop, linked
                                                // through idEn2.
                                                string precon =
                                                     "INSERT INTO LINEA (`id_encabezado`, `clave`, `numero_linea`,`codigo_cabys`,`tipo_transaccion`, `tipo_cod_producto`,`codigo_producto`, `servicio`, `cantidad`, `unidad_medida`,`detalle`,`precio_unitario`, `monto_total`, `monto_descuento`, `naturaleza_descuento`,`subtotal`,`base_imponible`, `impuesto1_codigo`,impuesto1_codigo_tarifa, `impuesto1_tarifa`, `impuesto1_monto`, `exoneracion1_incluir`, `exoneracion1_tipo_doc`, `exoneracion1_numero_doc`, `exoneracion1_institucion`, `exoneracion1_fecha_doc`, `exoneracion1_monto_exoneracion`, `exoneracion1_tarifa_exonerada`, `impuesto2_codigo`,  `impuesto2_tarifa`, `impuesto2_monto`, `exoneracion2_incluir`, `exoneracion2_tipo_doc`, `exoneracion2_numero_doc`, `exoneracion2_institucion`, `exoneracion2_fecha_doc`, `exoneracion2_monto_exoneracion`, `exoneracion2_tarifa_exonerada`,`impuesto_neto`, `monto_total_linea`) VALUE ( '" + idEn2 + "','" + detalle.clave + "', '" + detalle.numero_linea + "', '" + detalle.codigo_cabys + "','01','" + detalle.tipo_cod_producto + "',@codigo_producto, '" + detalle.servicio + "', '" + detalle.cantidad + "', '" + detalle.unidad_medida + "', '" + detalle.detalle.Replace("'", "") + "', '" + detalle.precio_unitario + "','" + detalle.monto_total + "', '" + detalle.monto_descuento + "', '" + detalle.naturaleza_descuento + "', '" + detalle.subtotal + "', '" + detalle.base_imponible + "', '" + detalle.impuesto1_codigo + "',  '" + detalle.impuesto1_codigo_tarifa + "','" + detalle.impuesto1_tarifa + "', '" + detalle.impuesto1_monto + "', '" + detalle.exoneracion1_incluir + "', '" + detalle.exoneracion1_tipo_doc + "',@exoneracion1_numero_doc, @exoneracion1_institucion, '" + detalle.exoneracion1_fecha_doc + "', '" + detalle.exoneracion1_monto_exoneracion + "', '" + detalle.exoneracion1_tarifa_exonerada + "', '" + detalle.impuesto2_codigo + "', '" + detalle.impuesto2_tarifa + "', '" + detalle.impuesto2_monto + "', '" + detalle.exoneracion2_incluir + "', '" + detalle.exoneracion2_tipo_doc + "',@exoneracion2_numero_doc, @exoneracion2_institucion, '" + detalle.exoneracion2_fecha_doc + "', '" + detalle.exoneracion2_monto_exoneracion + "', '" + detalle.exoneracion2_tarifa_exonerada + "','" + detalle.impuesto_neto + "', '" + detalle.monto_total_linea + "')";

                                                if (enviar == true)
                                                {
                                                    baseDatos.actualizarTablas(precon, new MySqlParameter("@codigo_producto", detalle.codigo_producto ?? ""),
                                                        new MySqlParameter("@exoneracion1_numero_doc", detalle.exoneracion1_numero_doc ?? ""), new MySqlParameter("@exoneracion1_institucion", detalle.exoneracion1_institucion ?? ""),
                                                        new MySqlParameter("@exoneracion2_numero_doc", detalle.exoneracion2_numero_doc ?? ""), new MySqlParameter("@exoneracion2_institucion", detalle.exoneracion2_institucion ?? ""));
                                                }
                                            }

                                        }
                                    }

                                    else
                                    {
                                        // An invoice without detail lines on the resume path is
                                        // also handed to registrarline with its key.
                                        if (enviar == true)
                                        {
                                            baseDatos.registrarline(tabla, f, registro.clave);
                                        }
                                    }


                                    //registrando en la tabla si los registro se enviaron correctamente
                                    baseDatos.modificarEstado("UPDATE TABLA350 SET TRIBUTA = 'TERMINADO' WHERE FACTURA = " + tabla.Rows[f]["FACTURA"] + " AND CODIGO = " + tabla.Rows[f]["CODIGO"]);
                                }
                                else
                                {
                                    // Every line is already stored, so the row is only marked
                                    // TERMINADO and no longer selected.
                                    baseDatos.modificarEstado("UPDATE TABLA350 SET TRIBUTA = 'TERMINADO' WHERE FACTURA = " + tabla.Rows[f]["FACTURA"] + " AND CODIGO = " + tabla.Rows[f]["CODIGO"]);
                                }


                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The row stays TRIBUTA null, so the next query selects it again. A header or
                    // lines already inserted before the error remain, and the repeat check then
                    // resumes from them. The log gets the invoice number, message and stack trace,
                    // and the loop continues with the next row.
                    string dfactura = Convert.ToString(tabla.Rows[f]["FACTURA"]);
                    clsDataBase Base = new clsDataBase();
                    Base.RegistrarError("Numero de Factura: " + dfactura + ", " + "Error ocurrido dentro de la clase clsRegistroGS: " + System.Environment.NewLine + ex.Message + ", " + "StackTrace:  " + ex.StackTrace);
                }


            }
        }
    }
}
