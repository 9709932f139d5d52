/*
 * Loads one invoice header's other charges from the otros_cargos table in id order, checking each
 * row field by field. Row errors are gathered on the header instead of thrown, so one bad charge
 * does not stop the rest from loading.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace Welravel
{
	/// <summary>
	/// One instance acts as the loader: ObtenerOtrosCargos fills its registros list with the other
	/// charges of one invoice header, as Linea does with its lines.
	/// </summary>
	public class OtrosCargos
	{
		private EnvioWebService.clsDataBase BaseDatos = new EnvioWebService.clsDataBase();
		/// <summary>
		/// Only the loader instance fills this list; the charges it holds keep their own lists
		/// empty.
		/// </summary>
		public List<OtrosCargos> registros = new List<OtrosCargos>();

		public string tipo_documento { get; set; }
		public string tipo_documento_otros { get; set; }
		public string tipo_identificacion { get; set; }
		public string identificacion_tercero { get; set; }
		public string nombre_tercero { get; set; }
		public string detalle { get; set; }
		public decimal porcentaje { get; set; }
		public decimal monto { get; set; }

		/// <summary>
		/// Replaces registros with the other charges of encabezado.id. A charge that fails its
		/// checks is still added; its error goes to encabezado.mensaje_envio and sets
		/// encabezado.error_otro_cargo.
		/// </summary>
		public void ObtenerOtrosCargos(Encabezado encabezado)
		{
			DataTable Tabla = BaseDatos.ObtenerConjunto("SELECT * FROM otros_cargos WHERE id_encabezado = @id_encabezado ORDER BY id",
				new MySqlParameter("@id_encabezado", encabezado.id));

			// Cleared first, so reusing the loader for a second header leaves none of the first
			// header's charges.
			registros.Clear();
			OtrosCargos c;
			for (int i = 0; i < Tabla.Rows.Count; i++)
			{
				c = new OtrosCargos();
				try
				{
					if (Tabla.Rows[i]["tipo_documento"] == DBNull.Value) throw new Exception("tipo_documento no puede ser un valor nulo.");
					c.tipo_documento = Convert.ToString(Tabla.Rows[i]["tipo_documento"]).Trim();
					c.tipo_documento_otros = Convert.ToString(Tabla.Rows[i]["tipo_documento_otros"]).Trim();
					// Only code 99 needs the extra description; any other code may leave it empty.
					if (string.IsNullOrWhiteSpace(c.tipo_documento_otros) && c.tipo_documento == "99")
						throw new Exception("tipo_documento_otros no puede venir vacío cuando tipo_documento viene con código 99.");
					c.tipo_identificacion = Convert.ToString(Tabla.Rows[i]["tipo_identificacion"]).Trim();
					c.identificacion_tercero = Convert.ToString(Tabla.Rows[i]["identificacion_tercero"]).Trim();
					c.nombre_tercero = Convert.ToString(Tabla.Rows[i]["nombre_tercero"]).Trim();
					c.detalle = Convert.ToString(Tabla.Rows[i]["detalle"]).Trim();
					if (string.IsNullOrWhiteSpace(c.detalle)) throw new Exception("detalle no puede venir vacío.");
					// A null percentage leaves 0, whereas a null amount fails the row.
					if (Tabla.Rows[i]["porcentaje"] != DBNull.Value) c.porcentaje = Convert.ToDecimal(Tabla.Rows[i]["porcentaje"]);
					if (Tabla.Rows[i]["monto"] == DBNull.Value) throw new Exception("monto no puede ser un valor nulo.");
					c.monto = Convert.ToDecimal(Tabla.Rows[i]["monto"]);
				}
				catch (Exception ex)
				{
					// A line break goes in only when the message already has text, so the first
					// error starts without one.
					if (!string.IsNullOrWhiteSpace(encabezado.mensaje_envio)) encabezado.mensaje_envio = encabezado.mensaje_envio + Environment.NewLine;
					// Numbering is 1-based in id order: a failure on the third row reads "Error en
					// otro cargo 3: ...".
					encabezado.mensaje_envio = encabezado.mensaje_envio + "Error en otro cargo " + (i + 1) + ": " + ex.Message;
					encabezado.error_otro_cargo = true;
				}
				// A failing row keeps the fields set before its failing check; later ones stay
				// null or 0.
				registros.Add(c);
			}
		}
	}
}
