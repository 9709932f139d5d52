/*
 * Reads pending sales documents from TABLA250 and turns each one into an electronic-document
 * header row in the encabezado table and detail rows in the LINEA table.
 * ObtenerEncabezadosPendientesGS selects the pending rows and passes them to LlenarLista.
 * LlenarLista builds one clsRegistroGS per document as the header and a new clsRegistroGS per
 * detail row, filling them from the source row, the issuer data, the customer lookup, the
 * referenced invoice for notes and, for exonerations, a lookup through Welravel.ConsultasAPI. The
 * INSERT text is built by string concatenation, with EscaparSql escaping the string values, and
 * each document that completes is marked TERMINADO so later calls skip it. A header already stored
 * under the same key only gets the lines it lacks, and a failure on one row is logged before the
 * loop moves on.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace EnvioWebService
{
    /// <summary>
    /// One class serves both as the worker that reads and writes the data and as the record type.
    /// LlenarLista creates one instance per document to hold header values and a new instance per
    /// detail row to hold line values. Each property therefore belongs to the header group or the
    /// line group, and on any given instance only the group in use is filled.
    /// </summary>
    class clsRegistroGS
    {
        /// <summary>
        /// Every instance creates its own clsDataBase through this initializer, including the
        /// header and line records built inside LlenarLista. Only the instance that runs
        /// LlenarLista uses it to query, insert and update.
        /// </summary>
        clsDataBase baseDatos = new clsDataBase();
        /// <summary>
        /// Holds the result of the latest referenced-document lookup for a debit or credit note. It
        /// is assigned just before it is read in the same row, so a value left from an earlier row
        /// is never read for a later one.
        /// </summary>
        private DataTable infoReferenciaDoc;

        // Propiedades

        public int id { get; set; }

        /// <summary>
        /// The properties from usuario through otros hold header values, and those from
        /// numero_linea on hold line values. Strings that are never assigned reach the INSERT as
        /// empty text through EscaparSql, and numbers and dates that are never assigned go in as
        /// their defaults.
        /// </summary>
        public string usuario { get; set; }

        public string password { get; set; }

        /// <summary>
        /// Document key, built in LlenarLista from these parts in order: '506', six date digits
        /// (ddMMyy), the issuer CEDULA padded to 12 digits, the consecutive number, '1' and
        /// '99999999'. Each LINEA row is tied to its header through this key, and the key is also
        /// how an already stored header is detected.
        /// </summary>
        public string clave { get; set; }

        public string proveedor_sistemas { get; set; }

        public string codigo_actividad_emisor { get; set; }

        public string tipo_documento { get; set; }

        public DateTime fecha { get; set; }

        /// <summary>
        /// Consecutive number, made of SUCURSAL, '00001', the two-digit document type and the
        /// document number padded to 10 digits. The encabezado INSERT writes this value into the
        /// consecutivo_completo column.
        /// </summary>
        public string consecutivo_incompleto { get; set; }

        public string consecutivo_completo { get; set; }

        public string emisor_nombre { get; set; }

        public string emisor_nom_comercial { get; set; }

        public string emisor_tipo { get; set; }

        public string emisor_identificacion { get; set; }

        public string emisor_provincia { get; set; }

        public string emisor_canton { get; set; }

        public string emisor_distrito { get; set; }

        public string emisor_direccion { get; set; }

        public string emisor_telefono { get; set; }

        public string emisor_email1 { get; set; }

        /// <summary>
        /// Set to 1 when customer data is sent and 0 otherwise. It comes from the customer lookup,
        /// and it is also 1 for a cash customer.
        /// </summary>
        public int receptor_incluir { get; set; }

        public string codigo_actividad_receptor { get; set; }

        public string receptor_nombre { get; set; }

        public string receptor_nom_comercial { get; set; }

        public string receptor_tipo { get; set; }

        public string receptor_identificacion { get; set; }

        public string correos_adicionales { get; set; }

        /// <summary>
        /// Set to 1 only when the customer row has a DIRECCION1 value. In that case province,
        /// canton and district take fixed codes and the address text comes from DIRECCION1.
        /// </summary>
        public int receptor_ubicacion_incluir { get; set; }

        public string receptor_provincia { get; set; }

        public string receptor_canton { get; set; }

        public string receptor_distrito { get; set; }

        public string receptor_direccion { get; set; }

        public string receptor_telefono { get; set; }

        public string receptor_email { get; set; }

        public string condicion_venta { get; set; }

        public int plazo_credito { get; set; }

        /// <summary>
        /// Payment slots 1 to 4 are filled in order by LlenarLista. A slot that is not needed keeps
        /// a null code and a zero total, which the INSERT sends as '' and 0.
        /// </summary>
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

        public string moneda { get; set; }

        public decimal tipo_cambio { get; set; }

        public string ref_tipo_doc { get; set; }

        public string ref_clave { get; set; }

        public DateTime ref_fecha { get; set; }

        public string ref_codigo { get; set; }

        public string ref_razon { get; set; }

        public string otros { get; set; }

        public string xml { get; set; }

        public string estado_envio { get; set; }

        public string mensaje_envio { get; set; }

        public string estado_hacienda { get; set; }

        public string mensaje_hacienda { get; set; }

        /// <summary>
        /// Position j + 1 among the detail rows. A detail row that is skipped for a null Cantidad
        /// still uses up its number, so the numbering can have gaps.
        /// </summary>
        public int numero_linea { get; set; }

        public string partida_arancelaria { get; set; }

        public string codigo_cabys { get; set; }

        public string tipo_cod_producto { get; set; }

        public string codigo_producto { get; set; }

        /// <summary>
        /// Set to 1 when the detail row's FAMILIA is 98 and to 0 otherwise. The same test chooses
        /// the unit 'Sp' instead of 'Unid'.
        /// </summary>
        public int servicio { get; set; }

        public decimal cantidad { get; set; }

        public string unidad_medida { get; set; }

        public string detalle { get; set; }

        public decimal precio_unitario { get; set; }

        public decimal monto_total { get; set; }

        public string codigo_descuento { get; set; }

        public decimal monto_descuento { get; set; }

        public string naturaleza_descuento { get; set; }

        /// <summary>
        /// monto_total minus monto_descuento.
        /// </summary>
        public decimal subtotal { get; set; }

        /// <summary>
        /// The part of subtotal that is taxed. It is subtotal × base / 100 when the detail column
        /// base is above zero, and the whole subtotal when reading base throws.
        /// </summary>
        public decimal base_imponible { get; set; }

        public string impuesto1_codigo { get; set; }

        public string impuesto1_codigo_tarifa { get; set; }

        public decimal impuesto1_tarifa { get; set; }

        public decimal impuesto1_monto { get; set; }

        public int exoneracion1_incluir { get; set; }

        public string exoneracion1_tipo_doc { get; set; }

        public string exoneracion1_tipo_doc_otro { get; set; }

        public int exoneracion1_articulo { get; set; }

        public int exoneracion1_inciso { get; set; }

        public string exoneracion1_institucion_otros { get; set; }

        public string exoneracion1_numero_doc { get; set; }

        public string exoneracion1_institucion { get; set; }

        public DateTime exoneracion1_fecha_doc { get; set; }

        public decimal exoneracion1_monto_exoneracion { get; set; }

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

        public int exoneracion2_tarifa_exonerada { get; set; }

        /// <summary>
        /// Equal to impuesto1_monto, except on an exonerated line, where
        /// exoneracion1_monto_exoneracion is subtracted from it.
        /// </summary>
        public decimal impuesto_neto { get; set; }

        /// <summary>
        /// Rounded to two decimals. It is subtotal plus either impuesto1_monto or impuesto_neto,
        /// depending on conTributacion.
        /// </summary>
        public decimal monto_total_linea { get; set; }

        public string registro_medicamento { get; set; }

        public string forma_farmaceutica { get; set; }

        //solo para GS
        public void ObtenerEncabezadosPendientesGS()
        {
            // Selects rows that have no TRIBUTA mark and were created on or after a fixed cutoff,
            // oldest first. Processed rows get TRIBUTA = 'TERMINADO', so repeated calls pick up
            // only what is still pending. The oldest-first order matters because LlenarLista can
            // stop early at its row or time limit, and the documents it leaves are always the
            // newer ones.
            string query = "SELECT * FROM TABLA250 WHERE TRIBUTA IS NULL AND FECHACREA >= #11/01/2025# ORDER BY fechacrea ASC";
            // The whole pending set is loaded into memory before any row is processed, so rows
            // marked during this batch are not read again until the next call.
            DataTable infoLog = baseDatos.ObtenerConjuntoGS(query);

            // With no pending rows LlenarLista is not called, and the issuer lookup it starts with
            // is skipped as well.
            if (infoLog.Rows.Count > 0)
            {
                LlenarLista(infoLog);
            }

        }

        /// <summary>
        /// Left-pads numero with zeros to numFor characters. The loop runs numFor − numero.Length
        /// times, so llenarEspacioCeros(10, "42") gives "0000000042". A number that is already
        /// numFor characters or longer gets no zeros and is not shortened, and a null numero throws
        /// when its Length is read.
        /// </summary>
        public string llenarEspacioCeros(int numFor, string numero)
        {

            int numLen;
            string info = "";

            numLen = numero.Length;

            for (int n = 0; n <= numFor - numLen - 1; n++)
            {
                info += "0";
            }

            info += numero;
            return info;

        }

        /// <summary>
        /// Escapes quotes and other special characters with MySqlHelper.EscapeString so the value
        /// can sit inside a single-quoted SQL literal. A null value is turned into an empty string
        /// first, which lets header and line fields that were never assigned go into the INSERT as
        /// ''.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return MySqlHelper.EscapeString(valor ?? "");
        }

        /// <summary>
        /// Cuts value to at most length decimal places without rounding. For example, 12.3456789
        /// with length 5 gives 12.34567, and 1.25 with length 5 stays 1.25. The text of value is
        /// written with a '.' whatever the machine's culture; a whole number is returned as it is.
        /// </summary>
        private decimal Truncate(decimal value, int length)
        {
            // Splitting the invariant text at '.' gives the whole part and, if there is one, the
            // string of fractional digits. A value with scale 0, such as 3M, has no '.' and is
            // returned at once.
            string[] decimales = value.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.');
            if (decimales.Length < 2)
                return value;

            // Keeps exactly length fractional digits by cutting the text, so the result never
            // rounds up. For example, 1.2357345 with length 5 becomes 1.23573. A negative value
            // keeps its minus sign in decimales[0].
            if (decimales[1].Length >= length)
            {
                return Convert.ToDecimal(decimales[0] + "." + decimales[1].Substring(0, length), System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // With fewer than length digits the same digits are put back together, so the
                // value comes back with its scale unchanged; for example, 0.400 stays 0.400.
                return Convert.ToDecimal(decimales[0] + "." + decimales[1].Substring(0, decimales[1].Length), System.Globalization.CultureInfo.InvariantCulture);
            }

        }

        /// <summary>
        /// Walks the rows from the top, one document per row, until it runs out of rows, reaches
        /// Welravel.VariableGlobales.LimiteDBF rows or has run for more than a minute. For each row
        /// that has a FACTURA and an empty TRIBUTA, it builds the header and checks whether the key
        /// is already stored. It then inserts the header with all its lines, or only the missing
        /// lines, and finally marks the row TERMINADO. An exception on a row is logged and the next
        /// row is tried.
        /// </summary>
        private void LlenarLista(DataTable tabla)
        {
            DataTable receptor;
            DataTable infoFacturaDetalle;
            // Issuer data is read once for the whole batch, and only its first row is used, for
            // the key, the consecutive number and the emisor fields. An empty result makes Rows[0]
            // throw inside the per-row try, so every row that reaches the header would then be
            // logged as an error.
            DataTable infoEmisor = baseDatos.infoEmisor();
            clsRegistroGS clinea;
            clsRegistroGS clineaDetalle;
            // Number of the current document, used to fetch its detail rows: FACTURA for types 01
            // and 04, and NUMNOTA for notes. It is declared outside the loop and set again for
            // each document that is built.
            int numFactura = 0;
            // Starts true and is set to false when a line gets an exoneration. It decides which
            // tax value goes into monto_total_linea.
            bool conTributacion = true;
            // Start time of the batch. It is compared with DateTime.Now before each row to stop
            // the batch after one minute.
            DateTime hoy = DateTime.Now;
            for (int i = 0; i <= (tabla.Rows.Count - 1); i++)
            {
                try
                {
                    // Returning here stops the whole batch, not just this row, once the index
                    // reaches LimiteDBF. At most LimiteDBF rows (indices 0 to LimiteDBF − 1) are
                    // looked at per call, and a limit of 0 processes nothing. The rows left over
                    // stay pending for a later call.
                    if (i == Welravel.VariableGlobales.LimiteDBF)
                    {
                        return;
                    }

                    // Ends the batch once more than one minute has passed since hoy. The check
                    // runs before each row, so a row already started is not cut short by this
                    // limit. The remaining rows keep an empty TRIBUTA and are selected again on
                    // the next call.
                    if ((DateTime.Now.Subtract(hoy).TotalMinutes) > 1)
                    {

                        return;
                    }


                    // A row without a document number is skipped and left unmarked.
                    if (string.IsNullOrEmpty(Convert.ToString(tabla.Rows[i]["Factura"])))
                    {
                        continue;
                    }

                    // Cleared only when a debit or credit note's referenced invoice is not found.
                    // In that case neither the header nor its lines are inserted, but the row is
                    // still marked TERMINADO at the end, so the note is not tried again.
                    bool incluirNC1_2025 = true;
                    // Rows from ObtenerEncabezadosPendientesGS already have a null TRIBUTA, and
                    // Convert.ToString turns DBNull into an empty string. The test below therefore
                    // lets those rows through and skips any row whose TRIBUTA holds text.
                    string consecutivo_doc = Convert.ToString(tabla.Rows[i]["TRIBUTA"]);
                    string letras = "";
                    // Parsed with the thread culture and used only for the six date digits of the
                    // key.
                    DateTime fechaCreacion = Convert.ToDateTime(tabla.Rows[i]["Fechacrea"]);

                    //VARIABLES GLOBALES

                    letras = letras + fechaCreacion.ToString("dd");
                    letras = letras + fechaCreacion.ToString("MM");
                    // letras ends up as the day, the month and the two-digit year. For example,
                    // day 7 of month 2 gives '0702' followed by the last two digits of the year.
                    letras = letras + fechaCreacion.ToString("yy");

                    // Everything below, including the inserts and the TERMINADO update, runs only
                    // for a row that is still unmarked.
                    if (consecutivo_doc.Equals(""))
                    {

                        //CLASE ENCABEZADO

                        clinea = new clsRegistroGS();

                        // Fixed login values and the system-provider code are copied into every
                        // header and reach the database through the encabezado INSERT.
                        clinea.usuario = "usuario@proveedor.example";
                        clinea.password = "<password>";
                        clinea.proveedor_sistemas = "0000000000";
                        // '506' starts the key, followed by the six date digits and the issuer
                        // CEDULA padded to 12 digits; for example, CEDULA '123456789' adds
                        // '000123456789'. The consecutive number and the last nine characters are
                        // appended further down.
                        clinea.clave = "506";
                        clinea.clave = clinea.clave + letras;
                        clinea.clave = clinea.clave + llenarEspacioCeros(12, Convert.ToString(infoEmisor.Rows[0]["CEDULA"]));

                        clinea.codigo_actividad_emisor = Convert.ToString(infoEmisor.Rows[0]["ACTIVIDAD"]);

                        // A five-digit activity code gets a leading zero to make six digits, so
                        // '52101' becomes '052101'. Codes of any other length are kept as they
                        // are.
                        if (clinea.codigo_actividad_emisor.Length == 5)
                        {
                            clinea.codigo_actividad_emisor = "0" + clinea.codigo_actividad_emisor;
                        }


                        // Maps the source series to the document type: CON and CRE give '01', NDE
                        // gives '02', NCC, NCR and NCT give '03', and TIQ gives '04'. A series not
                        // listed leaves tipo_documento null. The consecutive number then gets no
                        // type digits, and the number is taken from NUMNOTA.
                        switch (Convert.ToString(tabla.Rows[i]["SERIE"]))
                        {
                            case "CON":
                                clinea.tipo_documento = "01";
                                break;
                            case "CRE":
                                clinea.tipo_documento = "01";
                                break;
                            case "NDE":
                                clinea.tipo_documento = "02";
                                break;
                            case "NCC":
                                clinea.tipo_documento = "03";
                                break;
                            case "NCR":
                                clinea.tipo_documento = "03";
                                break;
                            case "TIQ":
                                clinea.tipo_documento = "04";
                                break;
                            case "NCT":
                                clinea.tipo_documento = "03";
                                break;

                        }







                        // Source dates are written and parsed with the hu-HU culture's date format,
                        // not the thread culture, so the parse does not change with the machine's
                        // regional settings.
                        System.Globalization.CultureInfo MyCultureInfo = new System.Globalization.CultureInfo("hu-HU");

                        // FECHACREA is turned into text and parsed back in the same culture, which
                        // gives a DateTime whatever the column's type. The time read from HORA is
                        // then added to it.
                        string infoFecha = Convert.ToString(tabla.Rows[i]["FECHACREA"], MyCultureInfo);
                        DateTime fecha = Convert.ToDateTime(infoFecha, MyCultureInfo);

                        // HORA is read by position as two-digit hours, minutes and seconds at
                        // offsets 0, 3 and 6, so '14:35:20' adds 14 h 35 min 20 s. A value shorter
                        // than eight characters makes Substring throw, and the outer catch logs
                        // the row.
                        if (!(tabla.Rows[i]["HORA"] is DBNull))
                        {
                            var Hora = Convert.ToString(tabla.Rows[i]["HORA"]);
                            var horaA = Hora.Substring(0, 2);//HORA
                            var Minutos = Hora.Substring(3, 2);//MINUTOS
                            var Segundos = Hora.Substring(6, 2);//SEGUNDOS

                            fecha = fecha.AddHours(Convert.ToInt32(horaA));
                            fecha = fecha.AddMinutes(Convert.ToInt32(Minutos));
                            fecha = fecha.AddSeconds(Convert.ToInt32(Segundos));
                        }

                        clinea.fecha = fecha;
                        // consecutivo_incompleto starts null, and adding a string to null yields
                        // just that string, so this first step gives SUCURSAL alone.
                        clinea.consecutivo_incompleto = clinea.consecutivo_incompleto + Convert.ToString(infoEmisor.Rows[0]["SUCURSAL"]);
                        clinea.consecutivo_incompleto = clinea.consecutivo_incompleto + "00001";
                        // The type digits follow the fixed '00001'. For example, SUCURSAL '001',
                        // type '01' and number 42 give '00100001010000000042'.
                        clinea.consecutivo_incompleto = clinea.consecutivo_incompleto + clinea.tipo_documento;


                        //SEGUN EL DOCUMENTO DBF FACTURA O NOTAS
                        if (clinea.tipo_documento == "01" || clinea.tipo_documento == "04")
                        {

                            // Invoices and tickets are numbered by FACTURA. The same value, read
                            // as an integer, later selects the detail rows.
                            clinea.consecutivo_incompleto = clinea.consecutivo_incompleto + llenarEspacioCeros(10, Convert.ToString(tabla.Rows[i]["FACTURA"]));
                            numFactura = Convert.ToInt32(tabla.Rows[i]["FACTURA"]);

                        }
                        else
                        {

                            // Notes are numbered by NUMNOTA instead. A value that is not numeric
                            // makes Convert.ToInt32 throw, and the row is logged without being
                            // marked.
                            clinea.consecutivo_incompleto = clinea.consecutivo_incompleto + llenarEspacioCeros(10, Convert.ToString(tabla.Rows[i]["NUMNOTA"]));
                            numFactura = Convert.ToInt32(tabla.Rows[i]["NUMNOTA"]);

                        }

                        // Completes the key with the consecutive number, '1' and '99999999'. With
                        // a three-character SUCURSAL and a CEDULA of at most 12 digits the parts
                        // measure 3 + 6 + 12 + 20 + 1 + 8, so the key is 50 characters long.
                        clinea.clave = clinea.clave + clinea.consecutivo_incompleto;
                        clinea.clave = clinea.clave + "1"; //1
                        clinea.clave = clinea.clave + "99999999"; //situacion del calvedo// 8 digitos

                        // Issuer fields come from the first row of infoEmisor. Convert.ToString
                        // returns an empty string for DBNull, so the Replace calls in the INSERT
                        // never meet a null here.
                        clinea.emisor_nombre = Convert.ToString(infoEmisor.Rows[0]["NOMBRE"]);
                        clinea.emisor_nom_comercial = Convert.ToString(infoEmisor.Rows[0]["COMERCIALN"]);
                        clinea.emisor_tipo = Convert.ToString(infoEmisor.Rows[0]["TIPO"]);
                        clinea.emisor_identificacion = Convert.ToString(infoEmisor.Rows[0]["CEDULA"]);
                        clinea.emisor_provincia = Convert.ToString(infoEmisor.Rows[0]["PROVIN"]);
                        clinea.emisor_canton = Convert.ToString(infoEmisor.Rows[0]["CANTON"]);
                        clinea.emisor_distrito = Convert.ToString(infoEmisor.Rows[0]["DISTRITO"]);
                        clinea.emisor_direccion = Convert.ToString(infoEmisor.Rows[0]["DIRECCION"]);
                        clinea.emisor_telefono = Convert.ToString(infoEmisor.Rows[0]["TEL"]);
                        clinea.emisor_email1 = Convert.ToString(infoEmisor.Rows[0]["CORREO"]);

                        // Defaults for a header without customer data. They matter because the
                        // INSERT calls Replace on receptor_nombre, correos_adicionales,
                        // receptor_direccion, receptor_telefono and receptor_email, and Replace
                        // would throw on null when the lookup below finds no customer.
                        clinea.receptor_incluir = 0;
                        clinea.receptor_nombre = "";
                        clinea.receptor_nom_comercial = "";
                        clinea.receptor_identificacion = "";
                        clinea.receptor_tipo = "";
                        clinea.correos_adicionales = "";
                        clinea.receptor_telefono = "";
                        clinea.receptor_ubicacion_incluir = 0;
                        clinea.receptor_provincia = "";
                        clinea.receptor_canton = "";
                        clinea.receptor_distrito = "";
                        clinea.receptor_direccion = "";
                        clinea.receptor_email = "";

                        //debido a solo usar codigo xnfincli para GS
                        int cliCode = Convert.ToInt32(tabla.Rows[i]["CODIGO"]);

                        // Codes above zero other than 999 are looked up as registered customers,
                        // while 0, negative codes and 999 take the cash-customer branch below. A
                        // CODIGO that is not numeric throws, and the row is logged.
                        if (cliCode > 0 && cliCode != 999)
                        {
                            // Only the first row of the customer result is used.
                            receptor = baseDatos.infoReceptor(cliCode);

                            if (receptor.Rows.Count > 0)  //if para verificar que si hay resultado de la consulta
                            {

                                clinea.receptor_incluir = 1;
                                clinea.receptor_nombre = Convert.ToString(receptor.Rows[0]["RAZON"]);
                                clinea.receptor_nom_comercial = Convert.ToString(receptor.Rows[0]["NOMBRE"]);

                                clinea.receptor_identificacion = Convert.ToString(receptor.Rows[0]["CEDULA"]);

                                if (!(clinea.receptor_identificacion == null))
                                {
                                    // The customer's TIPOCED gets a leading zero, so '1' becomes
                                    // '01'.
                                    clinea.receptor_tipo = "0" + Convert.ToString(receptor.Rows[0]["TIPOCED"]);
                                }
                                else clinea.receptor_tipo = "00";

                                // EMAIL fills the main address and also starts the list of extra
                                // addresses.
                                clinea.correos_adicionales = Convert.ToString(receptor.Rows[0]["EMAIL"]);
                                clinea.receptor_email = Convert.ToString(receptor.Rows[0]["EMAIL"]);

                                try
                                {
                                    // EMAIL2 is appended after a ';', so 'a@x' and 'b@y' give
                                    // 'a@x;b@y'. When EMAIL2 is DBNull the list ends in a bare
                                    // ';'. When the column is missing the indexer throws, and the
                                    // list stays as EMAIL alone.
                                    clinea.correos_adicionales = clinea.correos_adicionales + ";" + Convert.ToString(receptor.Rows[0]["EMAIL2"]);
                                }
                                catch
                                {
                                    clinea.correos_adicionales = clinea.correos_adicionales;
                                }

                                try
                                {
                                    // A missing ACTIVIDAD column gives an empty activity code
                                    // instead of failing the row. The padding check below then
                                    // finds length 0 and leaves the code empty.
                                    clinea.codigo_actividad_receptor = Convert.ToString(receptor.Rows[0]["ACTIVIDAD"]);
                                }
                                catch
                                {
                                    clinea.codigo_actividad_receptor = "";
                                }


                                // Same five-to-six-digit padding as for the issuer activity code.
                                if (clinea.codigo_actividad_receptor.Length == 5)
                                {
                                    clinea.codigo_actividad_receptor = "0" + clinea.codigo_actividad_receptor;
                                }

                                clinea.receptor_telefono = Convert.ToString(receptor.Rows[0]["TELEFONO"]);


                                // Only an address in DIRECCION1 turns on the location block.
                                // Province '1', canton '01' and district '01' are fixed, and the
                                // address text is taken from DIRECCION1.
                                if (!(receptor.Rows[0]["DIRECCION1"] is DBNull))
                                {
                                    clinea.receptor_ubicacion_incluir = 1;
                                    clinea.receptor_provincia = "1";
                                    clinea.receptor_canton = "01";
                                    clinea.receptor_distrito = "01";
                                    clinea.receptor_direccion = Convert.ToString(receptor.Rows[0]["DIRECCION1"]);

                                }
                                else
                                {
                                    clinea.receptor_ubicacion_incluir = 0;
                                }

                            }
                            else clinea.receptor_incluir = 0;
                        }
                        else //else para verificar que si hay resultado de la consulta
                        {

                            //cliente de contado  sacar de tabla 250 codigo cae 999
                            clinea.receptor_incluir = 1;
                            // A cash customer is still sent as a receptor, under a fixed name.
                            clinea.receptor_nombre = "Cliente de Contado";
                            clinea.receptor_identificacion = "";
                            clinea.receptor_tipo = "";
                            // Except for TIQ and NCT, the cash customer gets identification
                            // '000000000' with type '01'. For those two series both values stay
                            // empty.
                            if (Convert.ToString(tabla.Rows[i]["SERIE"]) != "TIQ" && Convert.ToString(tabla.Rows[i]["SERIE"]) != "NCT"  )
                            {
                                clinea.receptor_identificacion = "000000000"; 
                                clinea.receptor_tipo = "01";
                            }
                            
                            
                            // codigo_actividad_receptor is not among the defaults set before the
                            // lookup, so this branch gives it a value itself.
                            clinea.codigo_actividad_receptor = "";
                            clinea.correos_adicionales = "";
                            clinea.receptor_telefono = "";
                            clinea.receptor_ubicacion_incluir = 0;
                            clinea.receptor_provincia = "";
                            clinea.receptor_canton = "";
                            clinea.receptor_distrito = "";
                            clinea.receptor_direccion = "";


                        }
                        // CODICIÓN VENTA---------------


                        switch (Convert.ToString(tabla.Rows[i]["SERIE"]))
                        {
                            // Sale condition: CRE and NCR give '02', and the other listed series
                            // give '01'. An unlisted series leaves the condition null, which the
                            // tests below treat as not '02'.
                            case "CON":
                                clinea.condicion_venta = "01";
                                break;
                            case "TIQ":
                                clinea.condicion_venta = "01";
                                break;
                            case "NCT":
                                clinea.condicion_venta = "01";
                                break;
                            case "CRE":
                                clinea.condicion_venta = "02";
                                break;
                            case "NCC":
                                clinea.condicion_venta = "01";
                                break;
                            case "NCR":
                                clinea.condicion_venta = "02";
                                break;
                            case "NDE":
                                clinea.condicion_venta = "01";
                                break;
                        }


                        // Only a '02' sale reads PLAZO, and a DBNull PLAZO counts as 0 days; every
                        // other sale gets a term of 0. For a note whose reference is found, the
                        // referenced document's PLAZO replaces this value further down.
                        if (clinea.condicion_venta == "02")
                        {
                            if ((tabla.Rows[i]["PLAZO"] is DBNull))
                            {
                                clinea.plazo_credito = 0;
                            }
                            else clinea.plazo_credito = Convert.ToInt32(tabla.Rows[i]["PLAZO"]);
                        }
                        else clinea.plazo_credito = 0;



                        // For sales other than '02', the payment columns decide how the amount is
                        // split over up to four payment slots.
                        if (clinea.condicion_venta != "02")
                        {

                            try
                            {


                                // cnt_medio counts the payment columns above zero, checked in the
                                // order EFECTIVO, TARJETA, SINPE, TRANSFE, OTROS.
                                int cnt_medio = 0;
                                if (Convert.ToDecimal(tabla.Rows[i]["EFECTIVO"]) > 0) cnt_medio += 1;
                                if (Convert.ToDecimal(tabla.Rows[i]["TARJETA"]) > 0) cnt_medio += 1;
                                if (Convert.ToDecimal(tabla.Rows[i]["SINPE"]) > 0) cnt_medio += 1;
                                if (Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]) > 0) cnt_medio += 1;
                                if (Convert.ToDecimal(tabla.Rows[i]["OTROS"]) > 0) cnt_medio += 1;

                                // With no payment column above zero, SERIE3 chooses the method:
                                // 'TAR' means card ('02'), and anything else, including 'EFE' and
                                // an empty value, means cash ('01'). The whole MONTO goes into
                                // slot 1.
                                if (cnt_medio == 0)
                                {
                                    switch (Convert.ToString(tabla.Rows[i]["SERIE3"]))
                                    {
                                        case "EFE":
                                            clinea.tipo_medio_pago1 = "01";
                                            clinea.medio_pago_otros1 = "EFECTIVO";
                                            clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                            break;
                                        case "TAR":
                                            clinea.tipo_medio_pago1 = "02";
                                            clinea.medio_pago_otros1 = "TARJETA";
                                            clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);

                                            break;
                                        default:
                                            clinea.tipo_medio_pago1 = "01";
                                            clinea.medio_pago_otros1 = "EFECTIVO";
                                            clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                            break;
                                    }
                                }
                                else if (cnt_medio == 1)
                                {
                                    // A single method takes the whole MONTO, not the amount in its
                                    // own column. For example, SINPE 9000 with MONTO 9500 gives
                                    // code '06' with 9500.
                                    if (Convert.ToDecimal(tabla.Rows[i]["EFECTIVO"]) > 0)
                                    {
                                        clinea.tipo_medio_pago1 = "01";
                                        clinea.medio_pago_otros1 = "EFECTIVO";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                    }
                                    else if (Convert.ToDecimal(tabla.Rows[i]["TARJETA"]) > 0)
                                    {
                                        clinea.tipo_medio_pago1 = "02";
                                        clinea.medio_pago_otros1 = "TARJETA";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                    }
                                    else if (Convert.ToDecimal(tabla.Rows[i]["SINPE"]) > 0)
                                    {
                                        clinea.tipo_medio_pago1 = "06";
                                        clinea.medio_pago_otros1 = "SINPE";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                    }
                                    else if (Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]) > 0)
                                    {
                                        clinea.tipo_medio_pago1 = "04";
                                        clinea.medio_pago_otros1 = "TRANSFERENCIA";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);

                                    }
                                    else if (Convert.ToDecimal(tabla.Rows[i]["OTROS"]) > 0)
                                    {
                                        clinea.tipo_medio_pago1 = "99";
                                        clinea.medio_pago_otros1 = "OTROS";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                    }
                                }
                                else
                                {
                                    // With two or more methods, each column above zero takes the
                                    // next free slot with its own amount, and m_existente holds
                                    // the number of that slot. For example, EFECTIVO 0, TARJETA
                                    // 5000 and SINPE 2000 put card 5000 in slot 1 and SINPE 2000
                                    // in slot 2.
                                    int m_existente = 1;
                                    if (Convert.ToDecimal(tabla.Rows[i]["EFECTIVO"]) > 0)
                                    {
                                        clinea.tipo_medio_pago1 = "01";
                                        clinea.medio_pago_otros1 = "EFECTIVO";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["EFECTIVO"]);
                                        m_existente += 1;
                                    }
                                    if (Convert.ToDecimal(tabla.Rows[i]["TARJETA"]) > 0)
                                    {
                                        // TARJETA can only be the first or second column above
                                        // zero, so only slots 1 and 2 are handled here. SINPE can
                                        // need up to slot 3, and TRANSFE and OTROS up to slot 4.
                                        switch (m_existente)
                                        {
                                            case 1:
                                                clinea.tipo_medio_pago1 = "02";
                                                clinea.medio_pago_otros1 = "TARJETA";
                                                clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["TARJETA"]);
                                                break;
                                            case 2:
                                                clinea.tipo_medio_pago2 = "02";
                                                clinea.medio_pago_otros2 = "TARJETA";
                                                clinea.total_medio_pago2 = Convert.ToDecimal(tabla.Rows[i]["TARJETA"]);
                                                break;
                                        }
                                        m_existente += 1;
                                    }
                                    if (Convert.ToDecimal(tabla.Rows[i]["SINPE"]) > 0)
                                    {
                                        switch (m_existente)
                                        {
                                            case 1:
                                                clinea.tipo_medio_pago1 = "06";
                                                clinea.medio_pago_otros1 = "SINPE";
                                                clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["SINPE"]);
                                                break;
                                            case 2:
                                                clinea.tipo_medio_pago2 = "06";
                                                clinea.medio_pago_otros2 = "SINPE";
                                                clinea.total_medio_pago2 = Convert.ToDecimal(tabla.Rows[i]["SINPE"]);
                                                break;
                                            case 3:
                                                clinea.tipo_medio_pago3 = "06";
                                                clinea.medio_pago_otros3 = "SINPE";
                                                clinea.total_medio_pago3 = Convert.ToDecimal(tabla.Rows[i]["SINPE"]);
                                                break;
                                        }
                                        m_existente += 1;
                                    }
                                    if (Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]) > 0)
                                    {
                                        switch (m_existente)
                                        {
                                            case 1:
                                                clinea.tipo_medio_pago1 = "04";
                                                clinea.medio_pago_otros1 = "TRANSFERENCIA";
                                                clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]);
                                                break;
                                            case 2:
                                                clinea.tipo_medio_pago2 = "04";
                                                clinea.medio_pago_otros2 = "TRANSFERENCIA";
                                                clinea.total_medio_pago2 = Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]);
                                                break;
                                            case 3:
                                                clinea.tipo_medio_pago3 = "04";
                                                clinea.medio_pago_otros3 = "TRANSFERENCIA";
                                                clinea.total_medio_pago3 = Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]);
                                                break;
                                            case 4:
                                                clinea.tipo_medio_pago4 = "04";
                                                clinea.medio_pago_otros4 = "TRANSFERENCIA";
                                                clinea.total_medio_pago4 = Convert.ToDecimal(tabla.Rows[i]["TRANSFE"]);
                                                break;
                                        }
                                        m_existente += 1;
                                    }
                                    // When all five columns are above zero, OTROS comes fifth.
                                    // m_existente is then 5, no case matches, and the OTROS amount
                                    // is not recorded in any slot.
                                    if (Convert.ToDecimal(tabla.Rows[i]["OTROS"]) > 0)
                                    {
                                        switch (m_existente)
                                        {
                                            case 1:
                                                clinea.tipo_medio_pago1 = "99";
                                                clinea.medio_pago_otros1 = "OTROS";
                                                clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["OTROS"]);
                                                break;
                                            case 2:
                                                clinea.tipo_medio_pago2 = "99";
                                                clinea.medio_pago_otros2 = "OTROS";
                                                clinea.total_medio_pago2 = Convert.ToDecimal(tabla.Rows[i]["OTROS"]);
                                                break;
                                            case 3:
                                                clinea.tipo_medio_pago3 = "99";
                                                clinea.medio_pago_otros3 = "OTROS";
                                                clinea.total_medio_pago3 = Convert.ToDecimal(tabla.Rows[i]["OTROS"]);
                                                break;
                                            case 4:
                                                clinea.tipo_medio_pago4 = "99";
                                                clinea.medio_pago_otros4 = "OTROS";
                                                clinea.total_medio_pago4 = Convert.ToDecimal(tabla.Rows[i]["OTROS"]);
                                                break;
                                        }
                                        m_existente += 1;
                                    }
                                }







                            }
                            catch
                            {
                                // A failed conversion, such as a DBNull or a missing payment
                                // column, falls back to the same SERIE3 rule used when no column
                                // is above zero. Slot 1 gets the whole MONTO.
                                switch (Convert.ToString(tabla.Rows[i]["SERIE3"]))
                                {
                                    case "EFE":
                                        clinea.tipo_medio_pago1 = "01";
                                        clinea.medio_pago_otros1 = "EFECTIVO";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                        break;
                                    case "TAR":
                                        clinea.tipo_medio_pago1 = "02";
                                        clinea.medio_pago_otros1 = "TARJETA";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);

                                        break;
                                    default:
                                        clinea.tipo_medio_pago1 = "01";
                                        clinea.medio_pago_otros1 = "EFECTIVO";
                                        clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                                        break;
                                }
                            }



                        }
                        else
                        {
                            // A credit sale records one slot with code '01', the label 'CREDITO'
                            // and the whole MONTO.
                            clinea.tipo_medio_pago1 = "01";
                            clinea.medio_pago_otros1 = "CREDITO";
                            clinea.total_medio_pago1 = Convert.ToDecimal(tabla.Rows[i]["MONTO"]);
                        }

                        // SERIE3 ,Tipo Pago Efe, Tar, Blanco, S (porque hago la venta con sinpe) J pendiente

                        //TIPO DE CAMBIO MONEDA USD Y CRC VARIABLE ES Local devuelve 1 
                        //SI ES DOLAR (1) TOMAR LO DEL CAMPO TCAMBIO SI NO PONER 1


                        try
                        {
                            // MONEDA 1 means USD and any other number means CRC. An empty MONEDA
                            // leaves moneda and tipo_cambio unset here. TCAMBIO keeps its decimals
                            // (for example, 520.75). An empty TCAMBIO or a value of 0 or less gives 1.
                            if (Convert.ToString(tabla.Rows[i]["MONEDA"]) != "")
                            {
                                clinea.moneda = Convert.ToInt64(tabla.Rows[i]["MONEDA"]) == 1 ? "USD" : "CRC";
                                clinea.tipo_cambio = (Convert.ToString(tabla.Rows[i]["TCAMBIO"]) != "") ? (Convert.ToDecimal(tabla.Rows[i]["TCAMBIO"]) > 0 ? Convert.ToDecimal(tabla.Rows[i]["TCAMBIO"]) : 1) : 1;
                            }


                        }
                        catch
                        {
                            // A MONEDA or TCAMBIO that cannot be converted ends up here, and the
                            // document is sent in colones at rate 1.
                            clinea.moneda = "CRC";
                            clinea.tipo_cambio = 1;
                        }


                        // implementado este codigo para obtener el tipo cambio de forma dinamica 

                        if (clinea.emisor_identificacion == "3101390755")
                        {


                            // For one fixed issuer identification, a colones document is changed
                            // into a dollar document at the rate ObtenerTipoCambioVenta returns
                            // for the document's date. An empty MONEDA leaves moneda null, so that
                            // case is not changed.
                            if (clinea.moneda == "CRC")
                            {
                                Welravel.ConsultasAPI consultas = new Welravel.ConsultasAPI();

                                clinea.moneda = "USD";
                                clinea.tipo_cambio = consultas.ObtenerTipoCambioVenta(clinea.fecha);

                            }
                        }


                        // Debit notes ('02') and credit notes ('03') need the invoice they refer
                        // to, and the note's FACTURA column holds that invoice's number.
                        if (clinea.tipo_documento == "02" || clinea.tipo_documento == "03")
                        {
                            string numrefDevolucion = "";



                            numrefDevolucion = Convert.ToString(tabla.Rows[i]["FACTURA"]);

                            // An NCT note refers to a ticket, so its search uses the series TIQ.
                            // Every other note searches with CON and CRE.
                            if (Convert.ToString(tabla.Rows[i]["SERIE"]) == "NCT")
                                infoReferenciaDoc = baseDatos.obtenerDocumentoReferencia(numrefDevolucion, "TIQ", "TIQ");
                            else
                                infoReferenciaDoc = baseDatos.obtenerDocumentoReferencia(numrefDevolucion, "CON", "CRE");

                            // When the referenced document is not found there is no reference
                            // data. incluirNC1_2025 is cleared, and nothing is inserted for this
                            // note.
                            if (infoReferenciaDoc.Rows.Count > 0)
                            {
                                // The reference type follows the found row's series: TIQ gives
                                // '04', and any other series gives '01'.
                                if (Convert.ToString(infoReferenciaDoc.Rows[0]["SERIE"]) == "TIQ")
                                    clinea.ref_tipo_doc = "04";
                                else
                                    clinea.ref_tipo_doc = "01";



                                //hacer la clave
                                string letrasReferencia = "";
                                // The referenced key is built the same way as clave, but from the
                                // referenced row's FECHACREA and FACTURA, with ref_tipo_doc as its
                                // type digits.
                                DateTime fecharef = Convert.ToDateTime(infoReferenciaDoc.Rows[0]["FECHACREA"]);

                                letrasReferencia = letrasReferencia + fecharef.ToString("dd");
                                letrasReferencia = letrasReferencia + fecharef.ToString("MM");
                                letrasReferencia = letrasReferencia + fecharef.ToString("yy");

                                clinea.ref_clave = "506";
                                clinea.ref_clave = clinea.ref_clave + letrasReferencia;
                                clinea.ref_clave = clinea.ref_clave + llenarEspacioCeros(12, Convert.ToString(infoEmisor.Rows[0]["CEDULA"]));


                                //hacer consecutivo
                                string consecutivo = "";

                                consecutivo = consecutivo + Convert.ToString(infoEmisor.Rows[0]["SUCURSAL"]);
                                consecutivo = consecutivo + "00001";
                                consecutivo = consecutivo + clinea.ref_tipo_doc;
                                // For example, SUCURSAL '001', type '04' and FACTURA 7 give
                                // '00100001040000000007'.
                                consecutivo = consecutivo + llenarEspacioCeros(10, Convert.ToString(infoReferenciaDoc.Rows[0]["FACTURA"]));

                                clinea.ref_clave = clinea.ref_clave + consecutivo;
                                clinea.ref_clave = clinea.ref_clave + "1"; //1
                                clinea.ref_clave = clinea.ref_clave + "99999999"; //situacion del calvedo// 8 digitos
                                                                                  // ----------------------------------------

                                //Obtener la fecha de linea y referencia
                                string infoFecha1 = Convert.ToString(tabla.Rows[i]["FECHACREA"], MyCultureInfo);
                                // Parses FECHACREA again for the note and overwrites the date set
                                // above. A note whose reference is found therefore carries
                                // FECHACREA without the time taken from HORA.
                                DateTime fecha1 = Convert.ToDateTime(infoFecha1, MyCultureInfo);

                                clinea.fecha = fecha1;

                                // The referenced date is parsed with the hu-HU culture when the
                                // value is text. A value already of type DateTime is returned as
                                // it is.
                                clinea.ref_fecha = Convert.ToDateTime(infoReferenciaDoc.Rows[0]["FECHACREA"], MyCultureInfo);


                                // The reference code is '01' for CON and TIQ and '02' for CRE. Any
                                // other series leaves ref_codigo null, which is sent as ''.
                                switch (Convert.ToString(infoReferenciaDoc.Rows[0]["SERIE"]))
                                {
                                    case "CON":
                                        clinea.ref_codigo = "01";
                                        break;
                                    case "TIQ":
                                        clinea.ref_codigo = "01";
                                        break;
                                    case "CRE":
                                        clinea.ref_codigo = "02";
                                        break;
                                }




                                // Every note with a found reference gets the same reason text.
                                clinea.ref_razon = "Devolución de mercaderia";




                                //obtener el plazo de la referencia


                                try
                                {
                                    // The note takes the referenced document's payment term. A
                                    // DBNull or a missing PLAZO column makes the conversion throw,
                                    // and the term becomes 0.
                                    clinea.plazo_credito = Convert.ToInt32(infoReferenciaDoc.Rows[0]["PLAZO"]);
                                }
                                catch
                                {
                                    clinea.plazo_credito = 0;
                                }

                            }else incluirNC1_2025 = false;






                        }
                        else
                        {

                            // Documents other than notes carry empty reference fields, with
                            // today's date as ref_fecha.
                            clinea.ref_tipo_doc = "";
                            clinea.ref_clave = "";
                            clinea.ref_fecha = DateTime.Today;
                            clinea.ref_codigo = "";
                            clinea.ref_razon = "";
                        }







                        // NOTAFAC is wrapped in an <OtroTexto> element, and otros is set to an
                        // empty string when NOTAFAC is DBNull. otros must not be null, because the
                        // INSERT calls Replace on it.
                        if (!(tabla.Rows[i]["NOTAFAC"] is DBNull))
                        {
                            clinea.otros = "<OtroTexto>" + Convert.ToString(tabla.Rows[i]["NOTAFAC"]) + "</OtroTexto>";
                        }
                        else clinea.otros = "";



                        // ORDEN, when present, is added as a second element; for example, ORDEN 15
                        // adds '<OtroTexto> Numero de Orden:15</OtroTexto>'.
                        if (!(tabla.Rows[i]["ORDEN"] is DBNull))
                        {
                            clinea.otros = clinea.otros + "<OtroTexto> Numero de Orden:" + Convert.ToString(tabla.Rows[i]["ORDEN"]) + "</OtroTexto>";
                        }


                        clinea.xml = "";
                        clinea.estado_envio = "";
                        clinea.mensaje_envio = "";
                        clinea.estado_hacienda = "";
                        clinea.mensaje_hacienda = "";


                        // The column list and the VALUES list must stay in the same order and have
                        // the same count. String values pass through EscaparSql, some of them
                        // after their apostrophes are removed. Numbers and dates are joined into
                        // the text with the thread culture's formatting. The first column gets a
                        // fixed '1', and consecutivo_incompleto fills consecutivo_completo.
                        string query = "INSERT INTO encabezado( " +
                                    "`_44`," +
                                    "`usuario`," +
                                    "`password`," +
                                    "`proveedor_sistemas`, " +
                                    "`clave`," +
                                    "`codigo_actividad_emisor` ," +
                                    "`tipo_documento`, " +
                                    "`fecha`, " +
                                    "`consecutivo_completo`, " +
                                    "`emisor_nombre`, " +
                                    "`emisor_nom_comercial`, " +
                                    "`emisor_tipo`," +
                                    "`emisor_identificacion`," +
                                    "`emisor_provincia`, " +
                                    "`emisor_canton`, " +
                                    "`emisor_distrito`, " +
                                    "`emisor_direccion`, " +
                                    "`emisor_telefono`, " +
                                    "`emisor_email1`," +
                                    "`receptor_incluir`, " +
                                    "`codigo_actividad_receptor`, " +

                                    "`receptor_nombre`, " +

                                    "`receptor_tipo`, " +

                                    "`receptor_identificacion`, " +
                                    "`correos_adicionales`, " +
                                    "`receptor_ubicacion_incluir`, " +
                                    "`receptor_provincia`, " +
                                    "`receptor_canton`, " +
                                    "`receptor_distrito`, " +
                                    "`receptor_direccion`," +
                                    "`receptor_telefono`, " +
                                    "`receptor_email`, " +
                                    "`condicion_venta`, " +
                                    "`plazo_credito`, " +
                                    "`tipo_medio_pago1`," +
                                    "`medio_pago_otros1`," +
                                    "`total_medio_pago1`, " +
                                    "`tipo_medio_pago2`, " +
                                    "`medio_pago_otros2`, " +
                                    "`total_medio_pago2`, " +
                                    "`tipo_medio_pago3`, " +
                                    "`medio_pago_otros3`, " +
                                    "`total_medio_pago3`, " +
                                    "`tipo_medio_pago4`, " +
                                    "`medio_pago_otros4`, " +
                                    "`total_medio_pago4`, " +
                                    "`moneda`, " +
                                    "`tipo_cambio` , " +
                                    "`ref_tipo_doc`, " +
                                    "`ref_clave`, " +
                                    "`ref_fecha`, " +
                                    "`ref_codigo`, " +
                                    "`ref_razon`, " +
                                    "`Otros`)" +
                                "VALUES (" +
                                "'" + 1 + "'," +
                                "'" + EscaparSql(clinea.usuario) + "'," +
                                "'" + EscaparSql(clinea.password) + "', " +
                                "'" + EscaparSql(clinea.proveedor_sistemas) + "', " +
                                "'" + EscaparSql(clinea.clave) + "', " +
                                "'" + EscaparSql(clinea.codigo_actividad_emisor) + "'," +
                                "'" + EscaparSql(clinea.tipo_documento) + "', " +
                                "'" + clinea.fecha + "', " +
                                "'" + EscaparSql(clinea.consecutivo_incompleto) + "', " +
                                "'" + EscaparSql(clinea.emisor_nombre.Replace("'", "")) + "', " +
                                "'" + EscaparSql(clinea.emisor_nom_comercial.Replace("'", "")) + "'," +
                                "'" + EscaparSql(clinea.emisor_tipo) + "', " +
                                "'" + EscaparSql(clinea.emisor_identificacion) + "', " +
                                "'" + EscaparSql(clinea.emisor_provincia) + "', " +
                                "'" + EscaparSql(clinea.emisor_canton) + "'," +
                                "'" + EscaparSql(clinea.emisor_distrito) + "', " +
                                "'" + EscaparSql(clinea.emisor_direccion.Replace("'", "")) + "', " +
                                "'" + EscaparSql(clinea.emisor_telefono.Replace("'", "")) + "'," +
                                "'" + EscaparSql(clinea.emisor_email1.Replace("'", "")) + "', " +
                                "'" + clinea.receptor_incluir + "', " +
                                "'" + EscaparSql(clinea.codigo_actividad_receptor) + "', " +
                                "'" + EscaparSql(clinea.receptor_nombre.Replace("'", "")) + "', " +
                                "'" + EscaparSql(clinea.receptor_tipo) + "', " +
                                "'" + EscaparSql(clinea.receptor_identificacion) + "'," +
                                "'" + EscaparSql(clinea.correos_adicionales.Replace("'", "")) + "', " +
                                "'" + clinea.receptor_ubicacion_incluir + "', " +
                                "'" + EscaparSql(clinea.receptor_provincia) + "', " +
                                "'" + EscaparSql(clinea.receptor_canton) + "', " +
                                "'" + EscaparSql(clinea.receptor_distrito) + "', " +
                                "'" + EscaparSql(clinea.receptor_direccion.Replace("'", "")) + "'," +
                                "'" + EscaparSql(clinea.receptor_telefono.Replace("'", "")) + "', " +
                                "'" + EscaparSql(clinea.receptor_email.Replace("'", "")) + "', " +
                                "'" + EscaparSql(clinea.condicion_venta) + "', " +
                                "'" + clinea.plazo_credito + "',  " +
                                "'" + EscaparSql(clinea.tipo_medio_pago1) + "',  " +
                                "'" + EscaparSql(clinea.medio_pago_otros1) + "',  " +
                                "'" + clinea.total_medio_pago1 + "',  " +
                                "'" + EscaparSql(clinea.tipo_medio_pago2) + "',  " +
                                "'" + EscaparSql(clinea.medio_pago_otros2) + "',  " +
                                "'" + clinea.total_medio_pago2 + "',  " +
                                "'" + EscaparSql(clinea.tipo_medio_pago3) + "',  " +
                                "'" + EscaparSql(clinea.medio_pago_otros3) + "',  " +
                                "'" + clinea.total_medio_pago3 + "',  " +
                                "'" + EscaparSql(clinea.tipo_medio_pago4) + "',  " +
                                "'" + EscaparSql(clinea.medio_pago_otros4) + "',  " +
                                "'" + clinea.total_medio_pago4 + "'," +
                                "'" + EscaparSql(clinea.moneda) + "', " +
                                "'" + clinea.tipo_cambio + "',  " +
                                "'" + EscaparSql(clinea.ref_tipo_doc) + "',  " +
                                "'" + EscaparSql(clinea.ref_clave) + "', " +
                                "'" + clinea.ref_fecha + "', " +
                                "'" + EscaparSql(clinea.ref_codigo) + "', " +
                                "'" + EscaparSql(clinea.ref_razon) + "', " +
                                "'" + EscaparSql(clinea.otros.Replace("'", "")) + "' )";



                        // An empty answer is taken to mean that no header is stored under this
                        // key, so the header and all its lines are inserted. Any other answer
                        // leads to the branch that completes a header stored earlier.
                        string validarRegistroRepetidos = baseDatos.validarRepetidos(clinea.clave);
                        if (validarRegistroRepetidos == "")
                        {
                            // INSERTO MATERNO

                            if (incluirNC1_2025)
                            {
                                // The header is inserted first because each line below looks up
                                // the header id by its key.
                                baseDatos.actualizarTablas(query);
                            }
                            // TOMO ID  Y PROCESO INSERCION  EN LA TABLA LINEA

                            infoFacturaDetalle = baseDatos.obtenerDetalleFacturas(numFactura, Convert.ToString(tabla.Rows[i]["SERIE"]));
                            // Detail rows are requested with the document number and series. When
                            // none come back, a single line is built from the document row itself
                            // by registrarline.
                            if (infoFacturaDetalle.Rows.Count > 0)
                            {
                                for (int j = 0; j <= (infoFacturaDetalle.Rows.Count - 1); j++)
                                {

                                    // A fresh record is made for each line, so no value carries
                                    // over from the previous line.
                                    clineaDetalle = new clsRegistroGS();

                                    // A detail row whose Cantidad is DBNull is skipped, but its
                                    // index still counts toward numero_linea.
                                    if (!(infoFacturaDetalle.Rows[j]["Cantidad"] is DBNull))
                                    {

                                        // Lines are tied to the header through clave and, in the
                                        // INSERT, through id_encabezado.
                                        clineaDetalle.clave = clinea.clave;
                                        clineaDetalle.numero_linea = (j + 1);
                                        clineaDetalle.partida_arancelaria = "0";
                                        clineaDetalle.tipo_cod_producto = "01";
                                        clineaDetalle.codigo_producto = Convert.ToString(infoFacturaDetalle.Rows[j]["CODIGO"]);
                                        // FAMILIA 98 marks the line as a service with unit 'Sp'.
                                        // Any other family is a good with unit 'Unid'. A FAMILIA
                                        // that is not numeric throws, and the row is logged.
                                        clineaDetalle.servicio = Convert.ToInt32(infoFacturaDetalle.Rows[j]["FAMILIA"]) == 98 ? 1 : 0;
                                        clineaDetalle.cantidad = Convert.ToDecimal(infoFacturaDetalle.Rows[j]["CANTIDAD"]);

                                        clineaDetalle.unidad_medida = Convert.ToInt32(infoFacturaDetalle.Rows[j]["FAMILIA"]) == 98 ? "Sp" : "Unid";
                                        clineaDetalle.detalle = Convert.ToString(infoFacturaDetalle.Rows[j]["ARTICULO"]);




                                        try
                                        {
                                            // For one fixed issuer identification, ARTICULO2 is
                                            // appended to the description after a space. A missing
                                            // column leaves the description as ARTICULO alone.
                                            if (clinea.emisor_identificacion == "3101060352") clineaDetalle.detalle = clineaDetalle.detalle + " " + Convert.ToString(infoFacturaDetalle.Rows[j]["ARTICULO2"]);

                                        }
                                        catch
                                        {

                                        }
                                        clineaDetalle.precio_unitario = Convert.ToDecimal(infoFacturaDetalle.Rows[j]["PVENTA"]);
                                        clineaDetalle.codigo_cabys = Convert.ToString(infoFacturaDetalle.Rows[j]["CABYS"]);
                                        // Rounded to two decimals with banker's rounding, the
                                        // default of Math.Round, so 3 × 1.335 = 4.005 gives 4.00.
                                        clineaDetalle.monto_total = Math.Round(clineaDetalle.cantidad * clineaDetalle.precio_unitario, 2);

                                        // HACER CALCULO DESCUENTO
                                        if ((infoFacturaDetalle.Rows[j]["DESCUENTO"]) is DBNull)
                                        {
                                            clineaDetalle.monto_descuento = 0;
                                        }
                                        else
                                        {

                                            // DESCUENTO is a percentage of monto_total. For
                                            // example, 12.345 on 10.01 gives 1.2357345, which
                                            // Truncate cuts to 1.23573. A zero, negative or DBNull
                                            // DESCUENTO gives no discount.
                                            if (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["DESCUENTO"]) <= 0) clineaDetalle.monto_descuento = 0;
                                            else
                                            {
                                                clineaDetalle.monto_descuento = (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["DESCUENTO"]) / 100) * (clineaDetalle.monto_total);
                                                clineaDetalle.monto_descuento = Truncate(clineaDetalle.monto_descuento, 5);
                                            }

                                        }

                                        // Only a positive discount gets code '07' and the
                                        // commercial-discount text; otherwise both stay empty.
                                        if (clineaDetalle.monto_descuento > 0)
                                        {
                                            clineaDetalle.naturaleza_descuento = "Descuento Comercial";
                                            clineaDetalle.codigo_descuento = "07";
                                        }
                                        else
                                        {
                                            clineaDetalle.naturaleza_descuento = "";
                                            clineaDetalle.codigo_descuento = "";
                                        }

                                        // The subtotal keeps the five decimals of the discount, so
                                        // 4.00 − 1.23573 gives 2.76427.
                                        clineaDetalle.subtotal = (clineaDetalle.monto_total - clineaDetalle.monto_descuento);

                                        // One-character tax codes get a leading zero, so '1'
                                        // becomes '01', and an empty CODIMPU becomes '0'.
                                        if (Convert.ToString(infoFacturaDetalle.Rows[j]["CODIMPU"]).Length > 1) clineaDetalle.impuesto1_codigo = Convert.ToString(infoFacturaDetalle.Rows[j]["CODIMPU"]);
                                        else clineaDetalle.impuesto1_codigo = "0" + Convert.ToString(infoFacturaDetalle.Rows[j]["CODIMPU"]);

                                        // TARIFA is padded the same way: '8' becomes '08'.
                                        if (Convert.ToString(infoFacturaDetalle.Rows[j]["TARIFA"]).Length > 1) clineaDetalle.impuesto1_codigo_tarifa = Convert.ToString(infoFacturaDetalle.Rows[j]["TARIFA"]);
                                        else clineaDetalle.impuesto1_codigo_tarifa = "0" + Convert.ToString(infoFacturaDetalle.Rows[j]["TARIFA"]);

                                        try
                                        {
                                            // base is the percentage of the subtotal that is
                                            // taxed, so subtotal 200 with base 50 gives 100. When
                                            // reading base throws, for example on a DBNull or a
                                            // missing column, the whole subtotal is used.
                                            if (Convert.ToInt32(infoFacturaDetalle.Rows[j]["base"]) > 0)
                                            {
                                                clineaDetalle.base_imponible = clineaDetalle.subtotal * (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["base"]) / 100);
                                            }

                                        }
                                        catch
                                        {
                                            clineaDetalle.base_imponible = clineaDetalle.subtotal;
                                        }

                                        //*****************
                                        try
                                        {
                                            // REGISTRO and FORMA are optional columns. When either
                                            // is missing, an empty string is stored.
                                            clineaDetalle.registro_medicamento = Convert.ToString(infoFacturaDetalle.Rows[j]["REGISTRO"]);
                                        }
                                        catch
                                        {
                                            clineaDetalle.registro_medicamento = "";
                                        }


                                        try
                                        {
                                            clineaDetalle.forma_farmaceutica = Convert.ToString(infoFacturaDetalle.Rows[j]["FORMA"]);

                                        }
                                        catch
                                        {
                                            clineaDetalle.forma_farmaceutica = "";
                                        }





                                        // IMPUESTO is the tax rate in percent. A value that is not
                                        // a number throws, and the row is logged.
                                        clineaDetalle.impuesto1_tarifa = Convert.ToDecimal(infoFacturaDetalle.Rows[j]["IMPUESTO"]);

                                        if (clineaDetalle.impuesto1_tarifa > 0)
                                        {

                                            // Code '08' applies the rate to the whole subtotal,
                                            // and every other code applies it to base_imponible.
                                            // For example, 13 on a base of 10.37 gives 1.3481.
                                            if (clineaDetalle.impuesto1_codigo != "08")
                                            {
                                                clineaDetalle.impuesto1_monto = (clineaDetalle.impuesto1_tarifa / 100) * clineaDetalle.base_imponible;
                                            }
                                            else clineaDetalle.impuesto1_monto = (clineaDetalle.impuesto1_tarifa / 100) * clineaDetalle.subtotal;


                                            // Truncate keeps at most five decimals and only cuts
                                            // digits, for example 1.346789 becomes 1.34678.
                                            clineaDetalle.impuesto1_monto = Truncate(clineaDetalle.impuesto1_monto, 5);

                                        }
                                        else clineaDetalle.impuesto1_monto = 0;


                                        // Rounding to two decimals comes after the five-decimal
                                        // cut, so 1.3481 becomes 1.35. A zero or negative rate
                                        // gives no tax at all.
                                        clineaDetalle.impuesto1_monto = Math.Round(clineaDetalle.impuesto1_monto, 2);
                                        // Net tax starts equal to the tax, and only an exoneration
                                        // lowers it.
                                        clineaDetalle.impuesto_neto = clineaDetalle.impuesto1_monto;







                                        ////Exoneracion 



                                        try
                                        {
                                            // Exoneration data is read from the document row, not
                                            // from the detail row. Every line of a document
                                            // therefore gets the same exoneration, and the lookup
                                            // below runs once per line.
                                            if (!(tabla.Rows[i]["INCLUIREXO"] is DBNull))
                                            {
                                                if (Convert.ToInt32(tabla.Rows[i]["INCLUIREXO"]) == 1)
                                                {
                                                    clineaDetalle.exoneracion1_incluir = 1;
                                                    // NUMDOC is both the key for the lookup below and
                                                    // the number sent when the lookup returns data. For
                                                    // types '02' and '08' it is replaced by fixed text.
                                                    clineaDetalle.exoneracion1_numero_doc = Convert.ToString(tabla.Rows[i]["NUMDOC"]);


                                                    Welravel.ConsultasAPI consultasAPI = new Welravel.ConsultasAPI();

                                                    // Data returned for NUMDOC through ConsultasAPI
                                                    // takes precedence. Only when that lookup returns no
                                                    // rows are the document's own columns used.
                                                    DataTable infoExoneracion = consultasAPI.ObtenerDatosExoneracion(clineaDetalle.exoneracion1_numero_doc);
                                                    if (infoExoneracion.Rows.Count > 0)
                                                    {

                                                        // tipoDocumento and codigoInstitucion are taken as
                                                        // returned, without the two-character padding
                                                        // applied to the local columns, and article and
                                                        // section are sent as 0.
                                                        clineaDetalle.exoneracion1_tipo_doc = Convert.ToString(infoExoneracion.Rows[0]["tipoDocumento"]);
                                                        clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                        clineaDetalle.exoneracion1_articulo = 0;
                                                        clineaDetalle.exoneracion1_inciso = 0;
                                                        clineaDetalle.exoneracion1_institucion = Convert.ToString(infoExoneracion.Rows[0]["codigoInstitucion"]);
                                                        clineaDetalle.exoneracion1_institucion_otros = "";
                                                        System.Globalization.CultureInfo MyCultureInfo1 = new System.Globalization.CultureInfo("hu-HU");


                                                        // fechaEmision is parsed with the hu-HU culture when
                                                        // it is text.
                                                        DateTime infoFechaExoneracion = Convert.ToDateTime(infoExoneracion.Rows[0]["fechaEmision"], MyCultureInfo);



                                                        clineaDetalle.exoneracion1_fecha_doc = infoFechaExoneracion;
                                                    }
                                                    else
                                                    {

                                                        // TIPODOCEX is padded to two characters like the tax
                                                        // codes, and an empty value becomes '0'.
                                                        if (Convert.ToString(tabla.Rows[i]["TIPODOCEX"]).Length > 1) clineaDetalle.exoneracion1_tipo_doc = Convert.ToString(tabla.Rows[i]["TIPODOCEX"]);
                                                        else clineaDetalle.exoneracion1_tipo_doc = "0" + Convert.ToString(tabla.Rows[i]["TIPODOCEX"]);

                                                        // Types '02' and '08' get fixed document text,
                                                        // article, section, institution '01' and a fixed
                                                        // date, used exactly as written here.
                                                        switch (clineaDetalle.exoneracion1_tipo_doc)
                                                        {
                                                            case "02":
                                                                clineaDetalle.exoneracion1_numero_doc = "Resolución DGH-044-2019";
                                                                clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                                clineaDetalle.exoneracion1_articulo = 1;
                                                                clineaDetalle.exoneracion1_inciso = 0;
                                                                clineaDetalle.exoneracion1_institucion = "01";
                                                                clineaDetalle.exoneracion1_institucion_otros = "";


                                                                clineaDetalle.exoneracion1_fecha_doc = new DateTime(2019, 07, 29);
                                                                break;
                                                            case "08":
                                                                clineaDetalle.exoneracion1_numero_doc = "Ley IVA 6826";
                                                                clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                                clineaDetalle.exoneracion1_articulo = 8;
                                                                clineaDetalle.exoneracion1_inciso = 2;
                                                                clineaDetalle.exoneracion1_institucion = "01";
                                                                clineaDetalle.exoneracion1_institucion_otros = "";
                                                                clineaDetalle.exoneracion1_fecha_doc = new DateTime(2019, 07, 01);
                                                                break;
                                                            default:
                                                                // A type of '0' (from an empty TIPODOCEX) or '01' is
                                                                // sent as '04'. For example, '1' is padded to '01'
                                                                // and then becomes '04'.
                                                                if (clineaDetalle.exoneracion1_tipo_doc == "0" || clineaDetalle.exoneracion1_tipo_doc == "01") clineaDetalle.exoneracion1_tipo_doc = "04";

                                                                // FECHAEXO is read through the hu-HU culture, like
                                                                // FECHACREA. A value that cannot be parsed throws
                                                                // before the inner try, so the outer catch turns the
                                                                // exoneration off for this line.
                                                                DateTime infoFechaExoneracion = Convert.ToDateTime(Convert.ToString(tabla.Rows[i]["FECHAEXO"], new System.Globalization.CultureInfo("hu-HU")), new System.Globalization.CultureInfo("hu-HU"));
                                                                clineaDetalle.exoneracion1_fecha_doc = infoFechaExoneracion;
                                                                try
                                                                {
                                                                    clineaDetalle.exoneracion1_tipo_doc_otro = Convert.ToString(tabla.Rows[i]["TIPDOCOTRO"]);
                                                                    // ARTICULOEX and INCISOEX are used only when they
                                                                    // are neither blank nor zero; otherwise 0 is sent.
                                                                    if (!string.IsNullOrWhiteSpace(Convert.ToString(tabla.Rows[i]["ARTICULOEX"])) && Convert.ToInt32(tabla.Rows[i]["ARTICULOEX"]) != 0) clineaDetalle.exoneracion1_articulo = Convert.ToInt32(tabla.Rows[i]["ARTICULOEX"]);
                                                                    else clineaDetalle.exoneracion1_articulo = 0;
                                                                    if (!string.IsNullOrWhiteSpace(Convert.ToString(tabla.Rows[i]["INCISOEX"])) && Convert.ToInt32(tabla.Rows[i]["INCISOEX"]) != 0)
                                                                        clineaDetalle.exoneracion1_inciso = Convert.ToInt32(tabla.Rows[i]["INCISOEX"]);
                                                                    else clineaDetalle.exoneracion1_inciso = 0;

                                                                    // INSTIEX is padded to two characters, and an empty
                                                                    // value or '0' becomes '01'. For example, '5' gives
                                                                    // '05'.
                                                                    if (Convert.ToString(tabla.Rows[i]["INSTIEX"]).Length > 1)
                                                                        clineaDetalle.exoneracion1_institucion = Convert.ToString(tabla.Rows[i]["INSTIEX"]);
                                                                    else clineaDetalle.exoneracion1_institucion = "0" + Convert.ToString(tabla.Rows[i]["INSTIEX"]);
                                                                    if (string.IsNullOrWhiteSpace(clineaDetalle.exoneracion1_institucion) || clineaDetalle.exoneracion1_institucion == "0") clineaDetalle.exoneracion1_institucion = "01";
                                                                    // INSTIEXNOM is copied as given and may be empty.
                                                                    clineaDetalle.exoneracion1_institucion_otros = Convert.ToString(tabla.Rows[i]["INSTIEXNOM"]);

                                                                }
                                                                catch
                                                                {
                                                                    // A failure while reading any of these columns
                                                                    // resets all of them to the defaults, including
                                                                    // institution '01'. The date already read from
                                                                    // FECHAEXO is kept.
                                                                    clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                                    clineaDetalle.exoneracion1_articulo = 0;
                                                                    clineaDetalle.exoneracion1_inciso = 0;
                                                                    clineaDetalle.exoneracion1_institucion = "01";
                                                                    clineaDetalle.exoneracion1_institucion_otros = "";
                                                                }

                                                                break;
                                                        }
                                                    }
                                                    // The exonerated rate is IMPEXONERA as a percentage
                                                    // of base_imponible, rounded to a whole percent with
                                                    // banker's rounding. For example, IMPEXONERA 6.5 on
                                                    // a base of 100 gives 6.5, which rounds to 6, so the
                                                    // exonerated amount is 6.00. A zero base_imponible
                                                    // throws DivideByZeroException, and the catch below
                                                    // sets exoneracion1_incluir to 0.
                                                    clineaDetalle.exoneracion1_tarifa_exonerada = (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["IMPEXONERA"]) / clineaDetalle.base_imponible) * 100;
                                                    clineaDetalle.exoneracion1_tarifa_exonerada = Math.Round(clineaDetalle.exoneracion1_tarifa_exonerada, 0);
                                                    clineaDetalle.exoneracion1_monto_exoneracion = Math.Round(clineaDetalle.base_imponible * (clineaDetalle.exoneracion1_tarifa_exonerada / 100), 2);
                                                    // Net tax is the tax minus the exonerated amount;
                                                    // for example, 13.00 − 6.00 = 7.00.
                                                    clineaDetalle.impuesto_neto = clineaDetalle.impuesto1_monto - clineaDetalle.exoneracion1_monto_exoneracion;

                                                    // Records that an exoneration was applied, so the
                                                    // line total uses impuesto_neto.
                                                    conTributacion = false;
                                                }
                                                else clineaDetalle.exoneracion1_incluir = 0;
                                            }
                                            else clineaDetalle.exoneracion1_incluir = 0;
                                        }
                                        catch
                                        {
                                            // Any failure in the exoneration block, including the
                                            // API call, leaves the line marked as not exonerated.
                                            // Values set before the failure stay on the record and
                                            // still go into the INSERT.
                                            clineaDetalle.exoneracion1_incluir = 0;
                                        }

                                        // For a line without exoneration, impuesto_neto equals
                                        // impuesto1_monto, so both branches give the same total;
                                        // for example, 10.37 + 1.35 = 11.72.
                                        if (conTributacion)
                                        {
                                            clineaDetalle.monto_total_linea = Math.Round(clineaDetalle.subtotal + clineaDetalle.impuesto1_monto, 2);
                                        }
                                        else clineaDetalle.monto_total_linea = Math.Round(clineaDetalle.subtotal + clineaDetalle.impuesto_neto, 2);

                                        // The header id is looked up by key for each line. The
                                        // header was inserted above unless incluirNC1_2025 is
                                        // false, and in that case this line is not inserted
                                        // either.
                                        int idEncLinea = baseDatos.obtenerIdEncabezado(clineaDetalle.clave);

                                        // tipo_transaccion is '01' in this INSERT. The second-tax
                                        // and second-exoneration fields are never set on this
                                        // path, so they go in as '', 0 and the default DateTime.
                                        // The same holds for exoneracion1_fecha_doc on a line
                                        // without exoneration.
                                        string query1 = "INSERT INTO LINEA (" +
                                                         "`id_encabezado`, " +
                                                         "`clave`, " +
                                                         "`numero_linea`," +
                                                         "`codigo_cabys`," +
                                                         "`tipo_transaccion`, " +
                                                         "`tipo_cod_producto`," +
                                                         "`codigo_producto`, " +
                                                         "`servicio`, " +
                                                         "`cantidad`, " +
                                                         "`unidad_medida`," +
                                                         "`detalle`," +
                                                         "`precio_unitario`, " +

                                            "`monto_total`, " +
                                            "`codigo_descuento`, " +
                                            "`monto_descuento`, " +
                                            "`naturaleza_descuento`," +
                                            "`subtotal`," +
                                            "`base_imponible`, " +
                                            "`impuesto1_codigo`," +
                                            "impuesto1_codigo_tarifa, " +

                                            "`impuesto1_tarifa`, " +
                                            "`impuesto1_monto`, " +
                                            "`exoneracion1_incluir`, " +
                                            "`exoneracion1_tipo_doc`, " +
                                            "`exoneracion1_tipo_doc_otro`, " +
                                            "`exoneracion1_numero_doc`, " +
                                            "`exoneracion1_articulo`, " +
                                            "`exoneracion1_inciso`, " +
                                            "`exoneracion1_institucion`, " +
                                            "`exoneracion1_institucion_otros`, " +
                                            "`exoneracion1_fecha_doc`, " +
                                            "`exoneracion1_monto_exoneracion`, " +
                                            "`exoneracion1_tarifa_exonerada`, " +
                                            "`impuesto2_codigo`, " +

                                            "`impuesto2_tarifa`, " +
                                            "`impuesto2_monto`, " +
                                            "`exoneracion2_incluir`, " +
                                            "`exoneracion2_tipo_doc`, " +
                                            "`exoneracion2_numero_doc`, " +
                                            "`exoneracion2_institucion`, " +
                                            "`exoneracion2_fecha_doc`, " +
                                            "`exoneracion2_monto_exoneracion`, " +
                                            "`exoneracion2_tarifa_exonerada`," +
                                            "`impuesto_neto`," +
                                            "`registro_medicamento`," +
                                            "`forma_farmaceutica`, " +
                                            "`monto_total_linea`)" +


                                            " VALUE ( " + "'" + idEncLinea + "'," + "'" + EscaparSql(clineaDetalle.clave) + "', " + "'" + clineaDetalle.numero_linea + "', " + "'" + EscaparSql(clineaDetalle.codigo_cabys) + "'," + "'01','" + EscaparSql(clineaDetalle.tipo_cod_producto) + "'," + @"'" + EscaparSql(clineaDetalle.codigo_producto) + "', " + "'" + clineaDetalle.servicio + "', " +
                                            "'" + clineaDetalle.cantidad + "', " +
                                            "'" + EscaparSql(clineaDetalle.unidad_medida) + "', " +
                                            "'" + EscaparSql(clineaDetalle.detalle.Replace("'", "")) + "', " +
                                            "'" + clineaDetalle.precio_unitario + "'," +

                                            "'" + clineaDetalle.monto_total + "', " +
                                            "'" + EscaparSql(clineaDetalle.codigo_descuento) + "', " +
                                            "'" + clineaDetalle.monto_descuento + "', " +
                                            "'" + EscaparSql(clineaDetalle.naturaleza_descuento) + "', " +
                                            "'" + clineaDetalle.subtotal + "', " +
                                            "'" + clineaDetalle.base_imponible + "', " +
                                            "'" + EscaparSql(clineaDetalle.impuesto1_codigo) + "', " +

                                            "'" + EscaparSql(clineaDetalle.impuesto1_codigo_tarifa) + "', " +

                                            "'" + clineaDetalle.impuesto1_tarifa + "', " +
                                            "'" + clineaDetalle.impuesto1_monto + "', " +
                                            "'" + clineaDetalle.exoneracion1_incluir + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion1_tipo_doc) + "', " +

                                            "'" + EscaparSql(clineaDetalle.exoneracion1_tipo_doc_otro) + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion1_numero_doc) + "', " +
                                            "'" + clineaDetalle.exoneracion1_articulo + "', " +
                                            "'" + clineaDetalle.exoneracion1_inciso + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion1_institucion) + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion1_institucion_otros) + "', " +
                                            "'" + clineaDetalle.exoneracion1_fecha_doc + "', " +
                                            "'" + clineaDetalle.exoneracion1_monto_exoneracion + "', " +
                                            "'" + clineaDetalle.exoneracion1_tarifa_exonerada + "', " +
                                            "'" + EscaparSql(clineaDetalle.impuesto2_codigo) + "', " +

                                            "'" + clineaDetalle.impuesto2_tarifa + "', " +
                                            "'" + clineaDetalle.impuesto2_monto + "', " +
                                            "'" + clineaDetalle.exoneracion2_incluir + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion2_tipo_doc) + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion2_numero_doc) + "', " +
                                            "'" + EscaparSql(clineaDetalle.exoneracion2_institucion) + "', " +
                                            "'" + clineaDetalle.exoneracion2_fecha_doc + "', " +
                                            "'" + clineaDetalle.exoneracion2_monto_exoneracion + "', " +
                                            "'" + clineaDetalle.exoneracion2_tarifa_exonerada + "'," +
                                            "'" + clineaDetalle.impuesto_neto + "'," +
                                            "'" + EscaparSql(clineaDetalle.registro_medicamento) + "'," +
                                            "'" + EscaparSql(clineaDetalle.forma_farmaceutica) + "', " +
                                            "'" + clineaDetalle.monto_total_linea + "')";

                                        // The line is inserted only when the header was inserted.
                                        if (incluirNC1_2025)
                                        {
                                            baseDatos.actualizarTablas(query1);
                                        }

                                    }


                                }

                            }

                            else
                            {// registrar una sola linea
                                // registrarline builds the single line from row i of the source
                                // table, under the same key.
                                if (incluirNC1_2025)
                                {
                                    baseDatos.registrarline(tabla, i, clinea.clave);
                                }
                            }

                            string comillas = "\"";
                            // Marks the document as done by FACTURA and SERIE, with SERIE in
                            // double quotes. This also runs when incluirNC1_2025 blocked the
                            // inserts, so a note without a referenced document is not retried.
                            baseDatos.modificarEstado("UPDATE TABLA250 SET TRIBUTA = 'TERMINADO' WHERE FACTURA = " + tabla.Rows[i]["FACTURA"] + " and SERIE= " + comillas + tabla.Rows[i]["SERIE"] + comillas);


                        }
                        else
                        {
                           /// linea esta repetida 


                            //EXISTE EL ENCABEZADO
                            clineaDetalle = new clsRegistroGS();
                            // This branch handles a header that was stored before. Its lines are
                            // rebuilt if none are stored under its id, or only the first ones.
                            int idEnc = 0;
                            idEnc = baseDatos.obtenerIdEncabezado(clinea.clave);
                            // count is the number of the last stored line: a run that failed
                            // partway stored only the first lines, so those after it are inserted now.
                            int count = baseDatos.validarRepetidosLineas(idEnc);
                            // The detail rows are fetched again so that their count can be
                            // compared with the number of stored lines.
                            infoFacturaDetalle = baseDatos.obtenerDetalleFacturas(numFactura, Convert.ToString(tabla.Rows[i]["SERIE"]));

                            // validar cantidad de registros , si la cantidad es mayor que uno no entrar
                            if (count == 0 || count < infoFacturaDetalle.Rows.Count)
                            {
                                // TOMO ID  Y PROCESO INSERCION  EN LA TABLA LINEA

                                if (infoFacturaDetalle.Rows.Count > 0)
                                {
                                    for (int j = 0; j <= (infoFacturaDetalle.Rows.Count - 1); j++)
                                    {

                                        clineaDetalle = new clsRegistroGS();

                                        if (!(infoFacturaDetalle.Rows[j]["Cantidad"] is DBNull) && j + 1 > count)
                                        {


                                            clineaDetalle.clave = clinea.clave;
                                            clineaDetalle.numero_linea = (j + 1);
                                            clineaDetalle.partida_arancelaria = "0";
                                            // codigo_cabys starts empty and is replaced from CABYS
                                            // a few lines below.
                                            clineaDetalle.codigo_cabys = "";
                                            clineaDetalle.tipo_cod_producto = "01";
                                            clineaDetalle.codigo_producto = Convert.ToString(infoFacturaDetalle.Rows[j]["CODIGO"]);
                                            clineaDetalle.servicio = Convert.ToInt32(infoFacturaDetalle.Rows[j]["FAMILIA"]) == 98 ? 1 : 0;
                                            clineaDetalle.cantidad = Convert.ToDecimal(infoFacturaDetalle.Rows[j]["CANTIDAD"]);
                                            clineaDetalle.unidad_medida = Convert.ToInt32(infoFacturaDetalle.Rows[j]["FAMILIA"]) == 98 ? "Sp" : "Unid";
                                            clineaDetalle.detalle = Convert.ToString(infoFacturaDetalle.Rows[j]["ARTICULO"]);


                                            try
                                            {
                                                if (clinea.emisor_identificacion == "3101060352") clineaDetalle.detalle = clineaDetalle.detalle + " " + Convert.ToString(infoFacturaDetalle.Rows[j]["ARTICULO2"]);

                                            }
                                            catch
                                            {

                                            }
                                            clineaDetalle.precio_unitario = Convert.ToDecimal(infoFacturaDetalle.Rows[j]["PVENTA"]);
                                            clineaDetalle.codigo_cabys = Convert.ToString(infoFacturaDetalle.Rows[j]["CABYS"]);
                                            // On this path the total is the exact product, with no
                                            // rounding, so 3 × 1.335 stays 4.005.
                                            clineaDetalle.monto_total = clineaDetalle.cantidad * clineaDetalle.precio_unitario;

                                            // HACER CALCULO DESCUENTO
                                            if ((infoFacturaDetalle.Rows[j]["DESCUENTO"]) is DBNull)
                                            {
                                                clineaDetalle.monto_descuento = 0;
                                            }
                                            else
                                            {

                                                // Same percentage discount and five-decimal cut as
                                                // for a new header.
                                                if (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["DESCUENTO"]) <= 0) clineaDetalle.monto_descuento = 0;
                                                else
                                                {
                                                    clineaDetalle.monto_descuento = (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["DESCUENTO"]) / 100) * (clineaDetalle.monto_total);
                                                    clineaDetalle.monto_descuento = Truncate(clineaDetalle.monto_descuento, 5);
                                                }

                                            }

                                            if (clineaDetalle.monto_descuento > 0)
                                            {
                                                clineaDetalle.naturaleza_descuento = "Descuento Comercial";
                                                clineaDetalle.codigo_descuento = "07";
                                            }
                                            else
                                            {
                                                clineaDetalle.naturaleza_descuento = "";
                                                clineaDetalle.codigo_descuento = "";
                                            }

                                            // Because monto_total is not rounded here, the
                                            // subtotal and the values derived from it can carry
                                            // more than two decimals.
                                            clineaDetalle.subtotal = (clineaDetalle.monto_total - clineaDetalle.monto_descuento);

                                            if (Convert.ToString(infoFacturaDetalle.Rows[j]["CODIMPU"]).Length > 1) clineaDetalle.impuesto1_codigo = Convert.ToString(infoFacturaDetalle.Rows[j]["CODIMPU"]);
                                            else clineaDetalle.impuesto1_codigo = "0" + Convert.ToString(infoFacturaDetalle.Rows[j]["CODIMPU"]);

                                            if (Convert.ToString(infoFacturaDetalle.Rows[j]["TARIFA"]).Length > 1) clineaDetalle.impuesto1_codigo_tarifa = Convert.ToString(infoFacturaDetalle.Rows[j]["TARIFA"]);
                                            else clineaDetalle.impuesto1_codigo_tarifa = "0" + Convert.ToString(infoFacturaDetalle.Rows[j]["TARIFA"]);

                                            try
                                            {
                                                // Same base_imponible rule as above: a positive base
                                                // percentage scales the subtotal, and a failure to
                                                // read base uses the whole subtotal.
                                                if (Convert.ToInt32(infoFacturaDetalle.Rows[j]["base"]) > 0)
                                                {
                                                    clineaDetalle.base_imponible = clineaDetalle.subtotal * (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["base"]) / 100);
                                                }

                                            }
                                            catch
                                            {
                                                clineaDetalle.base_imponible = clineaDetalle.subtotal;
                                            }


                                            //*****************
                                            try
                                            {
                                                clineaDetalle.registro_medicamento = Convert.ToString(infoFacturaDetalle.Rows[j]["REGISTRO"]);
                                            }
                                            catch
                                            {
                                                clineaDetalle.registro_medicamento = "";
                                            }


                                            try
                                            {
                                                clineaDetalle.forma_farmaceutica = Convert.ToString(infoFacturaDetalle.Rows[j]["FORMA"]);

                                            }
                                            catch
                                            {
                                                clineaDetalle.forma_farmaceutica = "";
                                            }





                                            // Same rate column; a value that is not numeric
                                            // throws, and the row is logged.
                                            clineaDetalle.impuesto1_tarifa = Convert.ToDecimal(infoFacturaDetalle.Rows[j]["IMPUESTO"]);

                                            if (clineaDetalle.impuesto1_tarifa > 0)
                                            {

                                                // Same tax rule: code '08' applies the rate to the
                                                // subtotal, and other codes apply it to
                                                // base_imponible. The result is cut to five decimals
                                                // and then rounded to two.
                                                if (clineaDetalle.impuesto1_codigo != "08")
                                                {
                                                    clineaDetalle.impuesto1_monto = (clineaDetalle.impuesto1_tarifa / 100) * clineaDetalle.base_imponible;
                                                }
                                                else clineaDetalle.impuesto1_monto = (clineaDetalle.impuesto1_tarifa / 100) * clineaDetalle.subtotal;


                                                clineaDetalle.impuesto1_monto = Truncate(clineaDetalle.impuesto1_monto, 5);

                                            }
                                            else clineaDetalle.impuesto1_monto = 0;


                                            clineaDetalle.impuesto1_monto = Math.Round(clineaDetalle.impuesto1_monto, 2);

                                            // Net tax again starts equal to the tax.
                                            clineaDetalle.impuesto_neto = clineaDetalle.impuesto1_monto;








                                            ////Exoneracion 





                                            try
                                            {
                                                // Same exoneration rules as on the new-header path.
                                                // The data is again read from the document row and
                                                // looked up once per line.
                                                if (!(tabla.Rows[i]["INCLUIREXO"] is DBNull))
                                                {
                                                    if (Convert.ToInt32(tabla.Rows[i]["INCLUIREXO"]) == 1)
                                                    {
                                                        clineaDetalle.exoneracion1_incluir = 1;
                                                        clineaDetalle.exoneracion1_numero_doc = Convert.ToString(tabla.Rows[i]["NUMDOC"]);

                                                        Welravel.ConsultasAPI consultasAPI = new Welravel.ConsultasAPI();

                                                        // Data returned through ConsultasAPI takes
                                                        // precedence, as on the other path.
                                                        DataTable infoExoneracion = consultasAPI.ObtenerDatosExoneracion(clineaDetalle.exoneracion1_numero_doc);
                                                        if (infoExoneracion.Rows.Count > 0)
                                                        {

                                                            clineaDetalle.exoneracion1_tipo_doc = Convert.ToString(infoExoneracion.Rows[0]["tipoDocumento"]);
                                                            clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                            clineaDetalle.exoneracion1_articulo = 0;
                                                            clineaDetalle.exoneracion1_inciso = 0;
                                                            clineaDetalle.exoneracion1_institucion = Convert.ToString(infoExoneracion.Rows[0]["codigoInstitucion"]);
                                                            clineaDetalle.exoneracion1_institucion_otros = "";
                                                            System.Globalization.CultureInfo MyCultureInfo2 = new System.Globalization.CultureInfo("hu-HU");


                                                            // This path parses fechaEmision with its own hu-HU
                                                            // culture object.
                                                            DateTime infoFechaExoneracion = Convert.ToDateTime(infoExoneracion.Rows[0]["fechaEmision"], MyCultureInfo2);



                                                            clineaDetalle.exoneracion1_fecha_doc = infoFechaExoneracion;
                                                        }
                                                        else
                                                        {

                                                            if (Convert.ToString(tabla.Rows[i]["TIPODOCEX"]).Length > 1) clineaDetalle.exoneracion1_tipo_doc = Convert.ToString(tabla.Rows[i]["TIPODOCEX"]);
                                                            else clineaDetalle.exoneracion1_tipo_doc = "0" + Convert.ToString(tabla.Rows[i]["TIPODOCEX"]);

                                                            // Same fixed values for types '02' and '08' as on
                                                            // the new-header path.
                                                            switch (clineaDetalle.exoneracion1_tipo_doc)
                                                            {
                                                                case "02":
                                                                    clineaDetalle.exoneracion1_numero_doc = "Resolución DGH-044-2019";
                                                                    clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                                    clineaDetalle.exoneracion1_articulo = 1;
                                                                    clineaDetalle.exoneracion1_inciso = 0;
                                                                    clineaDetalle.exoneracion1_institucion = "01";
                                                                    clineaDetalle.exoneracion1_institucion_otros = "";


                                                                    clineaDetalle.exoneracion1_fecha_doc = new DateTime(2019, 07, 29);
                                                                    break;
                                                                case "08":
                                                                    clineaDetalle.exoneracion1_numero_doc = "Ley IVA 6826";
                                                                    clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                                    clineaDetalle.exoneracion1_articulo = 8;
                                                                    clineaDetalle.exoneracion1_inciso = 2;
                                                                    clineaDetalle.exoneracion1_institucion = "01";
                                                                    clineaDetalle.exoneracion1_institucion_otros = "";
                                                                    clineaDetalle.exoneracion1_fecha_doc = new DateTime(2019, 07, 01);
                                                                    break;
                                                                default:



                                                                    // A type of '0' or '01' is again sent as '04'.
                                                                    if (clineaDetalle.exoneracion1_tipo_doc == "0" || clineaDetalle.exoneracion1_tipo_doc == "01") clineaDetalle.exoneracion1_tipo_doc = "04";

                                                                    // A FECHAEXO that cannot be parsed throws before the
                                                                    // inner try, and the outer catch turns the
                                                                    // exoneration off.
                                                                    DateTime infoFechaExoneracion = Convert.ToDateTime(Convert.ToString(tabla.Rows[i]["FECHAEXO"], new System.Globalization.CultureInfo("hu-HU")), new System.Globalization.CultureInfo("hu-HU"));
                                                                    clineaDetalle.exoneracion1_fecha_doc = infoFechaExoneracion;
                                                                    try
                                                                    {
                                                                        clineaDetalle.exoneracion1_tipo_doc_otro = Convert.ToString(tabla.Rows[i]["TIPDOCOTRO"]);
                                                                        if (!string.IsNullOrWhiteSpace(Convert.ToString(tabla.Rows[i]["ARTICULOEX"])) && Convert.ToInt32(tabla.Rows[i]["ARTICULOEX"]) != 0) clineaDetalle.exoneracion1_articulo = Convert.ToInt32(tabla.Rows[i]["ARTICULOEX"]);
                                                                        else clineaDetalle.exoneracion1_articulo = 0;
                                                                        if (!string.IsNullOrWhiteSpace(Convert.ToString(tabla.Rows[i]["INCISOEX"])) && Convert.ToInt32(tabla.Rows[i]["INCISOEX"]) != 0) clineaDetalle.exoneracion1_inciso = Convert.ToInt32(tabla.Rows[i]["INCISOEX"]);
                                                                        else clineaDetalle.exoneracion1_inciso = 0;

                                                                        if (Convert.ToString(tabla.Rows[i]["INSTIEX"]).Length > 1) clineaDetalle.exoneracion1_institucion = Convert.ToString(tabla.Rows[i]["INSTIEX"]);
                                                                        else clineaDetalle.exoneracion1_institucion = "0" + Convert.ToString(tabla.Rows[i]["INSTIEX"]);
                                                                        if (string.IsNullOrWhiteSpace(clineaDetalle.exoneracion1_institucion) || clineaDetalle.exoneracion1_institucion == "0") clineaDetalle.exoneracion1_institucion = "01";
                                                                        clineaDetalle.exoneracion1_institucion_otros = Convert.ToString(tabla.Rows[i]["INSTIEXNOM"]);

                                                                    }
                                                                    catch
                                                                    {
                                                                        clineaDetalle.exoneracion1_tipo_doc_otro = "";
                                                                        clineaDetalle.exoneracion1_articulo = 0;
                                                                        clineaDetalle.exoneracion1_inciso = 0;
                                                                        clineaDetalle.exoneracion1_institucion = "01";
                                                                        clineaDetalle.exoneracion1_institucion_otros = "";
                                                                    }

                                                                    break;
                                                            }
                                                        }
                                                        // Same exonerated-rate formula: IMPEXONERA over
                                                        // base_imponible, as a whole percentage. A zero base
                                                        // is caught below in the same way.
                                                        clineaDetalle.exoneracion1_tarifa_exonerada = (Convert.ToDecimal(infoFacturaDetalle.Rows[j]["IMPEXONERA"]) / clineaDetalle.base_imponible) * 100;
                                                        clineaDetalle.exoneracion1_tarifa_exonerada = Math.Round(clineaDetalle.exoneracion1_tarifa_exonerada, 0);
                                                        clineaDetalle.exoneracion1_monto_exoneracion = Math.Round(clineaDetalle.base_imponible * (clineaDetalle.exoneracion1_tarifa_exonerada / 100), 2);
                                                        // Net tax minus the exonerated amount, as above.
                                                        clineaDetalle.impuesto_neto = clineaDetalle.impuesto1_monto - clineaDetalle.exoneracion1_monto_exoneracion;

                                                        conTributacion = false;
                                                    }
                                                    else clineaDetalle.exoneracion1_incluir = 0;
                                                }
                                                else clineaDetalle.exoneracion1_incluir = 0;
                                            }
                                            catch
                                            {
                                                clineaDetalle.exoneracion1_incluir = 0;
                                            }

                                            // Same rule for the line total as on the new-header
                                            // path.
                                            if (conTributacion)
                                            {
                                                clineaDetalle.monto_total_linea = Math.Round(clineaDetalle.subtotal + clineaDetalle.impuesto1_monto, 2);
                                            }
                                            else clineaDetalle.monto_total_linea = Math.Round(clineaDetalle.subtotal + clineaDetalle.impuesto_neto, 2);




                                            // On this path the second-tax and second-exoneration
                                            // fields are set to empty and zero before the INSERT.
                                            // exoneracion2_tipo_doc and exoneracion2_fecha_doc
                                            // keep their defaults.
                                            clineaDetalle.impuesto2_codigo = "";
                                            clineaDetalle.impuesto2_tarifa = 0;
                                            clineaDetalle.impuesto2_monto = 0;
                                            clineaDetalle.exoneracion2_incluir = 0;
                                            clineaDetalle.exoneracion2_numero_doc = "";
                                            clineaDetalle.exoneracion2_institucion = "";
                                            clineaDetalle.exoneracion2_monto_exoneracion = 0;
                                            clineaDetalle.exoneracion2_tarifa_exonerada = 0;

                                            // The id comes from the header stored by an earlier
                                            // run.
                                            int idEncLinea = baseDatos.obtenerIdEncabezado(clineaDetalle.clave);

                                            // Same column list and value order as the LINEA insert
                                            // for a new header, with tipo_transaccion again '01'.
                                            string query1 = "INSERT INTO LINEA (" +
                                                             "`id_encabezado`, " +
                                                             "`clave`, " +
                                                             "`numero_linea`," +
                                                             "`codigo_cabys`," +
                                                             "`tipo_transaccion`, " +
                                                             "`tipo_cod_producto`," +
                                                             "`codigo_producto`, " +
                                                             "`servicio`, " +
                                                             "`cantidad`, " +
                                                             "`unidad_medida`," +
                                                             "`detalle`," +
                                                             "`precio_unitario`, " +

                                                "`monto_total`, " +
                                                "`codigo_descuento`, " +
                                                "`monto_descuento`, " +
                                                "`naturaleza_descuento`," +
                                                "`subtotal`," +
                                                "`base_imponible`, " +
                                                "`impuesto1_codigo`," +
                                                "impuesto1_codigo_tarifa, " +

                                                "`impuesto1_tarifa`, " +
                                                "`impuesto1_monto`, " +
                                                "`exoneracion1_incluir`, " +
                                                "`exoneracion1_tipo_doc`, " +
                                                "`exoneracion1_tipo_doc_otro`, " +
                                                "`exoneracion1_numero_doc`, " +
                                                "`exoneracion1_articulo`, " +
                                                "`exoneracion1_inciso`, " +
                                                "`exoneracion1_institucion`, " +
                                                "`exoneracion1_institucion_otros`, " +
                                                "`exoneracion1_fecha_doc`, " +
                                                "`exoneracion1_monto_exoneracion`, " +
                                                "`exoneracion1_tarifa_exonerada`, " +
                                                "`impuesto2_codigo`, " +

                                                "`impuesto2_tarifa`, " +
                                                "`impuesto2_monto`, " +
                                                "`exoneracion2_incluir`, " +
                                                "`exoneracion2_tipo_doc`, " +
                                                "`exoneracion2_numero_doc`, " +
                                                "`exoneracion2_institucion`, " +
                                                "`exoneracion2_fecha_doc`, " +
                                                "`exoneracion2_monto_exoneracion`, " +
                                                "`exoneracion2_tarifa_exonerada`," +
                                                "`impuesto_neto`," +
                                                "`registro_medicamento`," +
                                                "`forma_farmaceutica`, " +
                                                "`monto_total_linea`)" +


                                                " VALUE ( " + "'" + idEncLinea + "'," + "'" + EscaparSql(clineaDetalle.clave) + "', " + "'" + clineaDetalle.numero_linea + "', " + "'" + EscaparSql(clineaDetalle.codigo_cabys) + "'," + "'01','" + EscaparSql(clineaDetalle.tipo_cod_producto) + "'," + @"'" + EscaparSql(clineaDetalle.codigo_producto) + "', " + "'" + clineaDetalle.servicio + "', " +
                                                "'" + clineaDetalle.cantidad + "', " +
                                                "'" + EscaparSql(clineaDetalle.unidad_medida) + "', " +
                                                "'" + EscaparSql(clineaDetalle.detalle.Replace("'", "")) + "', " +
                                                "'" + clineaDetalle.precio_unitario + "'," +

                                                "'" + clineaDetalle.monto_total + "', " +
                                                "'" + EscaparSql(clineaDetalle.codigo_descuento) + "', " +
                                                "'" + clineaDetalle.monto_descuento + "', " +
                                                "'" + EscaparSql(clineaDetalle.naturaleza_descuento) + "', " +
                                                "'" + clineaDetalle.subtotal + "', " +
                                                "'" + clineaDetalle.base_imponible + "', " +
                                                "'" + EscaparSql(clineaDetalle.impuesto1_codigo) + "', " +

                                                "'" + EscaparSql(clineaDetalle.impuesto1_codigo_tarifa) + "', " +

                                                "'" + clineaDetalle.impuesto1_tarifa + "', " +
                                                "'" + clineaDetalle.impuesto1_monto + "', " +
                                                "'" + clineaDetalle.exoneracion1_incluir + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion1_tipo_doc) + "', " +

                                                "'" + EscaparSql(clineaDetalle.exoneracion1_tipo_doc_otro) + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion1_numero_doc) + "', " +
                                                "'" + clineaDetalle.exoneracion1_articulo + "', " +
                                                "'" + clineaDetalle.exoneracion1_inciso + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion1_institucion) + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion1_institucion_otros) + "', " +
                                                "'" + clineaDetalle.exoneracion1_fecha_doc + "', " +
                                                "'" + clineaDetalle.exoneracion1_monto_exoneracion + "', " +
                                                "'" + clineaDetalle.exoneracion1_tarifa_exonerada + "', " +
                                                "'" + EscaparSql(clineaDetalle.impuesto2_codigo) + "', " +

                                                "'" + clineaDetalle.impuesto2_tarifa + "', " +
                                                "'" + clineaDetalle.impuesto2_monto + "', " +
                                                "'" + clineaDetalle.exoneracion2_incluir + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion2_tipo_doc) + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion2_numero_doc) + "', " +
                                                "'" + EscaparSql(clineaDetalle.exoneracion2_institucion) + "', " +
                                                "'" + clineaDetalle.exoneracion2_fecha_doc + "', " +
                                                "'" + clineaDetalle.exoneracion2_monto_exoneracion + "', " +
                                                "'" + clineaDetalle.exoneracion2_tarifa_exonerada + "'," +
                                                "'" + clineaDetalle.impuesto_neto + "'," +
                                                "'" + EscaparSql(clineaDetalle.registro_medicamento) + "'," +
                                                "'" + EscaparSql(clineaDetalle.forma_farmaceutica) + "', " +
                                                "'" + clineaDetalle.monto_total_linea + "')";
                                            // Lines are inserted only while incluirNC1_2025 holds,
                                            // so a note without a referenced document does not get
                                            // its missing lines either.
                                            if (incluirNC1_2025)
                                            {
                                                baseDatos.actualizarTablas(query1);
                                            }
                                        }


                                    }

                                }

                                else
                                {// registrar una sola linea
                                    if (incluirNC1_2025)
                                    {
                                        // With no detail rows, registrarline is called again for
                                        // the single line taken from the document row.
                                        baseDatos.registrarline(tabla, i, clinea.clave);
                                    }
                                }
                                // Cuando sale un error con la factura asignar el valor para que no me de error en el envio de notasdeCreito1
                                string comillas = "\"";
                                // The document is marked done after its missing lines are
                                // inserted.
                                baseDatos.modificarEstado("UPDATE TABLA250 SET TRIBUTA = 'TERMINADO' WHERE FACTURA = " + tabla.Rows[i]["FACTURA"] + " and SERIE= " + comillas + tabla.Rows[i]["SERIE"] + comillas);

                            }
                            else
                            {
                                // All lines are already stored, because count is at least the
                                // number of detail rows, so the row is only marked done.
                                string comillas = "\"";
                                // la factura ya fue procesada pero falta marcarlo con terminado
                                baseDatos.modificarEstado("UPDATE TABLA250 SET TRIBUTA = 'TERMINADO' WHERE FACTURA = " + tabla.Rows[i]["FACTURA"] + " and SERIE= " + comillas + tabla.Rows[i]["SERIE"] + comillas);
                            }






                        }

                    }
                }
                catch (Exception err)
                {
                    // Any failure for a row ends up here. The document number, the error text and
                    // its stack trace are written through a new clsDataBase, and the loop goes on
                    // with the next row. The row is not marked TERMINADO, so it is read again on a
                    // later call. A header inserted before the failure is then found by its key,
                    // and the branch for stored headers adds the lines it lacks.
                    var factura = Convert.ToString(tabla.Rows[i]["FACTURA"]);
                    clsDataBase datab = new clsDataBase();
                    datab.RegistrarError("Numero de Factura: " + factura + ", Error ocurrido dentro de la clase clsRegistroGS: " + Environment.NewLine +
                       err.Message + ", StackTrace:  " + err.StackTrace);

                }

            }

        }



    }
}
