/*
 * Loads the detail lines of one invoice header from the linea table into a list of Linea objects,
 * checking required columns as it maps each row. ObtenerDetalle builds the query from the header's
 * id, fetches a DataTable through clsDataBase and passes it to DetalleDeTablaALista.
 * DetalleDeTablaALista empties registros and adds one Linea per row. A row that fails a check or a
 * conversion does not stop the load: its message is appended to the header's mensaje_envio,
 * error_linea is set, and the partly filled Linea is still added. EjectarSQL forwards any SQL text
 * to the same database object.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Welravel
{
	/// <summary>
	/// Serves two roles: it holds one detail line's values, and it loads a header's lines into
	/// registros. Each line has one mandatory tax block (impuesto1) and one optional tax block
	/// (impuesto2), and each block carries its own specific-tax and exemption groups.
	/// </summary>
	public class Linea
	{
		/// <summary>
		/// The field initializer runs for every new Linea, so each row object created during
		/// loading also gets its own clsDataBase instance.
		/// </summary>
		private EnvioWebService.clsDataBase BaseDatos = new EnvioWebService.clsDataBase();
		/// <summary>
		/// Filled only by DetalleDeTablaALista on the loading instance. Row objects added to it
		/// keep their own empty registros list.
		/// </summary>
		public List<Linea> registros = new List<Linea>();

		public int numero_linea { get; set; }
		public string partida_arancelaria { get; set; }
		public string codigo_cabys { get; set; }
		public string tipo_cod_producto { get; set; }
		public string codigo_producto { get; set; }
		/// <summary>
		/// Read as an integer and required to be non-null. The code itself gives no meaning to
		/// particular values.
		/// </summary>
		public int servicio { get; set; }
		public decimal cantidad { get; set; }
		public string unidad_medida { get; set; }
		public string tipo_transaccion { get; set; }
		public string detalle { get; set; }
		public string numero_vin1 { get; set; }
		public string numero_vin2 { get; set; }
		public string numero_vin3 { get; set; }
		public string numero_vin4 { get; set; }
		public string registro_medicamento { get; set; }
		public string forma_farmaceutica { get; set; }
		public decimal precio_unitario { get; set; }
		public decimal monto_total { get; set; }
		public decimal monto_descuento { get; set; }
		public string codigo_descuento { get; set; }
		public string codigo_descuento_otro { get; set; }
		public string naturaleza_descuento { get; set; }
		public decimal subtotal { get; set; }
		public string iva_cobrado_fabrica { get; set; }
		public decimal base_imponible { get; set; }
		public string impuesto1_codigo { get; set; }
		public string impuesto1_codigo_otro { get; set; }
		public string impuesto1_codigo_tarifa { get; set; }
		public decimal impuesto1_tarifa { get; set; }
		public decimal impuesto1_factor_iva { get; set; }

		/// <summary>
		/// Only the value 1 makes the loader read the five especifico1 columns. Any other value
		/// leaves them at 0.
		/// </summary>
		public int especifico1_incluir { get; set; }
		public decimal especifico1_cantidad_unidad_medida { get; set; }
		public decimal especifico1_porcentaje { get; set; }
		public decimal especifico1_proporcion { get; set; }
		public decimal especifico1_volumen_unidad_consumo { get; set; }
		public decimal especifico1_impuesto_unidad { get; set; }

		public decimal impuesto1_monto { get; set; }
		public decimal impuesto1_monto_exportacion { get; set; }
		/// <summary>
		/// Only the value 1 makes the loader read the exoneracion1 columns. Otherwise the strings
		/// stay null, the integers and amounts stay 0, and the date stays DateTime.MinValue.
		/// </summary>
		public int exoneracion1_incluir { get; set; }
		public string exoneracion1_tipo_doc { get; set; }
		public string exoneracion1_tipo_doc_otro { get; set; }
		public string exoneracion1_numero_doc { get; set; }
		public int exoneracion1_articulo { get; set; }
		public int exoneracion1_inciso { get; set; }
		public string exoneracion1_institucion { get; set; }
		public string exoneracion1_institucion_otros { get; set; }
		/// <summary>
		/// Holds DateTime.MinValue whenever exoneracion1_incluir is not 1, because it is then never
		/// assigned.
		/// </summary>
		public DateTime exoneracion1_fecha_doc { get; set; }
		public decimal exoneracion1_tarifa_exonerada { get; set; }
		public decimal exoneracion1_monto_exoneracion { get; set; }

		/// <summary>
		/// After trimming, an empty value (from a null column) means there is no second tax. Any
		/// value whose length is not exactly 2 makes the loader skip every impuesto2, especifico2
		/// and exoneracion2 column.
		/// </summary>
		public string impuesto2_codigo { get; set; }
		public string impuesto2_codigo_otro { get; set; }
		public string impuesto2_codigo_tarifa { get; set; }
		public decimal impuesto2_tarifa { get; set; }
		public decimal impuesto2_factor_iva { get; set; }

		public int especifico2_incluir { get; set; }
		public decimal especifico2_cantidad_unidad_medida { get; set; }
		public decimal especifico2_porcentaje { get; set; }
		public decimal especifico2_proporcion { get; set; }
		public decimal especifico2_volumen_unidad_consumo { get; set; }
		public decimal especifico2_impuesto_unidad { get; set; }

		public decimal impuesto2_monto { get; set; }
		public decimal impuesto2_monto_exportacion { get; set; }
		public int exoneracion2_incluir { get; set; }
		public string exoneracion2_tipo_doc { get; set; }
		public string exoneracion2_tipo_doc_otro { get; set; }
		public string exoneracion2_numero_doc { get; set; }
		public int exoneracion2_articulo { get; set; }
		public int exoneracion2_inciso { get; set; }
		public string exoneracion2_institucion { get; set; }
		public string exoneracion2_institucion_otros { get; set; }
		public DateTime exoneracion2_fecha_doc { get; set; }
		public decimal exoneracion2_tarifa_exonerada { get; set; }
		public decimal exoneracion2_monto_exoneracion { get; set; }
		public decimal impuesto_asumido_emisor_fabrica { get; set; }
		public decimal impuesto_neto { get; set; }
		public decimal monto_total_linea { get; set; }

		public void ObtenerDetalle(Encabezado encabezado)
		{
			// Selects every column of the lines whose id_encabezado equals the header's id. The id
			// is inserted into the SQL text as-is. The query has no ORDER BY, so registros keeps
			// whatever row order the database returns.
			string sql = string.Format(@"SELECT * 
                FROM linea 
                WHERE id_encabezado = {0}", encabezado.id);
			DataTable tabla = BaseDatos.ObtenerConjunto(sql);
			// Must run after the query, because the mapping step clears registros and reports row
			// errors on this same encabezado.
			DetalleDeTablaALista(tabla, encabezado);
		}

		/// <summary>
		/// Passes the query straight to clsDataBase.EjecutarSQL and returns its integer unchanged.
		/// It does not touch registros.
		/// </summary>
		public int EjectarSQL(string Query)
		{
			return BaseDatos.EjecutarSQL(Query);
		}

		private void DetalleDeTablaALista(DataTable Tabla, Encabezado encabezado)
		{
			// Clearing first means a second call replaces the previous lines instead of appending
			// to them, even when the new table has no rows.
			registros.Clear();
			Linea c;
			for (int i = 0; i < Tabla.Rows.Count; i = i + 1)
			{
				// A fresh Linea is created for each row, so values from an earlier row cannot leak
				// into a later one.
				c = new Linea();
				try
				{
					// numero_linea is checked and read first so that later error messages can name
					// the line. If this column itself is null, the message reads "Error en linea
					// 0: ..." because the field still holds its default.
					if (Tabla.Rows[i]["numero_linea"] == DBNull.Value) throw new Exception("numero_linea no puede ser un valor nulo.");
					c.numero_linea = Convert.ToInt32(Tabla.Rows[i]["numero_linea"]);
					// Convert.ToString turns DBNull into an empty string, so optional text columns
					// come out as "" rather than null, and Trim can run without a null check.
					c.partida_arancelaria = Convert.ToString(Tabla.Rows[i]["partida_arancelaria"]).Trim();
					c.codigo_cabys = Convert.ToString(Tabla.Rows[i]["codigo_cabys"]).Trim();
					c.tipo_cod_producto = Convert.ToString(Tabla.Rows[i]["tipo_cod_producto"]).Trim();
					c.codigo_producto = Convert.ToString(Tabla.Rows[i]["codigo_producto"]).Trim();
					if (Tabla.Rows[i]["servicio"] == DBNull.Value) throw new Exception("servicio no puede ser un valor nulo.");
					c.servicio = Convert.ToInt32(Tabla.Rows[i]["servicio"]);
					if (Tabla.Rows[i]["cantidad"] == DBNull.Value) throw new Exception("cantidad no puede ser un valor nulo.");
					c.cantidad = Convert.ToDecimal(Tabla.Rows[i]["cantidad"]);
					c.unidad_medida = Convert.ToString(Tabla.Rows[i]["unidad_medida"]).Trim();
					c.tipo_transaccion = Convert.ToString(Tabla.Rows[i]["tipo_transaccion"]).Trim();
					c.detalle = Convert.ToString(Tabla.Rows[i]["detalle"]).Trim();
					c.numero_vin1 = Convert.ToString(Tabla.Rows[i]["numero_vin1"]).Trim();
					c.numero_vin2 = Convert.ToString(Tabla.Rows[i]["numero_vin2"]).Trim();
					c.numero_vin3 = Convert.ToString(Tabla.Rows[i]["numero_vin3"]).Trim();
					c.numero_vin4 = Convert.ToString(Tabla.Rows[i]["numero_vin4"]).Trim();
					// These two columns are not trimmed, unlike the other text columns, so any
					// surrounding spaces are kept.
					c.registro_medicamento = Convert.ToString(Tabla.Rows[i]["registro_medicamento"]);
					c.forma_farmaceutica = Convert.ToString(Tabla.Rows[i]["forma_farmaceutica"]);
					if (Tabla.Rows[i]["precio_unitario"] == DBNull.Value) throw new Exception("precio_unitario no puede ser un valor nulo.");
					c.precio_unitario = Convert.ToDecimal(Tabla.Rows[i]["precio_unitario"]);
					if (Tabla.Rows[i]["monto_total"] == DBNull.Value) throw new Exception("monto_total no puede ser un valor nulo.");
					c.monto_total = Convert.ToDecimal(Tabla.Rows[i]["monto_total"]);
					// For a null discount, the table cell is set to 0 and c.monto_descuento keeps
					// its default, which is also 0. Either way the line ends up with a discount of
					// 0.
					if (Tabla.Rows[i]["monto_descuento"] == DBNull.Value) Tabla.Rows[i]["monto_descuento"] = 0;
					else c.monto_descuento = Convert.ToDecimal(Tabla.Rows[i]["monto_descuento"]);
					c.codigo_descuento = Convert.ToString(Tabla.Rows[i]["codigo_descuento"]).Trim();
					c.codigo_descuento_otro = Convert.ToString(Tabla.Rows[i]["codigo_descuento_otro"]).Trim();
					c.naturaleza_descuento = Convert.ToString(Tabla.Rows[i]["naturaleza_descuento"]).Trim();
					if (Tabla.Rows[i]["subtotal"] == DBNull.Value) throw new Exception("subtotal no puede ser un valor nulo.");
					c.subtotal = Convert.ToDecimal(Tabla.Rows[i]["subtotal"]);
					c.iva_cobrado_fabrica = Convert.ToString(Tabla.Rows[i]["iva_cobrado_fabrica"]).Trim();
					if (Tabla.Rows[i]["base_imponible"] == DBNull.Value) throw new Exception("base_imponible no puede ser un valor nulo.");
					c.base_imponible = Convert.ToDecimal(Tabla.Rows[i]["base_imponible"]);
					if (Tabla.Rows[i]["impuesto1_codigo"] == DBNull.Value) throw new Exception("impuesto1_codigo no puede ser un valor nulo.");
					c.impuesto1_codigo = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo"]).Trim();
					c.impuesto1_codigo_otro = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo_otro"]).Trim();
					// The tariff code is required only when impuesto1_codigo is "01" or "07". For
					// other codes a null becomes "". This check depends on impuesto1_codigo being
					// read on the line above.
					if (Tabla.Rows[i]["impuesto1_codigo_tarifa"] == DBNull.Value && (c.impuesto1_codigo == "01" || c.impuesto1_codigo == "07")) throw new Exception("impuesto1_codigo_tarifa no puede ser un valor nulo.");
					c.impuesto1_codigo_tarifa = Convert.ToString(Tabla.Rows[i]["impuesto1_codigo_tarifa"]).Trim();
					// The rate is required for every tax code except "08". Under "08" a null rate
					// is stored as 0. With code "02" and a null rate, for example, the row fails
					// with this message.
					if (Tabla.Rows[i]["impuesto1_tarifa"] == DBNull.Value && c.impuesto1_codigo != "08") throw new Exception("impuesto1_tarifa no puede ser un valor nulo.");
					if (Tabla.Rows[i]["impuesto1_tarifa"] == DBNull.Value) c.impuesto1_tarifa = 0;
					else c.impuesto1_tarifa = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_tarifa"]);
					// This is the reverse of the rate rule: the IVA factor is required only under
					// code "08". Under any other code a null leaves the field at 0.
					if (Tabla.Rows[i]["impuesto1_factor_iva"] == DBNull.Value && c.impuesto1_codigo == "08") throw new Exception("impuesto1_factor_iva no puede ser un valor nulo.");
					if (Tabla.Rows[i]["impuesto1_factor_iva"] == DBNull.Value) Tabla.Rows[i]["impuesto1_factor_iva"] = 0;
					else c.impuesto1_factor_iva = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_factor_iva"]);
					if (Tabla.Rows[i]["especifico1_incluir"] == DBNull.Value) throw new Exception("especifico1_incluir no puede ser un valor nulo.");
					c.especifico1_incluir = Convert.ToInt32(Tabla.Rows[i]["especifico1_incluir"]);
					// The specific-tax columns are read without null checks. A null there makes
					// Convert.ToDecimal throw InvalidCastException, and the catch below records it
					// as a row error carrying the framework's message.
					if (c.especifico1_incluir == 1)
					{
						c.especifico1_cantidad_unidad_medida = Convert.ToDecimal(Tabla.Rows[i]["especifico1_cantidad_unidad_medida"]);
						c.especifico1_porcentaje = Convert.ToDecimal(Tabla.Rows[i]["especifico1_porcentaje"]);
						c.especifico1_proporcion = Convert.ToDecimal(Tabla.Rows[i]["especifico1_proporcion"]);
						c.especifico1_volumen_unidad_consumo = Convert.ToDecimal(Tabla.Rows[i]["especifico1_volumen_unidad_consumo"]);
						c.especifico1_impuesto_unidad = Convert.ToDecimal(Tabla.Rows[i]["especifico1_impuesto_unidad"]);
					}
					// The tax amount is mandatory for every row. The export amount on the next
					// lines falls back to 0 when null.
					if (Tabla.Rows[i]["impuesto1_monto"] == DBNull.Value) throw new Exception("impuesto1_monto no puede ser un valor nulo.");
					c.impuesto1_monto = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_monto"]);
					if (Tabla.Rows[i]["impuesto1_monto_exportacion"] == DBNull.Value) Tabla.Rows[i]["impuesto1_monto_exportacion"] = 0;
					else c.impuesto1_monto_exportacion = Convert.ToDecimal(Tabla.Rows[i]["impuesto1_monto_exportacion"]);
					if (Tabla.Rows[i]["exoneracion1_incluir"] == DBNull.Value) throw new Exception("exoneracion1_incluir no puede ser un valor nulo.");
					c.exoneracion1_incluir = Convert.ToInt32(Tabla.Rows[i]["exoneracion1_incluir"]);
					// Inside this block, only the date, exempted rate and exemption amount have
					// explicit null checks. A null article or inciso fails in Convert.ToInt32 and
					// is reported through the catch.
					if (c.exoneracion1_incluir == 1)
					{
						c.exoneracion1_tipo_doc = Convert.ToString(Tabla.Rows[i]["exoneracion1_tipo_doc"]).Trim();
						c.exoneracion1_tipo_doc_otro = Convert.ToString(Tabla.Rows[i]["exoneracion1_tipo_doc_otro"]).Trim();
						c.exoneracion1_numero_doc = Convert.ToString(Tabla.Rows[i]["exoneracion1_numero_doc"]).Trim();
						c.exoneracion1_articulo = Convert.ToInt32(Tabla.Rows[i]["exoneracion1_articulo"]);
						c.exoneracion1_inciso = Convert.ToInt32(Tabla.Rows[i]["exoneracion1_inciso"]);
						c.exoneracion1_institucion = Convert.ToString(Tabla.Rows[i]["exoneracion1_institucion"]).Trim();
						c.exoneracion1_institucion_otros = Convert.ToString(Tabla.Rows[i]["exoneracion1_institucion_otros"]).Trim();
						// When the exemption is included, its document date must be present.
						// Without this check, Convert.ToDateTime would throw a less descriptive
						// cast error.
						if (c.exoneracion1_incluir == 1 && Tabla.Rows[i]["exoneracion1_fecha_doc"] == DBNull.Value) throw new Exception("exoneracion1_fecha_doc no puede ser un valor nulo.");
						c.exoneracion1_fecha_doc = Convert.ToDateTime(Tabla.Rows[i]["exoneracion1_fecha_doc"]);
						if (Tabla.Rows[i]["exoneracion1_tarifa_exonerada"] == DBNull.Value) throw new Exception("exoneracion1_tarifa_exonerada no puede ser un valor nulo.");
						// The exempted rate keeps its decimals, for example 12.5.
						c.exoneracion1_tarifa_exonerada = Convert.ToDecimal(Tabla.Rows[i]["exoneracion1_tarifa_exonerada"]);
						if (Tabla.Rows[i]["exoneracion1_monto_exoneracion"] == DBNull.Value) throw new Exception("exoneracion1_monto_exoneracion no puede ser un valor nulo.");
						c.exoneracion1_monto_exoneracion = Convert.ToDecimal(Tabla.Rows[i]["exoneracion1_monto_exoneracion"]);
					}
					c.impuesto2_codigo = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo"]).Trim();
					c.impuesto2_codigo_otro = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo_otro"]).Trim();
					// Only a two-character code enables the second tax block. When the column is
					// null, the code is "" and the whole block is skipped, which leaves
					// impuesto2_codigo_tarifa and the other impuesto2 strings null rather than "".
					if (c.impuesto2_codigo.Length == 2)
					{
						// Follows the same rules as the first tax: the tariff code is needed for
						// "01" and "07", the rate is needed except under "08", and the IVA factor
						// is needed only under "08".
						if (Tabla.Rows[i]["impuesto2_codigo_tarifa"] == DBNull.Value && (c.impuesto2_codigo == "01" || c.impuesto2_codigo == "07")) throw new Exception("impuesto2_codigo_tarifa no puede ser un valor nulo.");
						c.impuesto2_codigo_tarifa = Convert.ToString(Tabla.Rows[i]["impuesto2_codigo_tarifa"]).Trim();
						if (Tabla.Rows[i]["impuesto2_tarifa"] == DBNull.Value && c.impuesto2_codigo != "08") throw new Exception("impuesto2_tarifa no puede ser un valor nulo.");
						if (Tabla.Rows[i]["impuesto2_tarifa"] == DBNull.Value) c.impuesto2_tarifa = 0;
						else c.impuesto2_tarifa = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_tarifa"]);
						if (Tabla.Rows[i]["impuesto2_factor_iva"] == DBNull.Value && c.impuesto2_codigo == "08") throw new Exception("impuesto2_factor_iva no puede ser un valor nulo.");
						if (Tabla.Rows[i]["impuesto2_factor_iva"] == DBNull.Value) Tabla.Rows[i]["impuesto2_factor_iva"] = 0;
						else c.impuesto2_factor_iva = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_factor_iva"]);
						// especifico2_incluir is required only when a second tax exists. The value
						// 1 makes the loader read the five especifico2 columns without null
						// checks.
						if (Tabla.Rows[i]["especifico2_incluir"] == DBNull.Value) throw new Exception("especifico2_incluir no puede ser un valor nulo.");
						c.especifico2_incluir = Convert.ToInt32(Tabla.Rows[i]["especifico2_incluir"]);
						if (c.especifico2_incluir == 1)
						{
							c.especifico2_cantidad_unidad_medida = Convert.ToDecimal(Tabla.Rows[i]["especifico2_cantidad_unidad_medida"]);
							c.especifico2_porcentaje = Convert.ToDecimal(Tabla.Rows[i]["especifico2_porcentaje"]);
							c.especifico2_proporcion = Convert.ToDecimal(Tabla.Rows[i]["especifico2_proporcion"]);
							c.especifico2_volumen_unidad_consumo = Convert.ToDecimal(Tabla.Rows[i]["especifico2_volumen_unidad_consumo"]);
							c.especifico2_impuesto_unidad = Convert.ToDecimal(Tabla.Rows[i]["especifico2_impuesto_unidad"]);
						}
						if (Tabla.Rows[i]["impuesto2_monto"] == DBNull.Value) throw new Exception("impuesto2_monto no puede ser un valor nulo.");
						c.impuesto2_monto = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_monto"]);
						if (Tabla.Rows[i]["impuesto2_monto_exportacion"] == DBNull.Value) Tabla.Rows[i]["impuesto2_monto_exportacion"] = 0;
						else c.impuesto2_monto_exportacion = Convert.ToDecimal(Tabla.Rows[i]["impuesto2_monto_exportacion"]);
						// exoneracion2_incluir has the same gating as the first exemption. Its
						// date, rate and amount are each required when the value is 1.
						if (Tabla.Rows[i]["exoneracion2_incluir"] == DBNull.Value) throw new Exception("exoneracion2_incluir no puede ser un valor nulo.");
						c.exoneracion2_incluir = Convert.ToInt32(Tabla.Rows[i]["exoneracion2_incluir"]);
						if (c.exoneracion2_incluir == 1)
						{
							c.exoneracion2_tipo_doc = Convert.ToString(Tabla.Rows[i]["exoneracion2_tipo_doc"]).Trim();
							c.exoneracion2_tipo_doc_otro = Convert.ToString(Tabla.Rows[i]["exoneracion2_tipo_doc_otro"]).Trim();
							c.exoneracion2_numero_doc = Convert.ToString(Tabla.Rows[i]["exoneracion2_numero_doc"]).Trim();
							c.exoneracion2_articulo = Convert.ToInt32(Tabla.Rows[i]["exoneracion2_articulo"]);
							c.exoneracion2_inciso = Convert.ToInt32(Tabla.Rows[i]["exoneracion2_inciso"]);
							c.exoneracion2_institucion = Convert.ToString(Tabla.Rows[i]["exoneracion2_institucion"]).Trim();
							c.exoneracion2_institucion_otros = Convert.ToString(Tabla.Rows[i]["exoneracion2_institucion_otros"]).Trim();
							if (c.exoneracion2_incluir == 1 && Tabla.Rows[i]["exoneracion2_fecha_doc"] == DBNull.Value) throw new Exception("exoneracion2_fecha_doc no puede ser un valor nulo.");
							c.exoneracion2_fecha_doc = Convert.ToDateTime(Tabla.Rows[i]["exoneracion2_fecha_doc"]);
							if (Tabla.Rows[i]["exoneracion2_tarifa_exonerada"] == DBNull.Value) throw new Exception("exoneracion2_tarifa_exonerada no puede ser un valor nulo.");
							c.exoneracion2_tarifa_exonerada = Convert.ToDecimal(Tabla.Rows[i]["exoneracion2_tarifa_exonerada"]);
							if (Tabla.Rows[i]["exoneracion2_monto_exoneracion"] == DBNull.Value) throw new Exception("exoneracion2_monto_exoneracion no puede ser un valor nulo.");
							c.exoneracion2_monto_exoneracion = Convert.ToDecimal(Tabla.Rows[i]["exoneracion2_monto_exoneracion"]);
						}
					}
					// A null value here, or in impuesto_neto below, leaves the field at 0. Neither
					// column is recomputed from the tax amounts; both are taken as stored.
					if (Tabla.Rows[i]["impuesto_asumido_emisor_fabrica"] == DBNull.Value) Tabla.Rows[i]["impuesto_asumido_emisor_fabrica"] = 0;
					else c.impuesto_asumido_emisor_fabrica = Convert.ToDecimal(Tabla.Rows[i]["impuesto_asumido_emisor_fabrica"]);
					if (Tabla.Rows[i]["impuesto_neto"] == DBNull.Value) Tabla.Rows[i]["impuesto_neto"] = 0;
					else c.impuesto_neto = Convert.ToDecimal(Tabla.Rows[i]["impuesto_neto"]);
					// The line total is the last required column. A failure anywhere earlier skips
					// it, so a failed row keeps only the fields assigned before the error.
					if (Tabla.Rows[i]["monto_total_linea"] == DBNull.Value) throw new Exception("monto_total_linea no puede ser un valor nulo.");
					c.monto_total_linea = Convert.ToDecimal(Tabla.Rows[i]["monto_total_linea"]);
				}
				catch (Exception ex)
				{
					if (!string.IsNullOrWhiteSpace(encabezado.mensaje_envio)) encabezado.mensaje_envio = encabezado.mensaje_envio + Environment.NewLine;
					encabezado.mensaje_envio = encabezado.mensaje_envio + "Error en linea " + c.numero_linea + ": " + ex.Message;
					// The flag is only ever set to true here and never reset, so it stays true
					// after any row fails during any load on that header.
					encabezado.error_linea = true;
				}
				// The row is added whether or not it failed. Callers must check
				// encabezado.error_linea rather than counting registros to detect bad lines.
				registros.Add(c);
			}
		}
	}
}
