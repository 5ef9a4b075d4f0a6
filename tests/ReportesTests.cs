/*
 * Tests for the report layer against a live database: saving, reading back, listing by status and
 * running stored queries under a simulated user session. Each test first sets the thread principal
 * with Ingresar, because saving and running a report require a session. Reports get unique names,
 * so tests can share one database without clashing. CrearReporte builds a report whose parameters
 * and subreports exercise defaults, ranges, permission objects and inactive entries. Its query
 * returns two result sets, so the tests can check both the bound values and the number of tables
 * returned.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using Telnotra.Data.Wrappers;
using Telnotra.Exceptions;
using Telnotra.Reports.Data;
using Telnotra.Security;
using Xunit;

namespace Telnotra.Reports.Tests
{
    /// <summary>
    /// Guardar, leer, listar y ejecutar reportes por ReportManager contra el MariaDB de scripts/preparar.sh.
    /// </summary>
    public class ReportesTests
    {
        private const String Consulta =
            "SELECT v.IdVenta, v.Zona, v.Fecha, @VerCostos AS VerCostos, @Inactivo IS NULL AS SinInactivo " +
            "FROM (SELECT 1 AS IdVenta, 'Norte' AS Zona, DATE '2026-01-10' AS Fecha " +
            "UNION ALL SELECT 2, 'Norte', DATE '2026-02-10' UNION ALL SELECT 3, 'Sur', DATE '2026-01-15') v " +
            "WHERE v.Zona = @Zona AND v.Fecha BETWEEN @Fecha1 AND @Fecha2 ORDER BY v.IdVenta; " +
            "SELECT @IdUsuario AS Usuario;";

        /// <summary>
        /// Replaces Thread.CurrentPrincipal, which later calls take as the session user. The
        /// permisos, rol and administrador arguments decide whether an Objeto parameter such as
        /// VerCostos evaluates to true.
        /// </summary>
        private static void Ingresar(UInt32 usuario, Boolean administrador = false, String rol = "VENTAS", params String[] permisos)
        {
            Thread.CurrentPrincipal = new TelnotraPrincipal(new TelnotraPassport(usuario, permisos), administrador, rol);
        }

        private static Reporte CrearReporte(StatusReporte status = StatusReporte.Activo)
        {
            // A new Guid in the name keeps each report unique. Lookups by name therefore find only
            // the report this test created.
            Reporte reporte = new Reporte
            {
                Nombre = "Ventas " + Guid.NewGuid().ToString("N"), Titulo = "Ventas por zona", Consulta = Consulta,
                Orientacion = TipoOrientacion.Apaisado, Totales = LogicalReporte.Verdadero, Status = status
            };
            // Zona defaults to "Sur". A run that doesn't supply Zona filters on that stored value.
            reporte.Parametros.Add(new Parametro { Nombre = "Zona", Descripcion = "Zona", Orden = 1, Valor = "Sur", Tipo = TipoParametro.Lista, Status = StatusReporte.Activo });
            // Fecha is a Rango parameter, so the query receives it as @Fecha1 and @Fecha2. The
            // stored start value is "2026-01-01".
            reporte.Parametros.Add(new Parametro { Nombre = "Fecha", Orden = 2, Valor = "2026-01-01", Tipo = TipoParametro.Lista, TipoDato = TipoDato.Fecha, TipoValor = TipoValor.Rango, Status = StatusReporte.Activo });
            // For an Objeto parameter, Valor names a permission. The query receives a boolean for
            // whether the current user holds it.
            reporte.Parametros.Add(new Parametro { Nombre = "VerCostos", Orden = 3, Valor = "VER_COSTOS", Tipo = TipoParametro.Objeto, Status = StatusReporte.Activo });
            // Marked Inactivo, so a run leaves @Inactivo null, and SinInactivo comes back true.
            reporte.Parametros.Add(new Parametro { Nombre = "Inactivo", Orden = 4, Valor = "1", Tipo = TipoParametro.Lista, Status = StatusReporte.Inactivo });
            // No Posicion is set, and it reads back as Misma_Hoja.
            reporte.SubReportes.Add(new SubReporte { Nombre = "Ventas", Titulo = "Ventas", Status = StatusReporte.Activo });
            reporte.SubReportes.Add(new SubReporte { Nombre = "Usuario", Titulo = "Usuario", Posicion = Posicion.Nueva_Hoja, Status = StatusReporte.Activo });
            return reporte;
        }

        /// <summary>
        /// GuardarReporte fills in reporte.Id, which callers use for later lookups.
        /// </summary>
        private static Reporte Guardado(StatusReporte status = StatusReporte.Activo)
        {
            Reporte reporte = CrearReporte(status);
            Assert.True(ReportManager.GuardarReporte(reporte));
            return reporte;
        }

        [Fact]
        public void GuardarReporte_GuardaYSeLeePorIdPorNombreYPorRegistro()
        {
            Ingresar(7);
            Reporte reporte = Guardado();

            Reporte leido = ReportManager.ObtenerReporte(reporte.Id);
            // ModificadoPor reads back as 7, the user set by Ingresar(7), not a value copied from
            // the report. Grupos was never set and stays null.
            Assert.Equal((reporte.Nombre, Consulta, TipoOrientacion.Apaisado, LogicalReporte.Verdadero, StatusReporte.Activo, 7u, (String)null),
                (leido.Nombre, leido.Consulta, leido.Orientacion, leido.Totales, leido.Status, leido.ModificadoPor, leido.Grupos));
            // Parameters read back in their Orden sequence, including the inactive one.
            Assert.Equal(new[] { "Zona", "Fecha", "VerCostos", "Inactivo" }, leido.Parametros.Select(p => p.Nombre));
            Parametro fecha = leido.Parametros[1];
            Assert.Equal((reporte.Id, "2026-01-01", TipoParametro.Lista, TipoDato.Fecha, TipoValor.Rango, (String)null),
                (fecha.IdReporte, fecha.Valor, fecha.Tipo, fecha.TipoDato, fecha.TipoValor, fecha.Descripcion));
            Assert.Equal(StatusReporte.Inactivo, leido.Parametros[3].Status);
            Assert.Equal(new[] { Posicion.Misma_Hoja, Posicion.Nueva_Hoja }, leido.SubReportes.Select(s => s.Posicion));

            Assert.Equal(reporte.Id, ReportManager.ObtenerReporte(reporte.Nombre).Id);
            Reporte registro = new Reporte { Id = reporte.Id };
            // This overload fills the passed object in place, looked up by its Id, and returns
            // true when it finds the report.
            Assert.True(ReportManager.ObtenerReporte(registro));
            Assert.Equal(reporte.Nombre, registro.Nombre);
            Assert.Equal("Fecha", DAReportes.ObtenerParametro(fecha.Id).Nombre);
            Assert.Equal("Usuario", DAReportes.ObtenerSubreporte(leido.SubReportes[1].Id).Nombre);
        }

        [Fact]
        public void GuardarReporte_DeNuevoSinUnParametroYUnSubreporteLosElimina()
        {
            Ingresar(7);
            Reporte reporte = Guardado();
            Parametro quitado = reporte.Parametros[3];
            SubReporte subreporte = reporte.SubReportes[1];
            reporte.Parametros.Remove(quitado);
            reporte.SubReportes.Remove(subreporte);
            reporte.Titulo = "Ventas del año";

            // Saving again acts as a sync. Parameters and subreports missing from the object are
            // deleted, and the rest keep their Ids.
            Assert.True(ReportManager.GuardarReporte(reporte));

            Reporte leido = ReportManager.ObtenerReporte(reporte.Id);
            Assert.Equal("Ventas del año", leido.Titulo);
            Assert.Equal(reporte.Parametros.Select(p => p.Id), leido.Parametros.Select(p => p.Id));
            Assert.Equal(reporte.SubReportes[0].Id, Assert.Single(leido.SubReportes).Id);
            Assert.Null(DAReportes.ObtenerParametro(quitado.Id));
            Assert.Null(DAReportes.ObtenerSubreporte(subreporte.Id));
            // The parameter is already gone, so deleting it again returns false rather than
            // throwing.
            Assert.False(DAReportes.EliminarParametro(quitado.Id));
            Assert.Null(ReportManager.ObtenerReporte("no existe " + Guid.NewGuid()));
        }

        [Fact]
        public void GuardarReporte_ConfirmaSoloSuPropiaTransaccion()
        {
            Ingresar(7);
            Reporte ajeno = CrearReporte();
            // The transaction is disposed without a commit. The following assert expects that to
            // discard the write, so DAReportes.Guardar leaves committing to its caller.
            using (TransactionWrapper transaccion = new TransactionWrapper(DAReportes.ConnectionStringName))
                Assert.True(DAReportes.Guardar(ajeno, transaccion.Connection, transaccion.Transaction));
            Assert.Null(ReportManager.ObtenerReporte(ajeno.Nombre));

            Reporte fallido = CrearReporte();
            // A null parameter name makes the save throw partway through. The next assert expects
            // the report row from the same save to be rolled back as well.
            fallido.Parametros[1].Nombre = null;
            Assert.ThrowsAny<Exception>(() => ReportManager.GuardarReporte(fallido));
            Assert.Null(ReportManager.ObtenerReporte(fallido.Nombre));
        }

        [Fact]
        public void ObtenerReportes_FiltraPorStatusSalvoTodosYNinguno()
        {
            Ingresar(7);
            Reporte activo = Guardado();
            Reporte deshabilitado = Guardado(StatusReporte.Deshabilitado);

            Reportes deshabilitados = ReportManager.ObtenerReportes(StatusReporte.Deshabilitado);
            // The database is shared, so the asserts check that every returned report has the
            // requested status and that this test's report is included, rather than an exact
            // count.
            Assert.All(deshabilitados, r => Assert.Equal(StatusReporte.Deshabilitado, r.Status));
            Assert.Contains(deshabilitado.Nombre, deshabilitados.Select(r => r.Nombre));

            foreach (StatusReporte status in new[] { StatusReporte.Todos, StatusReporte.Ninguno })
            {
                String[] nombres = ReportManager.ObtenerReportes(status).Select(r => r.Nombre).ToArray();
                Assert.Contains(activo.Nombre, nombres);
                Assert.Contains(deshabilitado.Nombre, nombres);
            }
        }

        [Fact]
        public void ProcesarReporte_EnlazaLosParametrosDelUsuarioYDevuelveUnaTablaPorResultado()
        {
            Ingresar(7, permisos: "VER_COSTOS");
            Reporte ejecucion = new Reporte { Id = Guardado().Id };
            // The name is lowercase "zona", yet it still binds to Zona, so matching by name
            // ignores case.
            ejecucion.Parametros.Add(new Parametro { Nombre = "zona", Valor = "Norte" });
            // Valor2 supplies the upper end of the range. The window 2026-01-01 to 2026-12-31 with
            // Zona "Norte" selects IdVenta 1 and 2, and excludes 3 because it is "Sur".
            ejecucion.Parametros.Add(new Parametro { Nombre = "Fecha", Valor = "2026-01-01", Valor2 = new DateTime(2026, 12, 31) });

            DataSet datos = ReportManager.ProcesarReporte(ejecucion);

            Assert.Equal(2, datos.Tables.Count);
            DataTable ventas = datos.Tables[0];
            Assert.Equal(new[] { 1L, 2L }, ventas.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["IdVenta"])));
            Assert.True(Convert.ToBoolean(ventas.Rows[0]["VerCostos"]));
            Assert.True(Convert.ToBoolean(ventas.Rows[0]["SinInactivo"]));
            // The second table holds the session user's id, 7, bound as @IdUsuario.
            Assert.Equal(7, Convert.ToInt32(datos.Tables[1].Rows[0]["Usuario"]));
        }

        [Fact]
        public void ProcesarReporte_UsaElValorGuardadoYVerificaElPermisoDelObjeto()
        {
            Ingresar(8);
            Reporte ejecucion = new Reporte { Id = Guardado().Id };
            // Zona is not supplied, so the stored "Sur" applies. Only sale 3 (Sur, 2026-01-15)
            // matches the date passed here.
            ejecucion.Parametros.Add(new Parametro { Nombre = "Fecha", Valor = "2026-01-15" });

            DataRow venta = Assert.Single(ReportManager.ProcesarReporte(ejecucion).Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(3, Convert.ToInt32(venta["IdVenta"]));
            // User 8 lacks the VER_COSTOS permission, so the Objeto parameter is false.
            Assert.False(Convert.ToBoolean(venta["VerCostos"]));

            // The ADMINISTRADOR role alone makes VerCostos true, and so does the administrador
            // flag on the next run, without the permission being listed.
            Ingresar(8, rol: "ADMINISTRADOR");
            Assert.True(Convert.ToBoolean(ReportManager.ProcesarReporte(ejecucion).Tables[0].Rows[0]["VerCostos"]));
            Ingresar(8, administrador: true);
            Assert.True(Convert.ToBoolean(ReportManager.ProcesarReporte(ejecucion).Tables[0].Rows[0]["VerCostos"]));
        }

        [Fact]
        public void Errores_ReporteInexistenteDeshabilitadoYSinSesion()
        {
            Ingresar(7);
            Reporte activo = Guardado();
            Reporte deshabilitado = Guardado(StatusReporte.Deshabilitado);

            Assert.Equal("No se encuentra el reporte solicitado.",
                Assert.Throws<TelnotraSecurityException>(() => ReportManager.ProcesarReporte(new Reporte { Id = UInt32.MaxValue })).Message);
            Assert.Equal("El reporte seleccionado no esta disponible, consulte con el administrador.",
                Assert.Throws<TelnotraSecurityException>(() => ReportManager.ProcesarReporte(deshabilitado)).Message);

            // With no principal, both running and saving fail with the same session message before
            // any database work is checked.
            Thread.CurrentPrincipal = null;
            Assert.Equal("Debe de iniciar una sesión.", Assert.Throws<TelnotraSecurityException>(() => ReportManager.ProcesarReporte(activo)).Message);
            Assert.Equal("Debe de iniciar una sesión.", Assert.Throws<TelnotraSecurityException>(() => ReportManager.GuardarReporte(CrearReporte())).Message);
        }
    }
}
