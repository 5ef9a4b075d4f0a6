// Ejemplo de uso de Telnotra.Reports como lo haría la aplicación: inicia sesión con el sustituto de stubs/,
// guarda un reporte, lo lee por su nombre, lo ejecuta sobre unas ventas de muestra y escribe CSV, Excel, JSON y PDF.
// Uso: dotnet run --project ejemplo -- <carpeta> [fechaInicial fechaFinal]   (fechas yyyy-MM-dd)
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using Telnotra.Data.Commands;
using Telnotra.Reports.Data;
using Telnotra.Security;

namespace Telnotra.Reports.Ejemplo
{
    /// <summary>
    /// Runs the report library end to end: sets the thread principal, seeds a sample sales table,
    /// saves a report definition under Nombre, reads it back, puts the date range into it and
    /// writes it in four formats. The ranges are filled only after reloading, since Valor2 is not
    /// stored. Each output goes through Escribir, which deletes any earlier file first.
    /// </summary>
    public static class Program
    {
        private const String Nombre = "VentasPorZona";

        /// <summary>
        /// Rows are deleted before inserting so that a second run does not repeat the primary keys
        /// 1 to 6.
        /// </summary>
        private const String Ventas =
            "CREATE TABLE IF NOT EXISTS EjemploVentas (IdVenta INT PRIMARY KEY, Zona VARCHAR(20) NOT NULL, Fecha DATE NOT NULL, " +
            "Cliente VARCHAR(60) NOT NULL, Pagado BOOLEAN NOT NULL, Importe DECIMAL(12,2) NOT NULL); " +
            "DELETE FROM EjemploVentas; " +
            "INSERT INTO EjemploVentas VALUES (1, 'Norte', '2026-01-12', 'Ferretería López', 1, 1250.00), " +
            "(2, 'Norte', '2026-02-03', 'Materiales del Valle', 0, 830.50), (3, 'Sur', '2026-02-10', 'Construrama Centro', 1, 2100.00), " +
            "(4, 'Norte', '2026-03-21', 'Tlapalería Hidalgo', 1, 415.75), (5, 'Sur', '2026-04-08', 'Aceros del Bajío', 0, 3020.00), " +
            "(6, 'Norte', '2026-05-15', 'Ferretería López', 1, 990.00);";

        /// <summary>
        /// Two SELECTs give two result sets, matching the two subreports added in Main. With Zona
        /// Norte and the default year, the first set is sales 1, 2, 4 and 6, and the second is
        /// Norte 3486.25 and Sur 5120.00.
        /// </summary>
        private const String Consulta =
            "SELECT IdVenta, Fecha, Cliente, Pagado, Importe FROM EjemploVentas " +
            "WHERE Zona = @Zona AND Fecha BETWEEN @Fecha1 AND @Fecha2 ORDER BY Fecha; " +
            "SELECT Zona, SUM(Importe) AS Importe FROM EjemploVentas WHERE Fecha BETWEEN @Fecha1 AND @Fecha2 GROUP BY Zona ORDER BY Zona;";

