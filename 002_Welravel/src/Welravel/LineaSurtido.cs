/*
 * Loads the linea_surtido detail rows for one header and line number from the database, turns each
 * row into a LineaSurtido, and checks required fields along the way. ObtenerDetalle builds the
 * query, gets a DataTable through clsDataBase and hands it to DetalleDeTablaALista, which refills
 * the registros list. A row that fails a check does not stop the load. Its error is appended to
 * the header's mensaje_envio, error_linea is set, and the partly filled row is still added to
 * registros. EjectarSQL passes any other statement straight to the same database object.
 */
using MySql.Data.MySqlClient;
using System.Data;
using System;
using System.Collections.Generic;
using EnvioWebService;

namespace Welravel
{
    public class LineaSurtido
    {
        public int numero_linea { get; set; }
        public string codigo_cabys { get; set; }
        public string tipo_cod_producto { get; set; }
        public string codigo_producto { get; set; }
        public decimal cantidad { get; set; }
        public string unidad_medida { get; set; }
        public string detalle { get; set; }
        public decimal precio_unitario { get; set; }
        public decimal monto_total { get; set; }
        public decimal monto_descuento { get; set; }
        public string codigo_descuento { get; set; }
        public string codigo_descuento_otro { get; set; }
        public decimal subtotal { get; set; }
        public string iva_cobrado_fabrica { get; set; }
        public decimal base_imponible { get; set; }
        public string impuesto1_codigo { get; set; }
        public string impuesto1_codigo_otro { get; set; }
        public string impuesto1_codigo_tarifa { get; set; }
        public decimal impuesto1_tarifa { get; set; }
        /// <summary>
        /// Only the value 1 makes the loader read the five especifico1 fields; any other value
        /// leaves them at 0.
        /// </summary>
        public int especifico1_incluir { get; set; }
        public decimal especifico1_cantidad_unidad_medida { get; set; }
        public decimal especifico1_porcentaje { get; set; }
        public decimal especifico1_proporcion { get; set; }
        public decimal especifico1_volumen_unidad_consumo { get; set; }
        public decimal especifico1_impuesto_unidad { get; set; }
        public decimal impuesto1_monto { get; set; }
        /// <summary>
        /// The whole impuesto2 group except codigo and codigo_otro is filled only when
        /// impuesto2_codigo is exactly two characters long; otherwise those properties keep their
        /// defaults.
        /// </summary>
        public string impuesto2_codigo { get; set; }
        public string impuesto2_codigo_otro { get; set; }
        public string impuesto2_codigo_tarifa { get; set; }
        public decimal impuesto2_tarifa { get; set; }
        public int especifico2_incluir { get; set; }
        public decimal especifico2_cantidad_unidad_medida { get; set; }
        public decimal especifico2_porcentaje { get; set; }
        public decimal especifico2_proporcion { get; set; }
        public decimal especifico2_volumen_unidad_consumo { get; set; }
        public decimal especifico2_impuesto_unidad { get; set; }
        public decimal impuesto2_monto { get; set; }

        /// <summary>
        /// Holds the rows produced by the last ObtenerDetalle call on this instance; each load
        /// clears it first, so results from an earlier call are not kept.
        /// </summary>
        public List<LineaSurtido> registros = new List<LineaSurtido>();

        clsDataBase BaseDatos = new clsDataBase();

        /// <summary>
        /// Constructor de la clase.
        /// </summary>
        public LineaSurtido()
        {

        }

