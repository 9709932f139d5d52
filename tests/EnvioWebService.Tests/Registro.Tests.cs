/*
 * Checks how the registration classes copy pending point-of-sale rows into the MySQL encabezado
 * and linea tables. Each test gets its own PuntoVenta file holding customer 15, builds sales with
 * the Venta and Detalle helpers or purchases with direct inserts, and runs one registration call.
 * It then reads the results back from MySQL and from the TRIBUTA and HACIENDA columns of the
 * source rows. The cases cover keys and consecutive numbers, receivers, payment slots, currency,
 * credit notes and their references, header-only documents, exonerations, repeated runs, and a
 * comma-decimal culture. They also cover how a status set in MySQL returns to the right source
 * row.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace EnvioWebService.Tests
{
    [Collection("BaseDatos")]
    public class RegistroTests : PruebaBaseDatos
    {
        private readonly PuntoVenta puntoVenta;

        public RegistroTests()
        {
            // xUnit makes a new instance per test, so every test starts with a fresh point-of-sale
            // file holding only this customer and the issuer row.
            puntoVenta = new PuntoVenta();
            puntoVenta.Ejecutar("INSERT INTO tabla201 (CODIGO, NOMBRE, RAZON, TIPOCED, CEDULA, ACTIVIDAD, DIRECCION1, TELEFONO, EMAIL, EMAIL2) " +
                "VALUES (15, 'Juan', 'Juan Pérez Mora', '1', '109870654', '52302', 'Heredia centro', '8888-1111', 'juan@correo.example', 'pagos@correo.example')");
        }

        public override void Dispose()
        {
            // Releases the file and clears ruta before the base class runs its own cleanup.
            puntoVenta.Dispose();
            base.Dispose();
        }

        private void Venta(int factura, string serie, int cliente, string fecha, string extra = "", string valores = "")
        {
            // MONTO 2260 is SUBTOTAL 2000 plus 13 % tax, and every payment column starts at 0.
            // extra and valores must each begin with a comma and match in count, as ', PLAZO' and
            // ', 30' do.
            puntoVenta.Ejecutar("INSERT INTO TABLA250 (FACTURA, SERIE, SERIE2, CODIGO, FECHACREA, HORA, NUMNOTA, MONEDA, TCAMBIO, EFECTIVO, TARJETA, SINPE, TRANSFE, OTROS, MONTO, SUBTOTAL, DESCUENTO" + extra +
                ") VALUES (" + factura + ", '" + serie + "', '" + serie + "', " + cliente + ", '" + fecha + "', '10:15:30', 0, 0, 0, 0, 0, 0, 0, 0, 2260, 2000, 0" + valores + ")");
        }

        private void Detalle(int factura, string serie, string articulo, decimal cantidad, decimal precio)
        {
            // Every line carries TARIFA 8, IMPUESTO 13 and no exonerated amount; CODIGO is 'P'
            // followed by the document number.
            puntoVenta.Ejecutar("INSERT INTO TABLA103 (FACTURA, SERIE, CODIGO, ARTICULO, CABYS, FAMILIA, CANTIDAD, PVENTA, DESCUENTO, CODIMPU, TARIFA, IMPUESTO, BASE, IMPEXONERA) " +
                "VALUES (" + factura + ", '" + serie + "', 'P" + factura + "', '" + articulo + "', '2820799990000', 1, " + cantidad + ", " + precio + ", 0, 1, 8, 13, 100, 0)");
        }

        private static DataRow Encabezado(string consecutivo)
        {
            // Single makes the test fail when a run stores the same consecutive twice or not at
            // all.
            return BaseDatos.Consultar("SELECT * FROM encabezado WHERE consecutivo_completo = '" + consecutivo + "'").Rows.Cast<DataRow>().Single();
        }

        private static int Lineas(DataRow encabezado)
        {
            // Counts every linea row tied to the header's id.
            return BaseDatos.Consultar("SELECT * FROM linea WHERE id_encabezado = " + encabezado["id"]).Rows.Count;
        }

        [Fact]
        public void LasVentasPendientesQuedanEnMySqlYMarcadas()
        {
            Venta(101, "CON", 15, "2025-11-05");
            Detalle(101, "CON", "Arroz", 2, 500);
            Detalle(101, "CON", "Frijoles", 1, 1000);
            Venta(102, "TIQ", 0, "2025-11-05");
            Detalle(102, "TIQ", "Café", 1, 2000);
            // PLAZO goes in through extra and valores to make a credit sale with a 30-day term.
            Venta(103, "CRE", 15, "2025-11-06", ", PLAZO", ", 30");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET EFECTIVO = 1000, TARJETA = 1260 WHERE FACTURA = 103");
            Detalle(103, "CRE", "Azúcar", 4, 500);
            // A note's FACTURA is the invoice it refers to; its own number and detail are NUMNOTA.
            Venta(101, "NCC", 15, "2025-11-10");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET NUMNOTA = 7 WHERE SERIE = 'NCC'");
            Detalle(7, "NCC", "Arroz", 1, 500);
            Venta(104, "CON", 15, "2025-11-10");
            // Customer 77 has no tabla201 row.
            Venta(105, "CON", 77, "2025-11-10");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET EFECTIVO = 1000, SINPE = 1260 WHERE FACTURA = 105");
            Detalle(105, "CON", "Sal", 1, 2000);
            Venta(106, "CON", 15, "2025-11-10");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET MONEDA = 1, TCAMBIO = 520.75 WHERE FACTURA = 106");
            Detalle(106, "CON", "Aceite", 1, 2000);

            // One call reads every pending sale and note.
            new clsRegistroGS().ObtenerEncabezadosPendientesGS();

            // Seven source rows give seven documents: CON 101, 104, 105 and 106, TIQ 102, CRE 103,
            // and the note.
            Assert.Equal(7, BaseDatos.Consultar("SELECT * FROM encabezado").Rows.Count);
            Assert.All(puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA250").Rows.Cast<DataRow>(), r => Assert.Equal("TERMINADO", r["TRIBUTA"]));

            // Key: 506, ddMMyy, issuer id in 12 digits, consecutive (branch, terminal, type, number), 1, 99999999.
            DataRow contado = Encabezado("00100001010000000101");
            // The issuer's CEDULA is left-padded to twelve digits and the 20-digit consecutive
            // follows it, giving 50 digits in all.
            Assert.Equal("50605112500310199999900100001010000000101199999999", contado["clave"]);
            // FECHACREA and HORA are joined into one date-time.
            Assert.Equal(new DateTime(2025, 11, 5, 10, 15, 30), contado["fecha"]);
            Assert.Equal("1", contado["receptor_incluir"].ToString());
            Assert.Equal("Juan Pérez Mora", contado["receptor_nombre"]);
            Assert.Equal("01", contado["receptor_tipo"]);
            // Both tabla201 addresses are joined with a semicolon.
            Assert.Equal("juan@correo.example;pagos@correo.example", contado["correos_adicionales"]);
            Assert.Equal("01", contado["condicion_venta"]);
            // TABLAEMI's activity 52301 is left-padded to six digits.
            Assert.Equal("052301", contado["codigo_actividad_emisor"]);
            // MONEDA 0 maps to CRC with a rate of exactly 1.
            Assert.Equal(new object[] { "CRC", 1m }, new[] { contado["moneda"], contado["tipo_cambio"] });
            Assert.Equal(2, Lineas(contado));
            DataRow arroz = BaseDatos.Consultar("SELECT * FROM linea WHERE id_encabezado = " + contado["id"] + " AND numero_linea = 1").Rows[0];
            Assert.Equal("Arroz", arroz["detalle"]);
            // 2 × 500 = 1000, 13 % of that is 130, and together they make 1130.
            Assert.Equal(1000m, arroz["monto_total"]);
            Assert.Equal(130m, arroz["impuesto1_monto"]);
            Assert.Equal(1130m, arroz["monto_total_linea"]);

            DataRow tiquete = Encabezado("00100001040000000102");
            // Customer code 0 has no tabla201 row, so it gets a generic name and an empty
            // identification.
            Assert.Equal("Cliente de Contado", tiquete["receptor_nombre"]);
            Assert.Equal("", tiquete["receptor_identificacion"]);

            // A credit sale keeps its term; its only payment slot is the whole amount on credit.
            DataRow credito = Encabezado("00100001010000000103");
            Assert.Equal("02", credito["condicion_venta"]);
            Assert.Equal(30, Convert.ToInt32(credito["plazo_credito"]));
            // The card and cash amounts set on 103 are ignored; the whole MONTO of 2260 goes on
            // credit.
            Assert.Equal("CREDITO", credito["medio_pago_otros1"]);
            Assert.Equal(2260m, credito["total_medio_pago1"]);
            Assert.Equal("", credito["tipo_medio_pago2"]);

            // Two payment columns fill two slots in the order cash, card, SINPE, transfer, others.
            DataRow dos_medios = Encabezado("00100001010000000105");
            // 1000 in cash plus 1260 by SINPE make the 2260, and the zero card column takes no
            // slot.
            Assert.Equal(new object[] { "01", 1000m, "06", 1260m },
                new[] { dos_medios["tipo_medio_pago1"], dos_medios["total_medio_pago1"], dos_medios["tipo_medio_pago2"], dos_medios["total_medio_pago2"] });
            // A customer code that tabla201 lacks leaves the receptor out.
            Assert.Equal("0", dos_medios["receptor_incluir"].ToString());
            // A dollar sale keeps the exchange rate with its decimals.
            DataRow dolares = Encabezado("00100001010000000106");
            Assert.Equal(new object[] { "USD", 520.75m }, new[] { dolares["moneda"], dolares["tipo_cambio"] });

            // The credit note is numbered by NUMNOTA and refers to the invoice's key and date.
            DataRow nota = Encabezado("00100001030000000007");
            // NCC becomes type 03, and the referred CON invoice is type 01.
            Assert.Equal("03", nota["tipo_documento"]);
            Assert.Equal("01", nota["ref_tipo_doc"]);
            Assert.Equal(contado["clave"], nota["ref_clave"]);
            Assert.Equal("01", nota["ref_codigo"]);
            // The reference date is the invoice's date without its time of day.
            Assert.Equal(new DateTime(2025, 11, 5), nota["ref_fecha"]);
            Assert.Equal(1, Lineas(nota));

            // A document without detail rows gets one line from its header.
            DataRow sin_detalle = Encabezado("00100001010000000104");
            DataRow linea = BaseDatos.Consultar("SELECT * FROM linea WHERE id_encabezado = " + sin_detalle["id"]).Rows.Cast<DataRow>().Single();
            Assert.Equal("Nota", linea["detalle"]);
        }

        [Fact]
        public void LaExoneracionYElTipoDeCambioSeConsultanEnHacienda()
        {
            // The ServidorAPI fixture answers the exchange-rate and exoneration lookups while the
            // using block lasts.
            using (new ServidorAPI())
            {
                // This issuer bills in dollars at the day's selling rate.
                puntoVenta.Ejecutar("UPDATE TABLAEMI SET CEDULA = '3101390755'");
                // INCLUIREXO 1 and NUMDOC ask for an exoneration under that document number.
                Venta(101, "CON", 15, "2025-11-05", ", INCLUIREXO, NUMDOC", ", 1, 'AL-00012345-25'");
                Detalle(101, "CON", "Arroz", 2, 500);
                // 130 exonerated is the whole 13 % tax on 1000, so impuesto_neto comes out as 0.
                puntoVenta.Ejecutar("UPDATE TABLA103 SET IMPEXONERA = 130");

                new clsRegistroGS().ObtenerEncabezadosPendientesGS();

                DataRow factura = BaseDatos.Consultar("SELECT * FROM encabezado").Rows.Cast<DataRow>().Single();
                Assert.Equal("USD", factura["moneda"]);
                // 505.25 appears nowhere in the point-of-sale rows, so it comes from the lookup.
                Assert.Equal(505.25m, factura["tipo_cambio"]);
                DataRow linea = BaseDatos.Consultar("SELECT * FROM linea").Rows.Cast<DataRow>().Single();
                // Of these values only NUMDOC is in the local rows; the exoneration type,
                // institution, document date and rate are not.
                Assert.Equal(new object[] { 1, "04", "AL-00012345-25", "01", new DateTime(2025, 10, 1), 13m, 130m, 0m },
                    new[] { "exoneracion1_incluir", "exoneracion1_tipo_doc", "exoneracion1_numero_doc", "exoneracion1_institucion", "exoneracion1_fecha_doc",
                        "exoneracion1_tarifa_exonerada", "exoneracion1_monto_exoneracion", "impuesto_neto" }.Select(c => linea[c]).ToArray());
            }
        }

        [Fact]
        public void UnaNotaSinDocumentoReferidoNoSeRegistraPeroQuedaMarcada()
        {
            // FACTURA 900 names an invoice that does not exist among the sales.
            Venta(900, "NCC", 15, "2025-11-10");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET NUMNOTA = 8");
            Detalle(8, "NCC", "Arroz", 1, 500);

            new clsRegistroGS().ObtenerEncabezadosPendientesGS();

            Assert.Equal(0, BaseDatos.Consultar("SELECT * FROM encabezado").Rows.Count);
            Assert.Equal(0, BaseDatos.Consultar("SELECT * FROM linea").Rows.Count);
            // The note is marked even though it is skipped, so it is not read again on every run.
            Assert.Equal("TERMINADO", puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA250").Rows[0]["TRIBUTA"]);
        }

        [Fact]
        public void UnaSegundaCorridaNoDuplicaYCompletaLasLineasQueFaltan()
        {
            Venta(101, "CON", 15, "2025-11-05");
            Detalle(101, "CON", "Arroz", 2, 500);
            Detalle(101, "CON", "Frijoles", 1, 1000);
            new clsRegistroGS().ObtenerEncabezadosPendientesGS();

            // The row comes back pending with its lines stored, with only its first line (a run
            // that failed partway), and without them.
            puntoVenta.Ejecutar("UPDATE TABLA250 SET TRIBUTA = NULL");
            // With the lines already stored, a rerun adds no header and no line.
            new clsRegistroGS().ObtenerEncabezadosPendientesGS();
            Assert.Equal(1, BaseDatos.Consultar("SELECT * FROM encabezado").Rows.Count);
            Assert.Equal(2, BaseDatos.Consultar("SELECT * FROM linea").Rows.Count);

            // The rerun must add back only Frijoles, after Arroz, keeping numero_linea order.
            BaseDatos.Ejecutar("DELETE FROM linea WHERE numero_linea = 2");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET TRIBUTA = NULL");
            new clsRegistroGS().ObtenerEncabezadosPendientesGS();
            Assert.Equal(new object[] { "Arroz", "Frijoles" }, BaseDatos.Consultar("SELECT detalle FROM linea ORDER BY numero_linea").Rows.Cast<DataRow>().Select(r => r["detalle"]).ToArray());

            // With no lines left, both lines are rebuilt under the one existing header.
            BaseDatos.Ejecutar("DELETE FROM linea");
            puntoVenta.Ejecutar("UPDATE TABLA250 SET TRIBUTA = NULL");
            new clsRegistroGS().ObtenerEncabezadosPendientesGS();
            Assert.Equal(1, BaseDatos.Consultar("SELECT * FROM encabezado").Rows.Count);
            Assert.Equal(2, BaseDatos.Consultar("SELECT detalle FROM linea").Rows.Count);
            Assert.Equal("TERMINADO", puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA250").Rows[0]["TRIBUTA"]);
        }

        [Fact]
        public void ConComaDecimalYDiaPrimeroLasVentasSeRegistranConSusDecimales()
        {
            Venta(101, "CON", 15, "2025-11-05");
            Detalle(101, "CON", "Arroz", 2, 500);
            Venta(104, "CON", 15, "2025-11-10");
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            // es-CR formats numbers with a decimal comma and dates day first. Only the
            // registration call runs under it; the inserts above do not.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("es-CR");
            try
            {
                new clsRegistroGS().ObtenerEncabezadosPendientesGS();
            }
            finally
            {
                // The culture is restored in finally so later tests keep the thread's own culture.
                Thread.CurrentThread.CurrentCulture = cultura;
            }

            Assert.All(puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA250").Rows.Cast<DataRow>(), r => Assert.Equal("TERMINADO", r["TRIBUTA"]));
            Assert.Equal(2, BaseDatos.Consultar("SELECT * FROM linea").Rows.Count);
            // The line of a document without detail is the subtotal without its 13 % tax: 2000 / 1.13.
            Assert.Equal(1769.91150m, BaseDatos.Consultar("SELECT precio_unitario FROM linea WHERE detalle = 'Nota'").Rows[0]["precio_unitario"]);
        }

        [Fact]
        public void ElEstadoDeHaciendaVuelveALaFilaDelDocumento()
        {
            Venta(101, "CON", 15, "2025-11-05");
            Venta(102, "CON", 15, "2025-11-05");
            Detalle(101, "CON", "Arroz", 2, 500);
            Detalle(102, "CON", "Arroz", 2, 500);
            // A ticket with the same number, and a credit note numbered 102 that refers to invoice 101.
            Venta(102, "TIQ", 0, "2025-11-05");
            Detalle(102, "TIQ", "Café", 1, 2000);
            Venta(101, "NCC", 15, "2025-11-10");
            // The note's FACTURA stays 101 while the note is numbered 102.
            puntoVenta.Ejecutar("UPDATE TABLA250 SET NUMNOTA = 102 WHERE SERIE = 'NCC'");
            Detalle(102, "NCC", "Arroz", 1, 500);
            new clsRegistroGS().ObtenerEncabezadosPendientesGS();

            // Status 1 goes to CON 102 and must not touch TIQ 102, which shares the number.
            new clsDataBase().actualizarEstadoHacienda(1, Convert.ToInt32(Encabezado("00100001010000000102")["id"]));
            // Status 3 goes to the note numbered 102, whose source row is NCC 101, not CON 101.
            new clsDataBase().actualizarEstadoHacienda(3, Convert.ToInt32(Encabezado("00100001030000000102")["id"]));

            // SERIE || FACTURA is SQLite concatenation, so each row reads like CON101; untouched
            // rows keep HACIENDA NULL.
            DataTable filas = puntoVenta.Consultar("SELECT SERIE || FACTURA AS documento, HACIENDA FROM TABLA250 ORDER BY documento");
            Assert.Equal(new object[] { "CON101", DBNull.Value, "CON102", 1m, "NCC101", 3m, "TIQ102", DBNull.Value },
                filas.Rows.Cast<DataRow>().SelectMany(r => new[] { r["documento"], r["HACIENDA"] }).ToArray());
        }

        [Fact]
        public void LasComprasPendientesQuedanComoFacturasDeCompra()
        {
            // Supplier 5's RAZON becomes emisor_nombre on the purchase documents.
            puntoVenta.Ejecutar("INSERT INTO tabla301 (CODIGO, NOMBRE, RAZON, TIPOCED, CEDULA, ACTIVIDAD, PROVIN, CANTON, DISTRITO, DIRECCION, TELEFONO, EMAIL) " +
                "VALUES (5, 'Finca', 'María Solís', '1', '204560789', '11101', '2', '01', '01', 'Alajuela', '', '')");
            foreach (int factura in new[] { 501, 502 })
            {
                // CONSECUTIV values 1 and 2 become the purchase numbers, as in the 080000000001
                // ending checked below.
                puntoVenta.Ejecutar("INSERT INTO TABLA350 (FACTURA, SERIE, SERIE2, SIMPLI, CODIGO, CONSECUTIV, FECHACREA, MONTOFAC) " +
                    "VALUES (" + factura + ", 'CON', 'CON', '1', 5, '" + (factura - 500) + "', '2025-11-05', 3000)");
                // The doubled quotes store L'1 and an apostrophe in NOMBRE, checking that quoted
                // text reaches MySQL intact.
                puntoVenta.Ejecutar("INSERT INTO TABLA313 (FACTURA, PROVEDOR, SERIE1, CODIGO, ARTICULO, NOMBRE, CABYS, CANTIDAD, PCOSTO, DESCUENTO, CODIMPU, TARIFA, IMPUESTO, BASE) " +
                    "VALUES (" + factura + ", 5, 'CON', 'L''1', 'Leche', 'Leche D''Ana', '0111100000100', 3, 1000, 0, 1, 1, 0, 100)");
            }
            // Invoice 502 is exonerated under a document of an earlier date.
            puntoVenta.Ejecutar("UPDATE TABLA350 SET INCLUIREXO = 1, TIPODOCEX = 4, NUMDOC = 'AL-1', EXONERAPOR = 100, FECHAEXO = '2025-09-15' WHERE FACTURA = 502");
            // Another supplier's invoice with the same number is not a simplified one: it is skipped.
            puntoVenta.Ejecutar("INSERT INTO TABLA350 (FACTURA, SERIE, SERIE2, SIMPLI, CODIGO, CONSECUTIV, FECHACREA, MONTOFAC) VALUES (501, 'CON', 'CON', '0', 6, '9', '2025-11-05', 3000)");

            // The call runs through ResponderMensajes so any message box the purchase registration
            // shows is closed.
            InicioTests.ResponderMensajes(new clsRegistroFC_GS().ObtenerFacturaComprasPendientesGS);

            DataTable compras = BaseDatos.Consultar("SELECT * FROM encabezado ORDER BY consecutivo_completo");
            // The non-simplified row from supplier 6 adds no document.
            Assert.Equal(2, compras.Rows.Count);
            Assert.Equal("08", compras.Rows[0]["tipo_documento"]);
            Assert.Equal("00100001080000000001", compras.Rows[0]["consecutivo_completo"]);
            Assert.Equal("María Solís", compras.Rows[0]["emisor_nombre"]);
            // On a purchase the roles swap: the supplier issues the document and TABLAEMI's
            // business receives it.
            Assert.Equal("Comercial Ejemplo SA", compras.Rows[0]["receptor_nombre"]);
            Assert.Equal(2, BaseDatos.Consultar("SELECT * FROM linea").Rows.Count);
            // The line's detalle comes from ARTICULO, not from NOMBRE.
            Assert.Equal("Leche", BaseDatos.Consultar("SELECT detalle FROM linea").Rows[0]["detalle"]);
            Assert.Equal("L'1", BaseDatos.Consultar("SELECT codigo_producto FROM linea").Rows[0]["codigo_producto"]);
            // All three rows are marked, the skipped one included.
            Assert.All(puntoVenta.Consultar("SELECT TRIBUTA FROM TABLA350").Rows.Cast<DataRow>(), r => Assert.Equal("TERMINADO", r["TRIBUTA"]));

            // The exoneration carries its own date, also when the line is rebuilt on a later run.
            for (int corrida = 0; corrida < 2; corrida++)
            {
                // Each pass deletes the exonerated line and reruns invoice 502, so the check
                // covers both the first build and a rebuild.
                DataRow exonerada = BaseDatos.Consultar("SELECT * FROM linea WHERE exoneracion1_incluir = 1").Rows.Cast<DataRow>().Single();
                Assert.Equal(new DateTime(2025, 9, 15), exonerada["exoneracion1_fecha_doc"]);
                BaseDatos.Ejecutar("DELETE FROM linea WHERE id = " + exonerada["id"]);
                puntoVenta.Ejecutar("UPDATE TABLA350 SET TRIBUTA = NULL WHERE FACTURA = 502");
                InicioTests.ResponderMensajes(new clsRegistroFC_GS().ObtenerFacturaComprasPendientesGS);
            }
        }
    }
}
