/*
 * Loads the line rows that belong to one receipt header from recibo_linea, validates the amount
 * and tax fields of each row and collects the results in registros. ObtenerDetalle reads the
 * header's id, queries the lines and refills registros through DetalleDeTablaALista on each call.
 * Rows that fail validation are still added, but the failure is reported on the header object,
 * whose mensaje_envio gains a line of error text and whose error_recibo_linea flag is set.
 */
using System;
using System.Collections.Generic;

using System.Data;
using EnvioWebService;
    
namespace Welravel
{
    public class ReciboLinea
    {
        /// <summary>
        /// Cleared and refilled on each ObtenerDetalle call; every row adds one entry, failed rows
        /// included, so its count equals the number of rows returned.
        /// </summary>
        public List<ReciboLinea> registros = new List<ReciboLinea>();
        private clsDataBase BaseDatos = new clsDataBase();

        /// <summary>
        /// Used in error messages; it stays 0 when the row fails before this column is read.
        /// </summary>
        public int numero_linea { get; set; }
        public int servicio { get; set; }
        public string detalle { get; set; }
        /// <summary>
        /// monto_total, subtotal, numero_linea, servicio, impuesto1_monto and monto_total_linea are
        /// required, and a NULL in any of them fails the row.
        /// </summary>
        public decimal monto_total { get; set; }
        public decimal subtotal { get; set; }
        public string impuesto1_codigo { get; set; }
        public string impuesto1_codigo_otro { get; set; }
        /// <summary>
        /// Required only when impuesto1_codigo is "01" or "07"; for other codes a NULL column
        /// becomes "".
        /// </summary>
        public string impuesto1_codigo_tarifa { get; set; }
        /// <summary>
        /// May be NULL only when impuesto1_codigo is "08", in which case it is set to 0.
        /// </summary>
        public decimal impuesto1_tarifa { get; set; }
        /// <summary>
        /// NULL is an error only when impuesto1_codigo is "08"; for other codes a NULL leaves this
        /// at 0, and the 0 is written into the DataTable cell rather than here.
        /// </summary>
        public decimal impuesto1_factor_iva { get; set; } //YA NO SE USA
        public decimal impuesto1_monto { get; set; }
        /// <summary>
        /// Optional: when it is not exactly two characters after trimming, the tarifa, factor and
        /// monto fields for impuesto2 keep their defaults.
        /// </summary>
        public string impuesto2_codigo { get; set; }
        public string impuesto2_codigo_otro { get; set; }
        /// <summary>
        /// The impuesto2 tarifa, factor and monto fields follow the same NULL rules as impuesto1's,
        /// but only when impuesto2_codigo has two characters.
        /// </summary>
        public string impuesto2_codigo_tarifa { get; set; }
        public decimal impuesto2_tarifa { get; set; }
        public decimal impuesto2_factor_iva { get; set; } //YA NO SE USA
        public decimal impuesto2_monto { get; set; }
        /// <summary>
        /// A NULL impuesto_neto is allowed and leaves this at 0.
        /// </summary>
        public decimal impuesto_neto { get; set; }
        public decimal monto_total_linea { get; set; }

