/*
 * Tests the file exports of ReportProcessor (CSV, Excel, JSON and PDF) by building a report
 * definition and a two-table DataSet in memory, running each export and reading the output back
 * with EPPlus, Newtonsoft.Json or iTextSharp. CrearProcesador supplies the shared fixture: a
 * "Ventas" table for the first subreport and a "Detalle" table for the second. Each test writes
 * its files into a temporary folder that belongs to the test class instance and is deleted in
 * Dispose. Several tests change one field of the fixture before exporting, so each assertion
 * isolates the effect of that field.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace Telnotra.Reports.Tests
{
    /// <summary>
    /// Exportaciones de ReportProcessor sobre un reporte y un DataSet armados aquí.
    /// </summary>
    public class ExportacionesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own folder and
        /// repeated file names such as reporte.xlsx never collide between tests.
        /// </summary>
        private readonly String carpeta = Directory.CreateTempSubdirectory("reportes").FullName;

        public void Dispose()
        {
            // Recursive delete, because the exports leave files inside the folder.
            Directory.Delete(carpeta, true);
        }

        /// <summary>
        /// calculo sets the total type of the Importe column; porcentaje adds a Margen column whose
        /// percentage uses Importe as its base, and the PDF total tests turn it off.
        /// </summary>
        private static ReportProcessor CrearProcesador(TipoCalculo calculo = TipoCalculo.Sumar, Boolean porcentaje = true)
        {
            Reporte reporte = new Reporte { Nombre = "Ventas", Titulo = "Ventas por zona" };
            // Header parameter with the value Norte; the Excel test expects its description in A5
            // and its value in C5.
            reporte.Parametros.Add(new Parametro { Nombre = "Zona", Descripcion = "Zona", Tipo = TipoParametro.Parametro, Valor = "Norte" });
            reporte.Parametros.Add(new Parametro { Nombre = "Importe", Tipo = TipoParametro.Propiedad, TipoCalculo = calculo });
            if (porcentaje)
                reporte.Parametros.Add(new Parametro { Nombre = "Margen", Tipo = TipoParametro.Propiedad, TipoCalculo = TipoCalculo.Porcentaje, Valor = "Importe" });
            reporte.SubReportes.Add(new SubReporte { Nombre = "Resumen", Titulo = "Resumen de ventas" });
            // The second subreport groups by Zona and goes on a new sheet, so the Excel book has
            // two sheets.
            reporte.SubReportes.Add(new SubReporte { Nombre = "Detalle", Titulo = "Detalle por zona", Grupos = "Zona", Posicion = Posicion.Nueva_Hoja });

            DataSet datos = new DataSet();
            DataTable ventas = datos.Tables.Add("Ventas");
            ventas.Columns.Add("IdVenta", typeof(Int32));
            ventas.Columns.Add("Fecha_Venta", typeof(DateTime));
            ventas.Columns.Add("Pagado", typeof(Boolean));
            ventas.Columns.Add("Importe", typeof(Decimal));
            ventas.Columns.Add("Margen", typeof(Decimal));
            // Importe values 150.50 and 49.50 sum to 200.00, and Margen 30 and 10 sum to 40; the
            // total tests below depend on these numbers.
            ventas.Rows.Add(1, new DateTime(2026, 3, 1), true, 150.50m, 30m);
            ventas.Rows.Add(2, new DateTime(2026, 3, 2), false, 49.50m, 10m);

            DataTable detalle = datos.Tables.Add("Detalle");
            detalle.Columns.Add("Zona", typeof(String));
            detalle.Columns.Add("Concepto", typeof(String));
            detalle.Columns.Add("Cantidad", typeof(Int32));
            // Two Norte rows and one Sur row give two groups when grouping by Zona.
            detalle.Rows.Add("Norte", "Tornillos", 10);
            detalle.Rows.Add("Norte", "Tuercas", 5);
            detalle.Rows.Add("Sur", "Clavos", 7);

            return new ReportProcessor { Reporte = reporte, Data = datos };
        }

        private ExcelPackage GenerarExcel(ReportProcessor procesador)
        {
            // Same file name on every call; the caller owns and must dispose the returned
            // ExcelPackage.
            String archivo = Path.Combine(carpeta, "reporte.xlsx");
            procesador.GenerarExcel(archivo);
            return new ExcelPackage(new FileInfo(archivo));
        }

        [Fact]
        public void GenerarCSV_EscribeCadaTablaSinColumnasId()
        {
            String archivo = Path.Combine(carpeta, "reporte.csv");
            // Pre-fills the target with 1000 characters, so the exact line comparison fails if
            // leftover content survives after the export.
            File.WriteAllText(archivo, new String('x', 1000));
            CrearProcesador().GenerarCSV(archivo);

            String[] lineas = File.ReadAllLines(archivo, Encoding.UTF8);
            // IdVenta does not appear, dates print as dd/MM/yyyy, booleans as SI/NO, and two empty
            // lines separate the tables.
            Assert.Equal(new[]
            {
                "\"Fecha Venta\", \"Pagado\", \"Importe\", \"Margen\", ",
                "\"01/03/2026\", \"SI\", \"150.50\", \"30\", ",
                "\"02/03/2026\", \"NO\", \"49.50\", \"10\", ",
                "",
                "",
                "\"Zona\", \"Concepto\", \"Cantidad\", ",
                "\"Norte\", \"Tornillos\", \"10\", ",
                "\"Norte\", \"Tuercas\", \"5\", ",
                "\"Sur\", \"Clavos\", \"7\", ",
            }, lineas);
        }

        [Fact]
        public void GenerarExcel_EscribeEncabezadoDatosTotalesYSubreportes()
        {
            using (ExcelPackage libro = GenerarExcel(CrearProcesador()))
            {
                // The sheet names follow the subreport names, not the table names.
                Assert.Equal(new[] { "Resumen", "Detalle" }, libro.Workbook.Worksheets.Select(h => h.Name));

                ExcelWorksheet hoja = libro.Workbook.Worksheets["Resumen"];
                Assert.Equal("Ventas por zona", hoja.Cells["A1"].Value);
                Assert.Equal("Comercial del Norte", hoja.Cells["A2"].Value);
                Assert.Equal("Zona", hoja.Cells["A5"].Value);
                // The value of the header parameter Zona, taken from its Valor.
                Assert.Equal("Norte", hoja.Cells["C5"].Value);
                Assert.Equal("Resumen de ventas", hoja.Cells["A7"].Value);
                // Header row 9 shows the column names with underscores replaced by spaces; data
                // starts on row 10.
                Assert.Equal(new Object[] { "Fecha Venta", "Pagado", "Importe", "Margen" }, Enumerable.Range(1, 4).Select(c => hoja.Cells[9, c].Value));
                Assert.Equal("SI", hoja.Cells["B10"].Value);
                Assert.Equal(150.50, Convert.ToDouble(hoja.Cells["C10"].Value));
                Assert.Equal("dd/MM/yyyy", hoja.Cells["A10"].Style.Numberformat.Format);
                // Code 9 is SUM in Excel SUBTOTAL, covering the two data rows 10 and 11.
                Assert.Equal("SUBTOTAL(9, C10:C11)", hoja.Cells["C12"].Formula);
                Assert.Equal("SUBTOTAL(9, D10:D11)", hoja.Cells["D12"].Formula);
                // Percentage total: the Margen total over the Importe total, 40 / 200 = 20%,
                // formatted 0.00%.
                Assert.Equal("D12/C12", hoja.Cells["D13"].Formula);
                Assert.Equal("0.00%", hoja.Cells["D13"].Style.Numberformat.Format);

                ExcelWorksheet detalle = libro.Workbook.Worksheets["Detalle"];
                // The new sheet repeats the report title at the top.
                Assert.Equal("Ventas por zona", detalle.Cells["A1"].Value);
                Assert.Equal("Detalle por zona", detalle.Cells["A7"].Value);
                // The group value Norte precedes its header row 11 and its data rows 12 and 13.
                Assert.Equal("Norte", detalle.Cells["A9"].Value);
                Assert.Equal(new Object[] { "Concepto", "Cantidad" }, Enumerable.Range(1, 2).Select(c => detalle.Cells[11, c].Value));
                Assert.Equal("Tuercas", detalle.Cells["A13"].Value);
                // The Sur group starts three rows after the last Norte row and its single row,
                // Clavos, lands on row 19.
                Assert.Equal("Sur", detalle.Cells["A16"].Value);
                Assert.Equal("Clavos", detalle.Cells["A19"].Value);
            }
        }

        [Fact]
        public void GenerarExcel_GrupoYSubgrupoTomanSoloLosRegistrosDeSuGrupo()
        {
            ReportProcessor procesador = CrearProcesador();
            // Zona|Concepto adds Concepto as a subgroup inside each Zona group.
            procesador.Reporte.SubReportes[1].Grupos = "Zona|Concepto";

            using (ExcelPackage libro = GenerarExcel(procesador))
            {
                ExcelWorksheet detalle = libro.Workbook.Worksheets["Detalle"];
                // Collects only the column A cells styled subtitle: the subreport title, then each
                // group value followed by its subgroup values.
                Assert.Equal(new Object[] { "Detalle por zona", "Norte", "Tornillos", "Tuercas", "Sur", "Clavos" },
                    detalle.Cells[1, 1, detalle.Dimension.End.Row, 1].Where(c => c.StyleName == "subtitle").Select(c => c.Value));
            }
        }

        [Fact]
        public void GenerarJSON_EscribeUnaListaPorTabla()
        {
            String archivo = Path.Combine(carpeta, "reporte.json");
            CrearProcesador().GenerarJSON(archivo);

            JObject json = JObject.Parse(File.ReadAllText(archivo));
            // Ventas is the first table name; each row becomes an object keyed by column name.
            Assert.Equal(150.50m, json["Ventas"][0]["Importe"].Value<Decimal>());
            Assert.False(json["Ventas"][1]["Pagado"].Value<Boolean>());
            // Order of the Detalle rows is kept.
            Assert.Equal(new[] { "Tornillos", "Tuercas", "Clavos" }, json["Detalle"].Select(r => r["Concepto"].Value<String>()));
        }

        [Fact]
        public void GenerarPDF_EscribeUnaPaginaMasPorCadaSubreporteAdicional()
        {
            String archivo = Path.Combine(carpeta, "reporte.pdf");
            ReportProcessor procesador = CrearProcesador();
            procesador.GenerarPDF(archivo);
            // Two subreports give two pages.
            Assert.Equal(2, new PdfReader(archivo).NumberOfPages);

            procesador.Reporte.SubReportes.RemoveAt(1);
            // Removes the second subreport and its table together so the remaining subreport still
            // has its data.
            procesador.Data.Tables.RemoveAt(1);
            procesador.GenerarPDF(archivo);
            Assert.Equal(1, new PdfReader(archivo).NumberOfPages);
        }
        /// <summary>
        /// SUBTOTAL code 2 counts numbers and code 1 averages.
        /// </summary>
        [Theory]
        [InlineData(TipoCalculo.Contar_Numeros, "SUBTOTAL(2, C10:C11)")]
        [InlineData(TipoCalculo.Promedio, "SUBTOTAL(1, C10:C11)")]
        public void GenerarExcel_FormulaDelTotalSegunTipoCalculo(TipoCalculo calculo, String formula)
        {
            using (ExcelPackage libro = GenerarExcel(CrearProcesador(calculo)))
                Assert.Equal(formula, libro.Workbook.Worksheets["Resumen"].Cells["C12"].Formula);
        }

        [Fact]
        public void GenerarExcel_ConTotalesEnLosDatosNoAgregaFormulasYMarcaLaUltimaFila()
        {
            ReportProcessor procesador = CrearProcesador();
            // With Totales set, the last data row is treated as the totals row, so row 11 is
            // styled tfoot and no formula row follows.
            procesador.Reporte.Totales = LogicalReporte.Verdadero;

            using (ExcelPackage libro = GenerarExcel(procesador))
            {
                ExcelWorksheet hoja = libro.Workbook.Worksheets["Resumen"];
                Assert.Equal("default", hoja.Cells["C10"].StyleName);
                Assert.Equal("tfoot", hoja.Cells["C11"].StyleName);
                Assert.Empty(hoja.Cells["C12"].Formula);
            }

            procesador.Reporte.Totales = LogicalReporte.Falso;
            // The same behavior holds when only the subreport sets Totales.
            procesador.Reporte.SubReportes[0].Totales = LogicalReporte.Verdadero;
            using (ExcelPackage libro = GenerarExcel(procesador))
            {
                ExcelWorksheet hoja = libro.Workbook.Worksheets["Resumen"];
                Assert.Equal("tfoot", hoja.Cells["C11"].StyleName);
                Assert.Empty(hoja.Cells["C12"].Formula);
            }
        }

        [Fact]
        public void GenerarExcel_SubreporteEnLaMismaHojaVaDebajoDelAnterior()
        {
            ReportProcessor procesador = CrearProcesador();
            procesador.Reporte.SubReportes[1].Posicion = Posicion.Misma_Hoja;

            using (ExcelPackage libro = GenerarExcel(procesador))
            {
                ExcelWorksheet hoja = Assert.Single(libro.Workbook.Worksheets);
                // On the same sheet the Detalle title goes to A15, below the Resumen block that
                // ends with the percentage row 13, and its first group to A17.
                Assert.Equal("Detalle por zona", hoja.Cells["A15"].Value);
                Assert.Equal("Norte", hoja.Cells["A17"].Value);
            }
        }

        /// <summary>
        /// Over Importe 150.50 and 49.50: sum 200.00, average 100.00, count 2; PDF text strings
        /// appear in parentheses in the page content.
        /// </summary>
        [Theory]
        [InlineData(TipoCalculo.Sumar, "(200.00)")]
        [InlineData(TipoCalculo.Promedio, "(100.00)")]
        [InlineData(TipoCalculo.Contar_Numeros, "(2)")]
        public void GenerarPDF_EscribeElTotalSegunTipoCalculo(TipoCalculo calculo, String total)
        {
            ReportProcessor procesador = CrearProcesador(calculo, false);
            MemoryStream salida = new MemoryStream();
            procesador.GenerarPDF(new iTextSharp.text.Document(), salida);

            // Latin1 keeps every byte of the content stream as one character so the literal can be
            // searched.
            String contenido = Encoding.Latin1.GetString(new PdfReader(salida.ToArray()).GetPageContent(1));
            Assert.Contains(total, contenido);
        }

        [Fact]
        public void GenerarCSV_DetectaFechaYHoraDesdeElPrimerRegistro()
        {
            String archivo = Path.Combine(carpeta, "reporte.csv");
            ReportProcessor procesador = CrearProcesador();
            // Adds a time to the first row only.
            procesador.Data.Tables[0].Rows[0]["Fecha_Venta"] = new DateTime(2026, 3, 1, 9, 15, 30);
            procesador.GenerarCSV(archivo);

            // With a time in the first row, the date prints with hours, minutes and seconds.
            Assert.StartsWith("\"01/03/2026 09:15:30\", ", File.ReadAllLines(archivo)[1]);
        }

        [Fact]
        public void GenerarPDFCSVyExcel_EscribenEnterosDoblesFechasYHorasDeLaBase()
        {
            Reporte reporte = new Reporte { Nombre = "Inventario", Titulo = "Inventario" };
            reporte.Parametros.Add(new Parametro { Nombre = "Existencia", Tipo = TipoParametro.Propiedad, TipoCalculo = TipoCalculo.Sumar });
            reporte.SubReportes.Add(new SubReporte { Nombre = "Inventario", Titulo = "Inventario" });
            DataSet datos = new DataSet();
            DataTable tabla = datos.Tables.Add("Inventario");
            tabla.Columns.Add("Existencia", typeof(Int32));
            tabla.Columns.Add("Registros", typeof(Int64));
            tabla.Columns.Add("Promedio", typeof(Double));
            tabla.Columns.Add("Hora", typeof(TimeSpan));
            tabla.Columns.Add("Entrada", typeof(DateTime));
            tabla.Columns.Add("Salida", typeof(DateTime));
            // 3000000000 does not fit in an Int32; Salida is built from DateTime.MinValue so only
            // its time of day carries data.
            tabla.Rows.Add(10, 3000000000L, 2.5, new TimeSpan(14, 5, 9), new DateTime(2026, 3, 1, 9, 15, 0), DateTime.MinValue.AddHours(18.5));
            tabla.Rows.Add(5, 1L, 1.25, new TimeSpan(8, 0, 0), new DateTime(2026, 3, 2), DateTime.MinValue.AddHours(19));
            // Null Existencia; the PDF sum of 10 + 5 with the null row is expected as 15.00.
            tabla.Rows.Add(DBNull.Value, 1L, 1.25, new TimeSpan(8, 0, 0), new DateTime(2026, 3, 2), DateTime.MinValue.AddHours(19));
            ReportProcessor procesador = new ReportProcessor { Reporte = reporte, Data = datos };

            MemoryStream salida = new MemoryStream();
            procesador.GenerarPDF(new iTextSharp.text.Document(), salida);
            String contenido = Encoding.Latin1.GetString(new PdfReader(salida.ToArray()).GetPageContent(1));
            // The PDF uses thousands separators for the Int64 and two decimals for the Double.
            foreach (String texto in new[] { "(3,000,000,000)", "(2.50)", "(02:05:09", "(01/03/2026 09:15:00", "(06:30:00", "(15.00)" })
                Assert.Contains(texto, contenido);

            String archivo = Path.Combine(carpeta, "reporte.csv");
            procesador.GenerarCSV(archivo);
            // The CSV keeps the raw values: no separators, 2.5 with one decimal and 24-hour times.
            Assert.Equal("\"10\", \"3000000000\", \"2.5\", \"14:05:09\", \"01/03/2026 09:15:00\", \"18:30:00\", ", File.ReadAllLines(archivo)[1]);

            using (ExcelPackage libro = GenerarExcel(procesador))
            {
                ExcelWorksheet hoja = libro.Workbook.Worksheets["Inventario"];
                // Entrada has a real date with a time and Salida only a time, so the two columns
                // get different number formats.
                Assert.Equal("dd/MM/yyyy HH:mm", hoja.Cells["E9"].Style.Numberformat.Format);
                Assert.Equal("HH:mm:ss AM/PM", hoja.Cells["F9"].Style.Numberformat.Format);
            }
        }
    }
}