        /// <summary>
        /// Recupera detalle de linea de surtido a partir de base de datos
        /// </summary>
        /// <param name="encabezado">Encabezado del mismo</param>
        public void ObtenerDetalle(Encabezado encabezado, Linea linea)
        {
            // Both the header id and the line number are formatted straight into the statement
            // text, so the query returns only the detail rows of that one header line.
            string strSQl = string.Format(@"SELECT * 
                FROM linea_surtido 
                WHERE id_encabezado = {0} AND numero_linea = {1}", encabezado.id, linea.numero_linea);
            // The returned table is handed on unchanged; an empty table leaves registros empty and
            // adds no error to the header.
            DataTable Tabla = BaseDatos.ObtenerConjunto(strSQl);
            DetalleDeTablaALista(Tabla, encabezado);
        }

        /// <summary>
        /// Ejecuta un statement SQL
        /// </summary>
        /// <param name="Query">Sentencia SQL a ejecutar</param>
        /// <returns></returns>
        public int EjectarSQL(string Query)
        {
            // Returns whatever EjecutarSQL returns, without checking or changing it.
            return BaseDatos.EjecutarSQL(Query);
        }

        /// <summary>
        /// Crea una lista a partir de un datatable que tiene detalle de linea de surtido de base de datos
        /// </summary>
        /// <param name="Tabla">Tabla con detalle de linea de surtido</param>
        private void DetalleDeTablaALista(DataTable Tabla, Encabezado encabezado)
        {
            // Clearing here makes repeated calls on the same instance replace the list rather than
            // append to it.
            registros.Clear();
            LineaSurtido obLineaSurtido;
            for (int i = 0; i < Tabla.Rows.Count; i++)
            {
                // A fresh object per row, created before the try so the catch block can still
                // report its numero_linea and the row is added even when a check fails.
                obLineaSurtido = new LineaSurtido();
                try
                {
                    // Each required column is checked for DBNull before conversion, so a missing
                    // value raises a message naming the column instead of a bare conversion error.
                    if (Tabla.Rows[i]["numero_linea"] == DBNull.Value) throw new Exception("numero_linea no puede ser un valor nulo.");
                    obLineaSurtido.numero_linea = Convert.ToInt32(Tabla.Rows[i]["numero_linea"]);
                    // Convert.ToString turns DBNull into an empty string, so optional text columns
                    // end up as "" after Trim rather than null.
                    obLineaSurtido.codigo_cabys = Convert.ToString(Tabla.Rows[i]["codigo_cabys"]).Trim();
                    obLineaSurtido.tipo_cod_producto = Convert.ToString(Tabla.Rows[i]["tipo_cod_producto"]).Trim();
                    obLineaSurtido.codigo_producto = Convert.ToString(Tabla.Rows[i]["codigo_producto"]).Trim();
                    if (Tabla.Rows[i]["cantidad"] == DBNull.Value) throw new Exception("cantidad no puede ser un valor nulo.");
                    obLineaSurtido.cantidad = Convert.ToDecimal(Tabla.Rows[i]["cantidad"]);
                    obLineaSurtido.unidad_medida = Convert.ToString(Tabla.Rows[i]["unidad_medida"]).Trim();
                    obLineaSurtido.detalle = Convert.ToString(Tabla.Rows[i]["detalle"]).Trim();
                    if (Tabla.Rows[i]["precio_unitario"] == DBNull.Value) throw new Exception("precio_unitario no puede ser un valor nulo.");
                    obLineaSurtido.precio_unitario = Convert.ToDecimal(Tabla.Rows[i]["precio_unitario"]);
                    if (Tabla.Rows[i]["monto_total"] == DBNull.Value) throw new Exception("monto_total no puede ser un valor nulo.");
                    obLineaSurtido.monto_total = Convert.ToDecimal(Tabla.Rows[i]["monto_total"]);
                    // On a null discount the row cell is set to 0 and the property keeps its
                    // default of 0; only a non-null value is converted.
                    if (Tabla.Rows[i]["monto_descuento"] == DBNull.Value) Tabla.Rows[i]["monto_descuento"] = 0;
                    else obLineaSurtido.monto_descuento = Convert.ToDecimal(Tabla.Rows[i]["monto_descuento"]);
                    obLineaSurtido.codigo_descuento = Convert.ToString(Tabla.Rows[i]["codigo_descuento"]).Trim();
                    obLineaSurtido.codigo_descuento_otro = Convert.ToString(Tabla.Rows[i]["codigo_descuento_otro"]).Trim();
                    // Code "99" requires the companion _otro text; a blank or whitespace-only
                    // value is rejected. The same rule is applied to impuesto1 and impuesto2
                    // below.
                    if (string.IsNullOrWhiteSpace(obLineaSurtido.codigo_descuento_otro) && obLineaSurtido.codigo_descuento == "99") throw new Exception("codigo_descuento_otro no puede venir vacío cuando codigo_descuento viene con código 99.");
                    if (Tabla.Rows[i]["subtotal"] == DBNull.Value) throw new Exception("subtotal no puede ser un valor nulo.");
                    obLineaSurtido.subtotal = Convert.ToDecimal(Tabla.Rows[i]["subtotal"]);
                    obLineaSurtido.iva_cobrado_fabrica = Convert.ToString(Tabla.Rows[i]["iva_cobrado_fabrica"]).Trim();
                    if (Tabla.Rows[i]["base_imponible"] == DBNull.Value) throw new Exception("base_imponible no puede ser un valor nulo.");
                    obLineaSurtido.base_imponible = Convert.ToDecimal(Tabla.Rows[i]["base_imponible"]);
                    if (Tabla.Rows[i]["impuesto1_codigo"] == DBNull.Value) throw new Exception("impuesto1_codigo no puede ser un valor nulo.");
                    obLineaSurtido.impuesto1_codigo = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo"]).Trim();
                    // Checked after Trim, so " 01 " passes as "01", but "1" or "001" is rejected.
                    if (!(obLineaSurtido.impuesto1_codigo.Length == 2)) throw new Exception("impuesto1_codigo debe ser un código de 2 caracteres.");
                    obLineaSurtido.impuesto1_codigo_otro = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo_otro"]).Trim();
                    if (string.IsNullOrWhiteSpace(obLineaSurtido.impuesto1_codigo_otro) && obLineaSurtido.impuesto1_codigo == "99") throw new Exception("impuesto1_codigo_otro no puede venir vacío cuando impuesto1_codigo viene con código 99.");
                    // The rate code is required only for impuesto1_codigo "01" or "07"; for other
                    // codes a null becomes an empty string on the next line.
                    if (Tabla.Rows[i]["impuesto1_codigo_tarifa"] == DBNull.Value && (obLineaSurtido.impuesto1_codigo == "01" || obLineaSurtido.impuesto1_codigo == "07")) throw new Exception("impuesto1_codigo_tarifa no puede ser un valor nulo.");
                    obLineaSurtido.impuesto1_codigo_tarifa = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo_tarifa"]).Trim();
                    // A null rate is allowed only for code "08" and then becomes 0. For example,
                    // code "08" with a null rate loads as 0 with no error, while code "02" with a
                    // null rate records "impuesto1_tarifa no puede ser un valor nulo."
                    if (Tabla.Rows[i]["impuesto1_tarifa"] == DBNull.Value && obLineaSurtido.impuesto1_codigo != "08") throw new Exception("impuesto1_tarifa no puede ser un valor nulo.");
                    if (Tabla.Rows[i]["impuesto1_tarifa"] == DBNull.Value) obLineaSurtido.impuesto1_tarifa = 0;
                    else obLineaSurtido.impuesto1_tarifa = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_tarifa"]);

                    // Not checked for DBNull, so a null here makes Convert throw, and that error
                    // is recorded for the row like any other.
                    obLineaSurtido.especifico1_incluir = Convert.ToInt32(Tabla.Rows[i]["especifico1_incluir"]);
                    if (obLineaSurtido.especifico1_incluir == 1)
                    {
                        obLineaSurtido.especifico1_cantidad_unidad_medida = Convert.ToDecimal(Tabla.Rows[i]["especifico1_cantidad_unidad_medida"]);
                        obLineaSurtido.especifico1_porcentaje = Convert.ToDecimal(Tabla.Rows[i]["especifico1_porcentaje"]);
                        obLineaSurtido.especifico1_proporcion = Convert.ToDecimal(Tabla.Rows[i]["especifico1_proporcion"]);
                        obLineaSurtido.especifico1_volumen_unidad_consumo = Convert.ToDecimal(Tabla.Rows[i]["especifico1_volumen_unidad_consumo"]);
                        obLineaSurtido.especifico1_impuesto_unidad = Convert.ToDecimal(Tabla.Rows[i]["especifico1_impuesto_unidad"]);
                    }
                    // Read after the optional especifico1 block, so a failure there leaves
                    // impuesto1_monto at 0 on the stored row.
                    if (Tabla.Rows[i]["impuesto1_monto"] == DBNull.Value) throw new Exception("impuesto1_monto no puede ser un valor nulo.");
                    obLineaSurtido.impuesto1_monto = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_monto"]);

                    obLineaSurtido.impuesto2_codigo = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo"]).Trim();
                    obLineaSurtido.impuesto2_codigo_otro = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo_otro"]).Trim();
                    if (string.IsNullOrWhiteSpace(obLineaSurtido.impuesto2_codigo_otro) && obLineaSurtido.impuesto2_codigo == "99") throw new Exception("impuesto2_codigo_otro no puede venir vacío cuando impuesto2_codigo viene con código 99.");
                    // A null impuesto2_codigo arrives as "", fails this length check, and skips
                    // the second tax entirely without any error.
                    if (obLineaSurtido.impuesto2_codigo.Length == 2)
                    {
                        // These are the same rules as for impuesto1: a rate code is required for
                        // "01" and "07", and a rate is required unless the code is "08".
                        if (Tabla.Rows[i]["impuesto2_codigo_tarifa"] == DBNull.Value && (obLineaSurtido.impuesto2_codigo == "01" || obLineaSurtido.impuesto2_codigo == "07")) throw new Exception("impuesto2_codigo_tarifa no puede ser un valor nulo.");
                        obLineaSurtido.impuesto2_codigo_tarifa = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo_tarifa"]).Trim();
                        if (Tabla.Rows[i]["impuesto2_tarifa"] == DBNull.Value && obLineaSurtido.impuesto2_codigo != "08") throw new Exception("impuesto2_tarifa no puede ser un valor nulo.");
                        if (Tabla.Rows[i]["impuesto2_tarifa"] == DBNull.Value) obLineaSurtido.impuesto2_tarifa = 0;
                        else obLineaSurtido.impuesto2_tarifa = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_tarifa"]);
                        obLineaSurtido.especifico2_incluir = Convert.ToInt32(Tabla.Rows[i]["especifico2_incluir"]);
                        if (obLineaSurtido.especifico2_incluir == 1)
                        {
                            obLineaSurtido.especifico2_cantidad_unidad_medida = Convert.ToDecimal(Tabla.Rows[i]["especifico2_cantidad_unidad_medida"]);
                            obLineaSurtido.especifico2_porcentaje = Convert.ToDecimal(Tabla.Rows[i]["especifico2_porcentaje"]);
                            obLineaSurtido.especifico2_proporcion = Convert.ToDecimal(Tabla.Rows[i]["especifico2_proporcion"]);
                            obLineaSurtido.especifico2_volumen_unidad_consumo = Convert.ToDecimal(Tabla.Rows[i]["especifico2_volumen_unidad_consumo"]);
                            obLineaSurtido.especifico2_impuesto_unidad = Convert.ToDecimal(Tabla.Rows[i]["especifico2_impuesto_unidad"]);
                        }
                        if (Tabla.Rows[i]["impuesto2_monto"] == DBNull.Value) throw new Exception("impuesto2_monto no puede ser un valor nulo.");
                        obLineaSurtido.impuesto2_monto = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_monto"]);
                    }

                }
                catch (Exception e)
                {
                    if (!String.IsNullOrWhiteSpace(encabezado.mensaje_envio))
                        encabezado.mensaje_envio += Environment.NewLine;
                    encabezado.mensaje_envio += "Error en linea_surtido " + obLineaSurtido.numero_linea.ToString() + ": " + e.Message;
                    // This flag stays set once any row fails; nothing in this class resets it.
                    encabezado.error_linea = true;
                }
                // Runs for failed rows too, so registros always ends up with one entry per table
                // row, some of them only partly filled.
                registros.Add(obLineaSurtido);
            }
        }
    }
}