        public void ObtenerDetalle(ReciboEncabezado recibo_encabezado)
        {   
            // id is an int, so it enters the SQL as plain digits; a header whose id was never
            // filled queries id_encabezado = 0.
            string Query = string.Format(@"SELECT * 
                FROM recibo_linea 
                WHERE id_encabezado = {0}", recibo_encabezado.id);

            DataTable Tabla = BaseDatos.ObtenerConjunto(Query);
            // The header is passed on so line errors can be written onto it.
            DetalleDeTablaALista(Tabla, recibo_encabezado);            
        }
      
        public int EjectarSQL(string Query)
        {
            // Returns the int from clsDataBase.EjecutarSQL unchanged.
            return BaseDatos.EjecutarSQL(Query);
        }

        /// <summary>
        /// A failing row stops at its first error and keeps defaults for every later field, and its
        /// error text goes onto recibo_encabezado rather than onto the line.
        /// </summary>
        private void DetalleDeTablaALista(DataTable Tabla, ReciboEncabezado recibo_encabezado)
        {
            //Borrar los registros anteriores
            this.registros.Clear();

            for (int i = 0; i < Tabla.Rows.Count; i++)
            {
                ReciboLinea registro_recibo_linea = new ReciboLinea();

                // Explicit throws and conversion errors both end in the catch; a NULL text column
                // that is not checked first becomes "" through Convert.ToString.
                try
                {
                    //numero_linea
                    if (Tabla.Rows[i]["numero_linea"] == DBNull.Value)
                        throw new Exception("numero_linea no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.numero_linea = Convert.ToInt32(Tabla.Rows[i]["numero_linea"]);

                    //servicio
                    if (Tabla.Rows[i]["servicio"] == DBNull.Value)
                        throw new Exception("servicio no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.servicio = Convert.ToInt32(Tabla.Rows[i]["servicio"]);

                    //detalle
                    registro_recibo_linea.detalle = Convert.ToString(Tabla.Rows[i]["detalle"]).Trim();

                    //monto_total
                    if (Tabla.Rows[i]["monto_total"] == DBNull.Value)
                        throw new Exception("monto_total no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.monto_total = Convert.ToDecimal(Tabla.Rows[i]["monto_total"]);

                    //subtotal
                    if (Tabla.Rows[i]["subtotal"] == DBNull.Value)
                        throw new Exception("subtotal no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.subtotal = Convert.ToDecimal(Tabla.Rows[i]["subtotal"]);

                    //impuesto1_codigo
                    if (Tabla.Rows[i]["impuesto1_codigo"] == DBNull.Value)
                        throw new Exception("impuesto1_codigo no puede ser un valor nulo.");
                    else
                    {
                        // Trimming happens before the length test, so " 01 " passes as "01" while
                        // "1" or "001" fails.
                        registro_recibo_linea.impuesto1_codigo = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo"]).Trim();

                        if (registro_recibo_linea.impuesto1_codigo.Length != 2)
                            throw new Exception("impuesto1_codigo debe ser un código de 2 caracteres.");
                    }

                    //impuesto1_codigo_otro
                    registro_recibo_linea.impuesto1_codigo_otro = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo_otro"]).Trim();

                    //Si no viene la descripción para el código 99 no se puede enviar el impuesto
                    if (string.IsNullOrWhiteSpace(registro_recibo_linea.impuesto1_codigo_otro) && registro_recibo_linea.impuesto1_codigo == "99")
                        throw new Exception("impuesto1_codigo_otro no puede venir vacío cuando impuesto1_codigo viene con código 99.");

                    //impuesto1_codigo_tarifa
                    if (Tabla.Rows[i]["impuesto1_codigo_tarifa"] == DBNull.Value && (registro_recibo_linea.impuesto1_codigo == "01" || registro_recibo_linea.impuesto1_codigo == "07"))
                        throw new Exception("impuesto1_codigo_tarifa no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.impuesto1_codigo_tarifa = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo_tarifa"]).Trim();

                    //impuesto1_tarifa
                    if (Tabla.Rows[i]["impuesto1_tarifa"] == DBNull.Value && registro_recibo_linea.impuesto1_codigo != "08")
                        throw new Exception("impuesto1_tarifa no puede ser un valor nulo.");
                    else if (Tabla.Rows[i]["impuesto1_tarifa"] == DBNull.Value)
                        registro_recibo_linea.impuesto1_tarifa = 0;
                    else
                        registro_recibo_linea.impuesto1_tarifa = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_tarifa"]);

                    //impuesto1_factor_iva (ya no se usa)
                    if (Tabla.Rows[i]["impuesto1_factor_iva"] == DBNull.Value && registro_recibo_linea.impuesto1_codigo == "08")
                        throw new Exception("impuesto1_factor_iva no puede ser un valor nulo.");
                    else if (Tabla.Rows[i]["impuesto1_factor_iva"] == DBNull.Value)
                        Tabla.Rows[i]["impuesto1_factor_iva"] = 0;
                    else
                        registro_recibo_linea.impuesto1_factor_iva = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_factor_iva"]);

                    //impuesto1_monto
                    if (Tabla.Rows[i]["impuesto1_monto"] == DBNull.Value)
                        throw new Exception("impuesto1_monto no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.impuesto1_monto = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_monto"]);

                    //impuesto2_codigo
                    registro_recibo_linea.impuesto2_codigo = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo"]).Trim();

                    //impuesto2_codigo_otro
                    registro_recibo_linea.impuesto2_codigo_otro = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo_otro"]).Trim();

                    //Si no viene la descripción para el código 99 no se puede enviar el impuesto
                    if (string.IsNullOrWhiteSpace(registro_recibo_linea.impuesto2_codigo_otro) && registro_recibo_linea.impuesto2_codigo == "99")
                        throw new Exception("impuesto2_codigo_otro no puede venir vacío cuando impuesto2_codigo viene con código 99.");

                    //En caso de venir vacío algún impuesto2 se ignora el impuesto2
                    if (registro_recibo_linea.impuesto2_codigo.Length == 2)
                    {
                        //impuesto2_codigo_tarifa
                        if (Tabla.Rows[i]["impuesto2_codigo_tarifa"] == DBNull.Value && (registro_recibo_linea.impuesto2_codigo == "01" || registro_recibo_linea.impuesto2_codigo == "07"))
                            throw new Exception("impuesto2_codigo_tarifa no puede ser un valor nulo.");
                        else
                            registro_recibo_linea.impuesto2_codigo_tarifa = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo_tarifa"]).Trim();

                        //impuesto2_tarifa
                        if (Tabla.Rows[i]["impuesto2_tarifa"] == DBNull.Value && registro_recibo_linea.impuesto2_codigo != "08")
                            throw new Exception("impuesto2_tarifa no puede ser un valor nulo.");
                        else if (Tabla.Rows[i]["impuesto2_tarifa"] == DBNull.Value)
                            registro_recibo_linea.impuesto2_tarifa = 0;
                        else
                            registro_recibo_linea.impuesto2_tarifa = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_tarifa"]);

                        //impuesto2_factor_iva (ya no se usa)
                        if (Tabla.Rows[i]["impuesto2_factor_iva"] == DBNull.Value && registro_recibo_linea.impuesto2_codigo == "08")
                            throw new Exception("impuesto2_factor_iva no puede ser un valor nulo.");
                        else if (Tabla.Rows[i]["impuesto2_factor_iva"] == DBNull.Value)
                            Tabla.Rows[i]["impuesto2_factor_iva"] = 0;
                        else
                            registro_recibo_linea.impuesto2_factor_iva = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_factor_iva"]);

                        //impuesto2_monto
                        if (Tabla.Rows[i]["impuesto2_monto"] == DBNull.Value)
                            throw new Exception("impuesto2_monto no puede ser un valor nulo.");
                        else
                            registro_recibo_linea.impuesto2_monto = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_monto"]);
                    }

                    //impuesto_neto
                    if (Tabla.Rows[i]["impuesto_neto"] == DBNull.Value)
                        Tabla.Rows[i]["impuesto_neto"] = 0;
                    else
                        registro_recibo_linea.impuesto_neto = Convert.ToDecimal(Tabla.Rows[i]["impuesto_neto"]);

                    //monto_total_linea
                    if (Tabla.Rows[i]["monto_total_linea"] == DBNull.Value)
                        throw new Exception("monto_total_linea no puede ser un valor nulo.");
                    else
                        registro_recibo_linea.monto_total_linea = Convert.ToDecimal(Tabla.Rows[i]["monto_total_linea"]);
                   
                }
                catch (Exception ex)
                {
                    // Separates this error from any text already on the header, whether from the
                    // header's own validation or from an earlier line, so each error sits on its
                    // own line.
                    if (!string.IsNullOrWhiteSpace(recibo_encabezado.mensaje_envio))
                        recibo_encabezado.mensaje_envio += Environment.NewLine;

                    // Example: a row with numero_linea 3 and impuesto1_codigo "1" adds "Error en
                    // recibo_linea 3: impuesto1_codigo debe ser un código de 2 caracteres."; if
                    // numero_linea itself is NULL, the number shown is 0.
                    recibo_encabezado.mensaje_envio += "Error en recibo_linea " + registro_recibo_linea.numero_linea + ": " + ex.Message;
                    // Only ever set to true here; later lines of the same header cannot clear it.
                    recibo_encabezado.error_recibo_linea = true;
                }

                //Guardar el registro en la lista
                this.registros.Add(registro_recibo_linea);
            }
        }

    }
}