        public static void Main(String[] args)
        {
            // CreateDirectory does not fail if the folder already exists. Without arguments, the
            // folder salida is used, relative to the current directory.
            String carpeta = Directory.CreateDirectory(args.Length > 0 ? args[0] : "salida").FullName;
            // Both dates are read only when both are given; with a single date, the whole of 2026
            // is used. A badly formatted date makes Parse throw.
            DateTime inicio = args.Length > 2 ? DateTime.Parse(args[1], CultureInfo.InvariantCulture) : new DateTime(2026, 1, 1);
            DateTime fin = args.Length > 2 ? DateTime.Parse(args[2], CultureInfo.InvariantCulture) : new DateTime(2026, 12, 31);

            Thread.CurrentPrincipal = new TelnotraPrincipal(new TelnotraPassport(1));

            // Stops before saving the report when the sample data could not be written.
            if (!CommandsHelper.CreateCommand("EjemploVentas", Ventas, CommandType.Text).TryCommit(DAReportes.ConnectionStringName))
                throw new InvalidOperationException("No se pudieron insertar las ventas de muestra.");

            Reporte reporte = new Reporte { Nombre = Nombre, Titulo = "Ventas por zona", Consulta = Consulta, Status = StatusReporte.Activo };
            // Takes the stored Id when a report with this name already exists; otherwise Id stays
            // 0.
            Reporte anterior = ReportManager.ObtenerReporte(Nombre);
            if (anterior != null)
                reporte.Id = anterior.Id;
            // Zona matches @Zona, and the Fecha range corresponds to @Fecha1 and @Fecha2 in
            // Consulta.
            reporte.Parametros.Add(new Parametro { Nombre = "Zona", Orden = 1, Valor = "Norte", Tipo = TipoParametro.Lista, Status = StatusReporte.Activo });
            reporte.Parametros.Add(new Parametro { Nombre = "Fecha", Orden = 2, Tipo = TipoParametro.Lista, TipoDato = TipoDato.Fecha, TipoValor = TipoValor.Rango, Status = StatusReporte.Activo });
            reporte.Parametros.Add(new Parametro { Nombre = "ZonaEncabezado", Descripcion = "Zona", Orden = 3, Valor = "Norte", Tipo = TipoParametro.Parametro, Status = StatusReporte.Activo });
            reporte.Parametros.Add(new Parametro { Nombre = "Periodo", Descripcion = "Periodo", Orden = 4, Tipo = TipoParametro.Parametro, TipoDato = TipoDato.Fecha, TipoValor = TipoValor.Rango, Status = StatusReporte.Activo });
            // Names the Importe column, which both result sets have, and asks for its sum as the
            // total.
            reporte.Parametros.Add(new Parametro { Nombre = "Importe", Orden = 5, Tipo = TipoParametro.Propiedad, TipoCalculo = TipoCalculo.Sumar, Status = StatusReporte.Activo });
            reporte.SubReportes.Add(new SubReporte { Nombre = "Ventas", Titulo = "Ventas de la zona", Status = StatusReporte.Activo });
            // Nueva_Hoja places Resumen on its own sheet; Ventas keeps the default Misma_Hoja.
            reporte.SubReportes.Add(new SubReporte { Nombre = "Resumen", Titulo = "Resumen por zona", Posicion = Posicion.Nueva_Hoja, Status = StatusReporte.Activo });
            ReportManager.GuardarReporte(reporte);

            reporte = ReportManager.ObtenerReporte(Nombre);
            foreach (Parametro parametro in reporte.Parametros)
            {
                // Both range parameters, Fecha and Periodo, receive the same dates.
                if (parametro.TipoValor == TipoValor.Rango)
                {
                    parametro.Valor = inicio;
                    parametro.Valor2 = fin;
                }
            }

            ReportProcessor procesador = new ReportProcessor { Reporte = reporte, Data = ReportManager.ProcesarReporte(reporte), Created = DateTime.Now, CreatedBy = 1 };
            Escribir(procesador, Path.Combine(carpeta, Nombre + ".csv"), procesador.GenerarCSV);
            Escribir(procesador, Path.Combine(carpeta, Nombre + ".xlsx"), procesador.GenerarExcel);
            Escribir(procesador, Path.Combine(carpeta, Nombre + ".json"), procesador.GenerarJSON);
            Escribir(procesador, Path.Combine(carpeta, Nombre + ".pdf"), procesador.GenerarPDF);
        }

        private static void Escribir(ReportProcessor procesador, String archivo, Action<String> generar)
        {
            // File.Delete does nothing when the file does not exist, so the first run needs no
            // check.
            File.Delete(archivo);
            generar(archivo);
            // Only the first table is counted, so every line shows the Ventas rows (4 with the
            // defaults), not the Resumen rows.
            Console.WriteLine("{0}: {1} registros", archivo, procesador.Data.Tables[0].Rows.Count);
        }
    }
}
