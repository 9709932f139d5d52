/*
 * Runs the whole send path against a ServidorAPI started for each test. Rows are inserted into
 * encabezado, linea and the related tables, and a Core send or query method loads them, builds the
 * XML and posts it. The test then checks both the state the program wrote back to the row and the
 * document the server kept under its key. The static helpers build a complete pending invoice and
 * its lines from defaults, and name–value pairs override or add columns, so each test writes only
 * what it varies. The class is in the BaseDatos collection, so its tests run one at a time with
 * the other database tests.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welravel;
using Xunit;

namespace EnvioWebService.Tests
{
    [Collection("BaseDatos")]
    public class EnvioTests : PruebaBaseDatos
    {
        /// <summary>
        /// A new server for each test instance, so every test starts with no kept documents;
        /// Dispose stops it before the base class's cleanup.
        /// </summary>
        private readonly ServidorAPI servidor = new ServidorAPI();

        public override void Dispose()
        {
            servidor.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Builds a 50-digit key from a fixed 21-digit start, an 8-digit block, the two-digit type,
        /// the number padded to ten digits, one digit and a fixed 8-digit end. For Clave("01", 1),
        /// positions 21 to 40 hold 00100001010000000001, which Encabezado takes as the consecutive
        /// number. Different numbers therefore give different keys and consecutives, and the server
        /// requires both to be unique.
        /// </summary>
        public static string Clave(string tipo, int numero)
        {
            return "506141226003101999999" + "00100001" + tipo + numero.ToString("D10") + "1" + "99999999";
        }

        /// <summary>
        /// A pending document to a person, paid in cash; extra pairs add or replace columns.
        /// </summary>
        public static int Encabezado(string tipo, int numero, params object[] extra)
        {
            // The receptor has type 01 and a 9-digit number, the length the server accepts for
            // that type.
            object[] columnas = {
                "_44", 1, "usuario", "usuario@proveedor.example", "password", "clave'secreta", "proveedor_sistemas", "3101000000",
                "clave", Clave(tipo, numero), "codigo_actividad_emisor", "052301", "tipo_documento", tipo, "fecha", DateTime.Now,
                "consecutivo_completo", Clave(tipo, numero).Substring(21, 20), "emisor_nombre", "Comercial Ejemplo SA", "emisor_tipo", "02",
                "emisor_identificacion", "3101999999", "emisor_provincia", "1", "emisor_canton", "01", "emisor_distrito", "01",
                "emisor_direccion", "San José centro", "emisor_email1", "ventas@ejemplo.example", "receptor_incluir", 1,
                "receptor_nombre", "Juan Pérez Mora", "receptor_tipo", "01", "receptor_identificacion", "109870654",
                "receptor_ubicacion_incluir", 0, "condicion_venta", "01", "moneda", "CRC", "tipo_cambio", 1,
                "tipo_medio_pago1", "01", "total_medio_pago1", 2260, "ref_tipo_doc", "", "fecha_insercion", DateTime.Now.AddMinutes(-10),
            };
            // Returns the id of the new row, which Linea and Fila use to find it.
            return BaseDatos.Insertar("encabezado", Combinar(columnas, extra));
        }

        /// <summary>
        /// A line of 1000 with 13 % IVA; extra pairs add or replace columns.
        /// </summary>
        public static void Linea(int encabezado, int numero, params object[] extra)
        {
            // The figures agree with one another: a base of 1000, 130 of tax at 13 %, and 1130 in
            // all.
            object[] columnas = {
                "id_encabezado", encabezado, "numero_linea", numero, "codigo_cabys", "2820799990000", "tipo_cod_producto", "01",
                "codigo_producto", "P" + numero, "servicio", 0, "cantidad", 1, "unidad_medida", "Unid", "tipo_transaccion", "01",
                "detalle", "Producto " + numero, "precio_unitario", 1000, "monto_total", 1000, "subtotal", 1000, "base_imponible", 1000,
                "impuesto1_codigo", "01", "impuesto1_codigo_tarifa", "08", "impuesto1_tarifa", 13, "impuesto1_monto", 130,
                "impuesto_neto", 130, "monto_total_linea", 1130,
            };
            BaseDatos.Insertar("linea", Combinar(columnas, extra));
        }

        /// <summary>
        /// The column and value pairs, with those of extra replacing or added to them.
        /// </summary>
        private static object[] Combinar(object[] columnas, object[] extra)
        {
            // Walks extra in pairs, so an odd count would index past its end. For each name, the
            // last equal name in columnas gets the new value, and an unknown name is appended with
            // its value. Example: columnas {"a",1,"b",2} with extra {"b",5,"c",7} gives
            // {"a",1,"b",5,"c",7}.
            for (int i = 0; i < extra.Length; i += 2)
            {
                int j = -1;
                for (int k = 0; k < columnas.Length; k += 2)
                    if (Equals(columnas[k], extra[i])) j = k;
                // A null value replaces the default too, which is how a test blanks a column such
                // as impuesto1_codigo.
                if (j >= 0) columnas[j + 1] = extra[i + 1];
                else columnas = columnas.Concat(new[] { extra[i], extra[i + 1] }).ToArray();
            }
            return columnas;
        }

        private static DataRow Fila(string tabla, int id)
        {
            // Rows[0] throws when no row has the id.
            return BaseDatos.Consultar("SELECT * FROM " + tabla + " WHERE id = " + id).Rows[0];
        }

        [Fact]
        public void LasFacturasPendientesSeEnvianYQuedanEnviadas()
        {
            // This invoice gathers the optional parts: a discounted line, an exonerated line, two
            // combo parts and another charge; a ticket, a credit note and a purchase invoice go in
            // the same run.
            int factura = Encabezado("01", 1);
            // The discount of 100 brings this line's subtotal down to 900.
            Linea(factura, 1, "monto_descuento", 100, "codigo_descuento", "07", "naturaleza_descuento", "Promoción", "subtotal", 900);
            Linea(factura, 2, "exoneracion1_incluir", 1, "exoneracion1_tipo_doc", "04", "exoneracion1_numero_doc", "AL-00012345-25",
                "exoneracion1_articulo", 0, "exoneracion1_inciso", 0, "exoneracion1_institucion", "01", "exoneracion1_fecha_doc", new DateTime(2025, 10, 1),
                "exoneracion1_tarifa_exonerada", 13, "exoneracion1_monto_exoneracion", 130);
            // numero_linea 1 attaches both parts to the first line, whose XML then carries
            // DetalleSurtido.
            BaseDatos.Insertar("linea_surtido", "id_encabezado", factura, "numero_linea", 1, "codigo_cabys", "2820799990000", "cantidad", 2,
                "unidad_medida", "Unid", "detalle", "Parte del combo", "precio_unitario", 250, "monto_total", 500, "subtotal", 500,
                "base_imponible", 500, "impuesto1_codigo", "01", "impuesto1_codigo_tarifa", "08", "impuesto1_tarifa", 13, "impuesto1_monto", 65);
            // A part with specific taxes on both of its taxes.
            BaseDatos.Insertar("linea_surtido", "id_encabezado", factura, "numero_linea", 1, "codigo_cabys", "2820799990000", "cantidad", 1,
                "unidad_medida", "Unid", "detalle", "Bebida del combo", "precio_unitario", 500, "monto_total", 500, "subtotal", 500,
                "base_imponible", 500, "impuesto1_codigo", "04", "impuesto1_tarifa", 10, "especifico1_incluir", 1, "especifico1_cantidad_unidad_medida", 1,
                "especifico1_impuesto_unidad", 25, "impuesto1_monto", 25, "impuesto2_codigo", "05", "impuesto2_tarifa", 10, "especifico2_incluir", 1,
                "especifico2_cantidad_unidad_medida", 2, "especifico2_impuesto_unidad", 15, "impuesto2_monto", 30);
            BaseDatos.Insertar("otros_cargos", "id_encabezado", factura, "tipo_documento", "06", "tipo_identificacion", "02",
                "identificacion_tercero", "3101123456", "nombre_tercero", "Entregas SA", "detalle", "Servicio de entrega", "porcentaje", 10, "monto", 100);
            // A ticket goes without a receptor.
            int tiquete = Encabezado("04", 2, "receptor_incluir", 0);
            Linea(tiquete, 1);
            // The credit note points to the invoice's key, which must end up as Numero in its
            // reference block.
            int nota = Encabezado("03", 3, "ref_tipo_doc", "01", "ref_clave", Clave("01", 1), "ref_fecha", DateTime.Today, "ref_codigo", "01", "ref_razon", "Devolución");
            Linea(nota, 1);
            int compra = Encabezado("08", 4, "emisor_direccion_extranjero", "1200 Brickell Ave, Miami");
            Linea(compra, 1);

            // One call loads and sends all four pending documents.
            Core.EnviarWebApi();

            foreach (int id in new[] { factura, tiquete, nota, compra })
            {
                DataRow fila = Fila("encabezado", id);
                Assert.Equal("1", fila["estado_envio"]);
                Assert.Equal("", fila["mensaje_envio"]);
                Assert.Equal(1, Convert.ToInt32(fila["contador_intentos"]));
            }
            XElement documento = servidor.Documento(Clave("01", 1));
            Assert.Equal("FacturaElectronica", documento.Name.LocalName);
            // The children must come in this order, PlazoCredito included even though the sale is
            // a cash sale.
            Assert.Equal(new[] { "Clave", "ProveedorSistemas", "CodigoActividadEmisor", "NumeroConsecutivo", "FechaEmision", "Emisor", "Receptor",
                "CondicionVenta", "PlazoCredito", "DetalleServicio", "OtrosCargos", "ResumenFactura" }, servidor.Hijos(documento));
            XElement[] lineas = documento.Element("DetalleServicio").Elements("LineaDetalle").ToArray();
            Assert.Equal(new[] { "NumeroLinea", "CodigoCABYS", "CodigoComercial", "Servicio", "Cantidad", "UnidadMedida", "TipoTransaccion", "Detalle",
                "DetalleSurtido", "PrecioUnitario", "MontoTotal", "Descuento", "SubTotal", "BaseImponible", "Impuesto", "ImpuestoAsumidoEmisorFabrica",
                "ImpuestoNeto", "MontoTotalLinea" }, servidor.Hijos(lineas[0]));
            // The combo part's own description sits in the inner DetalleSurtido element of its
            // LineaDetalleSurtido.
            Assert.Equal("Parte del combo", (string)lineas[0].Element("DetalleSurtido").Element("LineaDetalleSurtido").Element("DetalleSurtido"));
            XElement[] especificos = lineas[0].Element("DetalleSurtido").Elements("LineaDetalleSurtido").Last().Elements("ImpuestoSurtido")
                .Select(i => i.Element("DatosImpuestoEspecificoSurtido")).ToArray();
            // The second part's two taxes carry their per-unit amounts, 25 and 15, written without
            // decimals for the comparison.
            Assert.Equal(new[] { "25", "15" }, especificos.Select(e => ((decimal)e.Element("ImpuestoUnidadSurtido")).ToString("0")).ToArray());
            Assert.Equal("AL-00012345-25", (string)lineas[1].Element("Impuesto").Element("Exoneracion").Element("NumeroDocumento"));
            Assert.Equal("Entregas SA", (string)documento.Element("OtrosCargos").Element("NombreTercero"));
            Assert.Equal("TiqueteElectronico", servidor.Documento(Clave("04", 2)).Name.LocalName);
            XElement referencia = servidor.Documento(Clave("03", 3)).Element("InformacionReferencia");
            Assert.Equal(Clave("01", 1), (string)referencia.Element("Numero"));
            Assert.Equal("1200 Brickell Ave, Miami", (string)servidor.Documento(Clave("08", 4)).Element("Emisor").Element("OtrasSenasExtranjero"));
        }

        [Fact]
        public void LasRespuestasDelAPIQuedanEnElEncabezado()
        {
            // Sent before: the API refuses the key, and the document counts as sent.
            int reenvio = Encabezado("01", 1);
            Linea(reenvio, 1);
            Core.EnviarWebApi();
            // Making every row pending again sends this one a second time, and the server refuses
            // it as a duplicate key.
            BaseDatos.Ejecutar("UPDATE encabezado SET estado_envio = NULL");
            // The API rejects a line without description.
            int sin_detalle = Encabezado("01", 2);
            Linea(sin_detalle, 1, "detalle", "");
            // The stored type 02 is replaced by the one the look-up gives for a 9-digit number.
            int tipo_consultado = Encabezado("01", 3, "receptor_tipo", "02");
            // Kept as 02, the 9-digit number would fail at the server, which wants 10 digits for
            // that type.
            Linea(tipo_consultado, 1);
            // A line with empty taxes on an exempt CABYS gets the exempt IVA block.
            int exento = Encabezado("01", 4);
            Linea(exento, 1, "codigo_cabys", "0111100000100", "impuesto1_codigo", "0", "impuesto1_codigo_tarifa", "0", "impuesto1_tarifa", 0, "impuesto1_monto", 0);
            // A line taxed under code 08 has no rate but an IVA factor; it loads and goes without Tarifa.
            int bienes_usados = Encabezado("01", 5);
            Linea(bienes_usados, 1, "impuesto1_codigo", "08", "impuesto1_codigo_tarifa", null, "impuesto1_tarifa", null, "impuesto1_factor_iva", 0.5m);

            // A single run covers the resend and the four new headers.
            Core.EnviarWebApi();

            DataRow fila = Fila("encabezado", reenvio);
            Assert.Equal("1", fila["estado_envio"]);
            Assert.Equal("Ya existe un documento con esa clave", fila["mensaje_envio"]);
            // The refused resend still counts as sent, stores the server's message, and its
            // attempt count reaches 2 across the two runs.
            Assert.Equal(2, Convert.ToInt32(fila["contador_intentos"]));
            fila = Fila("encabezado", sin_detalle);
            // The rejected document stays unsent, with the server's reason after the program's
            // prefix.
            Assert.Equal("", fila["estado_envio"]);
            Assert.Equal("Error de validación en el API: La descripción del producto no puede venir vacía", fila["mensaje_envio"]);
            Assert.Equal("1", Fila("encabezado", tipo_consultado)["estado_envio"]);
            Assert.Equal("01", (string)servidor.Documento(Clave("01", 3)).Element("Receptor").Element("Identificacion").Element("Tipo"));
            XElement impuesto = servidor.Documento(Clave("01", 4)).Element("DetalleServicio").Element("LineaDetalle").Element("Impuesto");
            Assert.Equal(new[] { "01", "10", "0", "0" }, impuesto.Elements().Select(e => e.Value).ToArray());
            impuesto = servidor.Documento(Clave("01", 5)).Element("DetalleServicio").Element("LineaDetalle").Element("Impuesto");
            Assert.Equal(new[] { "Codigo", "FactorCalculoIVA", "Monto" }, servidor.Hijos(impuesto));
        }

        [Fact]
        public void ConElAPICaidoElDocumentoQuedaPendiente()
        {
            int factura = Encabezado("01", 1);
            Linea(factura, 1);
            string url = VariableGlobales.URL;
            // Nothing answers on port 1 of the local host, so the post fails.
            VariableGlobales.URL = "http://127.0.0.1:1/";
            try
            {
                Core.EnviarWebApi();
            }
            finally
            {
                // Restored in finally because URL is a shared static that the other tests need
                // pointing at their server.
                VariableGlobales.URL = url;
            }

            DataRow fila = Fila("encabezado", factura);
            // The row stays pending for a later run.
            Assert.Equal("", fila["estado_envio"]);
            Assert.StartsWith("Error al enviar al API: ", (string)fila["mensaje_envio"]);
        }

        [Fact]
        public void SiLaCargaFallaElErrorLlegaAQuienLlama()
        {
            // Renaming both header tables makes both loads fail; one statement renames them
            // together.
            BaseDatos.Ejecutar("RENAME TABLE encabezado TO encabezado_aparte, recibo_encabezado TO recibo_encabezado_aparte");
            try
            {
                // The MySqlException reaches the caller instead of being swallowed, and its
                // message names the missing table.
                Assert.Contains("encabezado", Assert.Throws<MySql.Data.MySqlClient.MySqlException>(() => Core.EnviarWebApi()).Message);
                Assert.Contains("recibo_encabezado", Assert.Throws<MySql.Data.MySqlClient.MySqlException>(() => Core.EnviarWebApiRecibos()).Message);
            }
            finally
            {
                // Renamed back whatever happens, so later tests find the tables.
                BaseDatos.Ejecutar("RENAME TABLE encabezado_aparte TO encabezado, recibo_encabezado_aparte TO recibo_encabezado");
            }
        }

        [Fact]
        public void UnErrorDeCargaSeGuardaSinEnviar()
        {
            // Each header has one bad value in a different table: reference code 99, a line
            // without a tax code, and another charge of type 99.
            int encabezado = Encabezado("01", 1, "ref_codigo", "99");
            Linea(encabezado, 1);
            int linea = Encabezado("01", 2);
            Linea(linea, 1, "impuesto1_codigo", null);
            int otro_cargo = Encabezado("01", 3);
            Linea(otro_cargo, 1);
            BaseDatos.Insertar("otros_cargos", "id_encabezado", otro_cargo, "tipo_documento", "99", "detalle", "Cargo", "monto", 10);

            Core.EnviarWebApi();

            // Each stored message names what failed: the reference code field, the line number, or
            // the other charge's document type.
            foreach (var (id, mensaje) in new[] { (encabezado, "ref_codigo_otro"), (linea, "Error en linea 1"), (otro_cargo, "tipo_documento_otros") })
            {
                DataRow fila = Fila("encabezado", id);
                Assert.Equal("", fila["estado_envio"]);
                Assert.Contains(mensaje, (string)fila["mensaje_envio"]);
                // 1900-01-01 is the send date stored for a document that failed to load.
                Assert.Equal(new DateTime(1900, 1, 1), fila["fecha_envio"]);
            }
            // Nothing was posted, because the server kept no file.
            Assert.Empty(Directory.GetFiles(Path.Combine(servidor.Carpeta, "recibidos")));
        }

        [Fact]
        public void LosRecibosSeEnvianYSeConsultaSuEstado()
        {
            // A complete payment receipt of type 10 that refers to invoice 01 number 1, with one
            // service line of 1000 plus 130 of IVA.
            int recibo = BaseDatos.Insertar("recibo_encabezado", "_44", 1, "usuario", "usuario@proveedor.example", "password", "clave'secreta",
                "proveedor_sistemas", "3101000000", "clave", Clave("10", 1), "fecha", DateTime.Now, "consecutivo_completo", Clave("10", 1).Substring(21, 20),
                "emisor_nombre", "Comercial Ejemplo SA", "emisor_tipo", "02", "emisor_identificacion", "3101999999", "emisor_email1", "ventas@ejemplo.example",
                "receptor_nombre", "Juan Pérez Mora", "receptor_tipo", "01", "receptor_identificacion", "109870654", "condicion_venta", "01",
                "receptor_email", "juan@correo.example y otros", "moneda", "CRC", "tipo_cambio", 1, "tipo_medio_pago1", "01", "total_medio_pago1", 1130,
                "ref_tipo_doc", "01", "ref_clave", Clave("01", 1), "ref_fecha", DateTime.Today, "ref_codigo", "01", "ref_razon", "Pago");
            BaseDatos.Insertar("recibo_linea", "id_encabezado", recibo, "numero_linea", 1, "servicio", 1, "detalle", "Abono a factura",
                "monto_total", 1000, "subtotal", 1000, "impuesto1_codigo", "01", "impuesto1_codigo_tarifa", "08", "impuesto1_tarifa", 13,
                "impuesto1_factor_iva", 0, "impuesto1_monto", 130, "impuesto_neto", 130, "monto_total_linea", 1130);

            // A receipt that fails its own checks is stored unsent and never posted.
            int incompleto = BaseDatos.Insertar("recibo_encabezado", "_44", 1, "clave", Clave("10", 2), "fecha", DateTime.Now);

            // Sending comes first, so the state query finds the receipt already kept by the
            // server.
            Core.EnviarWebApiRecibos();
            Core.ObtenerEstadosWebApiRecibo();

            // The receipt that failed its own checks gets the 1900-01-01 send date, and the server
            // holds no document with its key.
            Assert.Equal(new DateTime(1900, 1, 1), Fila("recibo_encabezado", incompleto)["fecha_envio"]);
            Assert.Null(servidor.Documento(Clave("10", 2)));

            DataRow fila = Fila("recibo_encabezado", recibo);
            Assert.Equal("1", fila["estado_envio"]);
            // The server answers Estado 1 and Aceptado for any key it keeps, and the program
            // stores both in the row.
            Assert.Equal("1", fila["estado_hacienda"]);
            Assert.Equal("Aceptado", fila["mensaje_hacienda"]);
            Assert.Equal("Abono a factura", (string)servidor.Documento(Clave("10", 1)).Element("DetalleServicio").Element("LineaDetalle").Element("Detalle"));
            // An address with other text around it is not one address: the receptor goes without it.
            Assert.Null(servidor.Documento(Clave("10", 1)).Element("Receptor").Element("CorreoElectronico"));
        }

        [Fact]
        public void LaConsultaDeEstadoGuardaLaRespuestaDeHacienda()
        {
            int factura = Encabezado("01", 1);
            Linea(factura, 1);
            Core.EnviarWebApi();
            // Marked as sent but never posted, so the server doesn't know this key.
            int desconocida = Encabezado("01", 2, "estado_envio", "1", "estado_hacienda", "0");

            Core.ObtenerEstadosWebApi();

            DataRow fila = Fila("encabezado", factura);
            Assert.Equal("1", fila["estado_hacienda"]);
            Assert.Equal("Aceptado", fila["mensaje_hacienda"]);
            Assert.Equal(1, Convert.ToInt32(fila["contador_intentos_consultar"]));
            // The unknown key gets the server's code 4 answer, and mensaje_hacienda stays empty.
            Assert.Equal("", Fila("encabezado", desconocida)["mensaje_hacienda"]);

            // "5" is stored as "0", so the document is queried again.
            new Encabezado().ActualizarEncabezadoEstados(factura, "5", "Procesando");
            Assert.Equal("0", Fila("encabezado", factura)["estado_hacienda"]);
        }

        [Fact]
        public void UnErrorReportadoLlegaAlMonitor()
        {
            // This row gives the identity that the error report carries: the expected log line
            // holds its emisor identification and name.
            Encabezado("01", 1);

            // Posts to the server's RegistrarError, which appends a tab-separated line of
            // identification, name, branch and message to its log.
            new clsDataBase().RegistrarError("Error: prueba de registro");

            string registro = File.ReadAllText(Path.Combine(servidor.Carpeta, "RegistrarError.log"));
            // The 1 between the name and the message is the branch field.
            Assert.Contains("3101999999\tComercial Ejemplo SA\t1\tError: prueba de registro", registro);
        }
    }
}
