/*
 * Turns the DataSet in Data, described by the Reporte settings, into a CSV, Excel, JSON or PDF
 * file. Each Generar method walks Data.Tables in order and hides columns whose names start with
 * "Id". It picks a ColumnFormat from each column's .NET type, and the first data row can turn a
 * DATE column into DATETIME or TIME. The Excel path creates named styles and writes a header block
 * through GenerarEncabezadoExcel, then lays out each table through ProcesarGrupos or
 * ProcesarRegistros, passing a row cursor and a row index by ref. The PDF path sets the fonts that
 * GenerarEncabezadoPDF reads, then adds one PdfPTable per table. Data and Reporte must be set
 * before any Generar call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Style.XmlAccess;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;

using Font = iTextSharp.text.Font;

namespace Telnotra.Reports
{
  /// <summary>
  /// Holds the report definition and its data, plus the fonts that GenerarPDF and
  /// GenerarEncabezadoPDF share. A single instance can write any of the four output formats.
  /// </summary>
  public class ReportProcessor
  {
    #region ReportProcessor properties

    /// <summary>
    /// This and the other private Font properties are assigned only in GenerarPDF(Document, Stream)
    /// and read by GenerarEncabezadoPDF, so the PDF header can only be built after that method has
    /// set them.
    /// </summary>
    private Font CompanyFont { get; set; }

    /// <summary>
    /// Created and CreatedBy are only copied into the ITextEvents handler when a PDF is generated.
    /// </summary>
    public DateTime Created { get; set; }

    public uint CreatedBy { get; set; }

    /// <summary>
    /// Every Generar method iterates Data.Tables. In the Excel and PDF outputs, each table is
    /// paired by position with an entry in Reporte.SubReportes.
    /// </summary>
    public DataSet Data { get; set; }

    private Font DateFont { get; set; }

    private Font DefaultFont { get; set; }

    public string NombreEmpresa
    {
      // Read from configuration on every access and shown in both the Excel and the PDF header.
      get { return Configuration.ConfigHelper.GetString("Telnotra.MVC.Company"); }
    }

    public static string NombreProyecto
    {
      // Used as the prefix of the author property of both the workbook and the PDF.
      get { return Configuration.ConfigHelper.GetString("Telnotra.MVC.AppName"); }
    }

    /// <summary>
    /// Supplies the title, parameters, subreports, grouping specs, orientation and totals flag used
    /// by the Excel and PDF paths.
    /// </summary>
    public Reporte Reporte { get; set; }

    private Font SubtitleFont { get; set; }

    private Font TitleFont { get; set; }

    #endregion

    #region Private constants

    /// <summary>
    /// Names of the workbook styles created in GenerarExcel(ExcelPackage). Cells refer to these
    /// styles by the same strings through StyleName, so both places must stay in step.
    /// </summary>
    private string stDefault = "default";
    private string stReportTitle = "report";
    private string stReportDate = "report_date";
    private string stTitle = "title";
    private string stSubtitle = "subtitle";
    private string stHead = "thead";
    private string stParam = "paramName";
    private string stFoot = "tfoot";

    #endregion

    #region Constructors and destructors

    public ReportProcessor()
    {
    }

    #endregion

    #region Private ReportProcessor methods

    private string EscapeString(object value)
    {
      // Wraps the text in double quotes, turns inner double quotes into single quotes and appends
      // a comma and a space, so a"b becomes "a'b", . Every CSV field ends with that separator,
      // including the last field on a line.
      return String.Format("\"{0}\", ", Convert.ToString(value).Replace("\"", "'"));
    }

    private string EscapeString(string value)
    {
      // Gives the same output as the object overload. GenerarCSV never passes an empty value here,
      // because it replaces blank values with a single space first.
      return String.Format("\"{0}\", ", value.Replace("\"", "'"));
    }

    /// <summary>
    /// Applies alignment and a number format to the total cells written by ProcesarRegistros.
    /// STRING and BOOLEAN leave the cells unchanged, MONEY keeps the current alignment, and
    /// PERCENTAJE shows a ratio of 0.25 as 25.00%.
    /// </summary>
    private void FormatCells(ExcelRange cells, ColumnFormat format)
    {
      switch(format)
      {
        case ColumnFormat.DATE:
          cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
          cells.Style.Numberformat.Format = "dd/MM/yyyy";
          break;
        case ColumnFormat.DATETIME:
          cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
          cells.Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
          break;
        case ColumnFormat.TIME:
          cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
          cells.Style.Numberformat.Format = "HH:mm:ss AM/PM";
          break;
        case ColumnFormat.NUMBER:
        case ColumnFormat.UNUMBER:
          cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
          cells.Style.Numberformat.Format = "##0";
          break;
        case ColumnFormat.MONEY:
          cells.Style.Numberformat.Format = "#,##0.00";
          break;
        case ColumnFormat.PERCENTAJE:
          cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
          cells.Style.Numberformat.Format = "0.00%";
          break;
      }
    }

    #endregion

    #region Public ReportProcessor methods

    /// <summary>
    /// Display kinds chosen from a column's .NET type. DATETIME is never picked from the type
    /// alone; it replaces DATE after the first row is inspected, which can also produce TIME.
    /// PERCENTAJE is applied only to the percentage total cells.
    /// </summary>
    public enum ColumnFormat
    {
      STRING,
      BOOLEAN,
      DATE,
      DATETIME,
      TIME,
      NUMBER,
      UNUMBER,
      MONEY,
      PERCENTAJE
    }

    /// <summary>
    /// Writes all tables to one UTF-8 file, replacing any existing file, with two blank lines
    /// between tables. Each table gets a header line of visible column names, with underscores
    /// turned into spaces, followed by one line per row. Every line ends with a bare \n.
    /// </summary>
    public void GenerarCSV(string filename)
    {
      String line;

      using(FileStream f = File.Create(filename))
      {
        using(StreamWriter s = new StreamWriter(f, Encoding.UTF8))
        {
          // columns maps each table column index to its 1-based position among the visible
          // columns, or to 0 for a hidden Id column. formats is indexed by that position minus
          // one. For IdCliente, Nombre, Total the map is {0:0, 1:1, 2:2} and formats is [STRING,
          // MONEY].
          Dictionary<int, int> columns = new Dictionary<int, int>();
          List<ColumnFormat> formats = new List<ColumnFormat>();
          int ncolumns = 0;
          int colcount = 0;
          int tableIndex = 0;
          CultureInfo culture = new CultureInfo("es-MX");
          foreach(DataTable table in Data.Tables)
          {
            if(tableIndex > 0)
            {
              s.WriteLine(string.Empty);
              s.WriteLine(string.Empty);
            }
            // These are reset for each table because every table has its own set of columns and
            // types.
            columns.Clear();
            formats.Clear();
            ncolumns = 0;
            colcount = 0;
            foreach(DataColumn column in table.Columns)
            {
              line = column.ColumnName;
              // A case-insensitive prefix test under the current culture, so any name beginning
              // with id, ID or Id (Identificador too) is left out of the output.
              if(!column.ColumnName.StartsWith("Id", true, null))
              {
                s.Write(EscapeString(line.Replace("_", " ")));
                ncolumns++;
                columns.Add(colcount, ncolumns);
                String sColumnType = column.DataType.ToString();
                // Switches on the full type name. Double and decimal both become MONEY, and any
                // type not listed, such as string or Guid, becomes STRING.
                switch(sColumnType)
                {
                  case "System.Boolean":
                    formats.Add(ColumnFormat.BOOLEAN);
                    break;
                  case "System.DateTime":
                    formats.Add(ColumnFormat.DATE);
                    break;
                  case "System.Double":
                  case "System.Decimal":
                    formats.Add(ColumnFormat.MONEY);
                    break;
                  case "System.Int16":
                  case "System.Int32":
                  case "System.Int64":
                    formats.Add(ColumnFormat.NUMBER);
                    break;
                  case "System.UInt16":
                  case "System.UInt32":
                  case "System.UInt64":
                    formats.Add(ColumnFormat.UNUMBER);
                    break;
                  case "System.TimeSpan":
                    formats.Add(ColumnFormat.TIME);
                    break;
                  default:
                    formats.Add(ColumnFormat.STRING);
                    break;
                }
              }
              else
              {
                columns.Add(colcount, 0);
              }
              colcount++;
            }
            s.Write('\n');
            // Only the first data row can refine a DATE column. If that row holds DBNull in a date
            // column, the column stays DATE for the whole table.
            bool isfirst = true;
            foreach(DataRow register in table.Rows)
            {
              String sValue;

              // Walks every table column but writes only those with a nonzero position, so hidden
              // columns produce no field at all.
              for(int index = 0; index < colcount; index++)
              {
                ncolumns = columns[index];
                if(ncolumns != 0)
                {
                  // Converts the 1-based position back into an index into formats.
                  ncolumns--;
                  object value = register[index];
                  sValue = string.Empty;
                  if(!Convert.IsDBNull(value))
                  {
                    if(isfirst)
                    {
                      if(formats[ncolumns] == ColumnFormat.DATE)
                      {
                        DateTime date = (DateTime)value;
                        // A value with a time of day and a real date becomes DATETIME, while a
                        // time of day on DateTime.MinValue's date is treated as a pure time. A
                        // first value at midnight keeps the column as DATE, so later rows are
                        // written without their times.
                        if((date.TimeOfDay.Ticks > 0) && (date.Date > DateTime.MinValue))
                        {
                          formats[ncolumns] = ColumnFormat.DATETIME;
                        }
                        else if(date.TimeOfDay.Ticks > 0)
                        {
                          formats[ncolumns] = ColumnFormat.TIME;
                        }
                      }
                    }
                    ColumnFormat columnFormat = formats[ncolumns];
                    switch(columnFormat)
                    {
                      case ColumnFormat.BOOLEAN:
                        // Booleans are written as the words SI and NO, not as True and False.
                        sValue = ((bool)value) ? "SI" : "NO";
                        break;
                      case ColumnFormat.DATE:
                        sValue = ((DateTime)value).ToString("dd/MM/yyyy");
                        break;
                      case ColumnFormat.DATETIME:
                        sValue = ((DateTime)value).ToString("dd/MM/yyyy HH:mm:ss");
                        break;
                      case ColumnFormat.TIME:
                        // TimeSpan values are added to DateTime.MinValue so they can share the
                        // HH:mm:ss pattern; 1h 5m 9s prints as 01:05:09. Only the time of day is
                        // printed, so a span of 25 hours shows as 01:00:00.
                        sValue = (value is TimeSpan ? DateTime.MinValue.Add((TimeSpan)value) : (DateTime)value).ToString("HH:mm:ss");
                        break;
                      case ColumnFormat.NUMBER:
                      case ColumnFormat.UNUMBER:
                      case ColumnFormat.MONEY:
                        // Numbers go through Convert.ToString, so their decimal separator follows
                        // the current thread culture.
                        sValue = Convert.ToString(value);
                        break;
                      default:
                        sValue = Convert.ToString(value);
                        break;
                    }
                  }
                  else
                  {
                    sValue = " ";
                  }
                  // DBNull values and blank strings are both written as a single space inside
                  // quotes, so an empty field still takes the form " ", and the column count stays
                  // the same on every line.
                  if(String.IsNullOrWhiteSpace(sValue))
                  {
                    sValue = " ";
                  }
                  s.Write(EscapeString(sValue));
                }
              }
              s.Write('\n');
              isfirst = false;
            }

            tableIndex++;
          }
        }
      }
    }

    /// <summary>
    /// Writes the header block starting at row and leaves row on the last row used, so callers must
    /// step forward before writing. Starting at 1, the title goes in row 1, the company in row 2
    /// and the timestamp in row 3. Row 4 stays blank and the first parameter lands on row 5. Title,
    /// company and timestamp are each merged across columns 1 to 10.
    /// </summary>
    public void GenerarEncabezadoExcel(ExcelWorksheet ws, ref int row)
    {
      CultureInfo culture = new CultureInfo("es-MX");

      ExcelRange c = ws.Cells[row, 1, row, 10];
      c.Merge = true;
      c.Value = Reporte.Titulo;
      c.StyleName = stReportTitle;

      ++row;

      c = ws.Cells[row, 1, row, 10];
      c.Merge = true;
      c.Value = NombreEmpresa;
      c.StyleName = stTitle;

      ++row;

      c = ws.Cells[row, 1, row, 10];
      c.Merge = true;
      // The es-MX long date and long time patterns are joined by the words "a las".
      c.Value = string.Format(culture, "{0:D}, a las {1:T}", DateTime.Now, DateTime.Now);
      c.StyleName = stReportDate;

      row++;

      foreach(Parametro parameter in Reporte.Parametros)
      {
        // Only the first single-valued parameter named empresa (in any case) is shown as a
        // subtitle. This name test does not look at the parameter's Tipo.
        if(string.Compare(parameter.Nombre, "empresa", true) == 0 && parameter.TipoValor == TipoValor.Unico)
        {
          row++;
          // Arguments are evaluated left to right, so with row 4 on entry the range covers rows 5
          // to 6 and row ends at 6. The subtitle therefore sits one blank row below the timestamp
          // and is merged over two rows.
          c = ws.Cells[row, 1, ++row, 10];
          c.Merge = true;
          c.Value = parameter.Texto;
          c.StyleName = stSubtitle;
          break;
        }
      }

      foreach(Parametro parameter in Reporte.Parametros)
      {
        if(parameter.Tipo == TipoParametro.Parametro)
        {
          // Skips the single-valued Empresa parameter already shown as a subtitle; the name is
          // compared without case.
          if(string.Compare(parameter.Nombre, "Empresa", true) == 0 && parameter.TipoValor == TipoValor.Unico)
          {
            continue;
          }
          ++row;
          // Each parameter takes one row: its description is merged over columns 1 to 2 and its
          // value over columns 3 to 5.
          c = ws.Cells[row, 1, row, 2];
          c.Merge = true;
          c.Value = parameter.Descripcion;
          c.StyleName = stParam;

          c = ws.Cells[row, 3, row, 5];
          c.Merge = true;
          c.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
          if(parameter.TipoValor == TipoValor.Rango)
          {
            // Ranges print as "Valor al Valor2", and date ranges use the es-MX short date pattern
            // for both ends.
            c.Value = parameter.TipoDato != TipoDato.Fecha ? string.Format(culture, "{0} al {1}", parameter.Valor, parameter.Valor2) : string.Format(culture, "{0:d} al {1:d}", parameter.Valor, parameter.Valor2);
          }
          else
          {
            if(string.IsNullOrWhiteSpace(parameter.Texto))
            {
              // Without display text the raw value is stored so that Excel keeps its type, and
              // date values get an explicit dd/MM/yyyy format.
              c.Value = parameter.Valor;
              if(parameter.TipoDato == TipoDato.Fecha)
              {
                c.Style.Numberformat.Format = "dd/MM/yyyy";
              }
            }
            else
            {
              c.Value = parameter.Texto;
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds the header paragraphs and a borderless two-column parameter table to the open document.
    /// It reads the fonts assigned in GenerarPDF and formats values with the caller's culture. A
    /// subreporte that is not null adds a centred subtitle. The table is fixed at 300 points, and
    /// the 1:3 widths give the label column 75 points and the value column 225.
    /// </summary>
    public void GenerarEncabezadoPDF(Document document, SubReporte subreporte, CultureInfo culture, ref int row)
    {
      Paragraph e_Paragraph = new Paragraph(string.Format("{0} | {1}", NombreEmpresa, Reporte.Titulo), CompanyFont);
      e_Paragraph.Alignment = Element.ALIGN_RIGHT;
      e_Paragraph.SpacingAfter = 0;
      document.Add(e_Paragraph);

      e_Paragraph = new Paragraph(String.Format(culture, "{0:D}, a las {1:T}", DateTime.Now, DateTime.Now), DateFont);
      e_Paragraph.Alignment = Element.ALIGN_RIGHT;
      e_Paragraph.SpacingAfter = 0;
      document.Add(e_Paragraph);

      e_Paragraph = new Paragraph(Reporte.Titulo, TitleFont);
      e_Paragraph.Alignment = Element.ALIGN_CENTER;
      document.Add(e_Paragraph);

      if(subreporte != null)
      {
        e_Paragraph = new Paragraph(subreporte.Titulo, SubtitleFont);
        e_Paragraph.Alignment = Element.ALIGN_CENTER;
        document.Add(e_Paragraph);
      }

      PdfPTable t_Table = new PdfPTable(2);
      t_Table.HorizontalAlignment = Element.ALIGN_LEFT;
      t_Table.SpacingBefore = 15;
      t_Table.SpacingAfter = 10;
      t_Table.DefaultCell.Border = PdfPCell.NO_BORDER;
      t_Table.TotalWidth = 300f;
      t_Table.LockedWidth = true;
      t_Table.SetWidths(new int[] { 1, 3 });

      string value = string.Empty;

      BaseColor c_Color = new BaseColor(250, 250, 250);

      // Parameters are filtered the same way as in GenerarEncabezadoExcel, including the skipped
      // Empresa parameter.
      foreach(Parametro parameter in Reporte.Parametros)
      {
        if(parameter.Tipo == TipoParametro.Parametro)
        {
          if(string.Compare(parameter.Nombre, "Empresa", true) == 0 && parameter.TipoValor == TipoValor.Unico)
          {
            continue;
          }
          PdfPCell c_Cell = new PdfPCell(new Phrase(parameter.Descripcion, DefaultFont));
          c_Cell.Border = PdfPCell.NO_BORDER;
          c_Cell.PaddingBottom = 5;
          c_Cell.PaddingTop = 5;
          t_Table.AddCell(c_Cell);
        
          if(parameter.TipoValor == TipoValor.Rango)
          {
            // Ranges join both ends with "al", and dates use the culture's short date pattern.
            value = parameter.TipoDato != TipoDato.Fecha ? string.Format(culture, "{0} al {1}", parameter.Valor, parameter.Valor2) : string.Format(culture, "{0:d} al {1:d}", parameter.Valor, parameter.Valor2);
          }
          else
          {
            if(string.IsNullOrWhiteSpace(parameter.Texto))
            {
              // Single values without text are printed through the culture as dd/MM/yyyy if they
              // are dates, and through Convert.ToString otherwise.
              value = parameter.TipoDato != TipoDato.Fecha ? Convert.ToString(parameter.Valor) : string.Format(culture, "{0:dd/MM/yyyy}", parameter.Valor);
            }
            else
            {
              value = parameter.Texto;
            }
          }
          c_Cell = new PdfPCell(new Phrase(value, DefaultFont));
          c_Cell.Border = PdfPCell.NO_BORDER;
          // Only the value cells are shaded light grey; the label cells keep no background.
          c_Cell.BackgroundColor = c_Color;
          c_Cell.Padding = 5;

          t_Table.AddCell(c_Cell);
        }
      }
      document.Add(t_Table);
    }
    #region ITextEvents class

    /// <summary>
    /// Page event handler that GenerarPDF attaches to the PdfWriter. When the document opens it
    /// prepares a Helvetica base font and a 100 by 100 template, and when the document closes it
    /// writes a page count into that template.
    /// </summary>
    public class ITextEvents : PdfPageEventHelper
    {
      /// <summary>
      /// These fields stay null until OnOpenDocument has run.
      /// </summary>
      PdfContentByte cb;
      PdfTemplate headerTemplate;
      Font DefaultFont;
      Font DateFont;
      BaseFont BaseFont;
      
      public DateTime Created { get; set; }

      public uint CreatedBy { get; set; }

      public Reporte Reporte;

      public ITextEvents()
      {
      }

      public override void OnCloseDocument(PdfWriter writer, Document document)
      {
        base.OnCloseDocument(writer, document);

        headerTemplate.BeginText();
        headerTemplate.SetFontAndSize(BaseFont, 9);
        headerTemplate.SetTextMatrix(0, 0);
        // Subtracts one from the writer's page number, which has already moved past the last page
        // by the time the document closes.
        headerTemplate.ShowText((writer.PageNumber - 1).ToString());
        headerTemplate.EndText(); 
      }

      public override void OnEndPage(PdfWriter writer, Document document)
      {
        base.OnEndPage(writer, document);
      }

      public override void OnOpenDocument(PdfWriter writer, Document document)
      {
        // DocumentException and IOException raised while creating the fonts or the template are
        // swallowed, which leaves the affected fields unassigned.
        try
        {
          BaseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
          DefaultFont = FontFactory.GetFont("Segoe UI", 10, Font.NORMAL, BaseColor.Black);
          DateFont = FontFactory.GetFont("Segoe UI", 8, Font.ITALIC, BaseColor.Black);
          
          cb = writer.DirectContent;
          headerTemplate = cb.CreateTemplate(100, 100);
        }
        catch(DocumentException) { }
        catch(IOException) { }
        
      }
    }
    #endregion

    public void GenerarExcel(string filename)
    {
      // Builds the whole workbook in memory and writes it to filename only once it is complete.
      using(ExcelPackage pkg = new ExcelPackage())
      {
        this.GenerarExcel(pkg);
        pkg.SaveAs(new FileInfo(filename));
      }
    }

    /// <summary>
    /// Sets the workbook properties, creates every named style, then writes the tables. The first
    /// worksheet is named after the report, or after the first subreport when one exists. Each
    /// table in Data.Tables is paired with the subreport at the same position. row is the running
    /// worksheet row, and visibleColCount is the width the last table used.
    /// </summary>
    protected void GenerarExcel(ExcelPackage pkg)
    {
      pkg.Workbook.Properties.Author = NombreProyecto + " ® Telnotra Software";
      pkg.Workbook.Properties.Title = Reporte.Titulo;

      ExcelNamedStyleXml e_Style;
      // All named styles are created before GenerarEncabezadoExcel and ProcesarRegistros run,
      // since both assign them by name.
      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stDefault);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 10;
      e_Style.Style.Font.Color.SetColor(Color.Black);

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stReportTitle);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 15;
      e_Style.Style.Font.Color.SetColor(Color.FromArgb(12, 83, 142));

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stReportDate);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 10;
      e_Style.Style.Font.Italic = true;
      e_Style.Style.Font.Color.SetColor(Color.FromArgb(71, 79, 86));

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stTitle);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 18;
      e_Style.Style.Font.Color.SetColor(Color.Black);

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stSubtitle);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 14;

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stHead);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 10;
      e_Style.Style.Fill.PatternType = ExcelFillStyle.Solid;
      e_Style.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(0xcc, 0xcc, 0xcc));
      e_Style.Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
      e_Style.Style.Border.Bottom.Color.SetColor(Color.Silver);
      e_Style.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
      e_Style.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
      e_Style.Style.WrapText = true;

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stParam);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 11;
      e_Style.Style.Fill.PatternType = ExcelFillStyle.Solid;
      e_Style.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(0xe7, 0xf3, 0xf7));
      e_Style.Style.Border.Right.Style = ExcelBorderStyle.Medium;
      e_Style.Style.Border.Right.Color.SetColor(Color.Silver);

      e_Style = pkg.Workbook.Styles.CreateNamedStyle(stFoot);
      e_Style.Style.Font.Name = "Segoe UI";
      e_Style.Style.Font.Size = 11;
      e_Style.Style.Fill.PatternType = ExcelFillStyle.Solid;
      e_Style.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 229, 150));
      e_Style.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

      int index = 0;
      int row = 1;
      int visibleColCount = 0;
      int rowIndex = 0;
      // The report-level totals flag is passed down to every table.
      bool tieneTotales = Reporte.Totales == LogicalReporte.Verdadero;
      bool subReporteTieneTotales = false;

      ExcelWorksheet ws = pkg.Workbook.Worksheets.Add(Reporte.Nombre);
      ws.Name = Reporte.Nombre;
      // Gives the whole sheet the default font before any more specific style is applied.
      ws.Cells.StyleName = stDefault;

      SubReporte subReporte = null;
      if(Reporte.SubReportes.Count > 0)
      {
        subReporte = Reporte.SubReportes[0];
        ws.Name = subReporte.Nombre;
      }

      GenerarEncabezadoExcel(ws, ref row);

      foreach(DataTable table in Data.Tables)
      {
        String groupings = Reporte.Grupos;
        // Recomputed for each table because the current subreport changes as tables are processed.
        subReporteTieneTotales = subReporte != null && subReporte.Totales == LogicalReporte.Verdadero;
        if(subReporte != null)
        {
          row += 2;
          ExcelRange range = ws.Cells[row, 1, row, 10];
          range.Merge = true;
          range.Value = subReporte.Titulo;
          range.StyleName = stSubtitle;

          // A subreport's own grouping spec replaces the report's spec, but only for this table.
          if(string.IsNullOrWhiteSpace(subReporte.Grupos) == false)
          {
            groupings = subReporte.Grupos;
          }
        }
        // rowIndex restarts at the first row of each table. Inside the grouping calls it is the
        // shared cursor over that table's rows.
        rowIndex = 0;
        if(!String.IsNullOrWhiteSpace(groupings))
        {
          // A nonblank spec goes through ProcesarGrupos, which falls back to a plain listing when
          // no group could be written.
          this.ProcesarGrupos(groupings, ws, table, table.Rows, tieneTotales, subReporteTieneTotales, ref row, out visibleColCount, ref rowIndex);
        }
        else
        {
          this.ProcesarRegistros(ws, table, table.Rows, tieneTotales, subReporteTieneTotales, ref row, out visibleColCount, ref rowIndex);
        }

        ws.PrinterSettings.HorizontalCentered = true;
        ws.PrinterSettings.FitToWidth = 1;
        ws.PrinterSettings.FitToPage = true;
        // A subreport's orientation wins unless it defers to the report with
        // El_Que_Defina_El_Reporte.
        if(subReporte != null && subReporte.Orientacion != TipoOrientacion.El_Que_Defina_El_Reporte)
        {
          ws.PrinterSettings.Orientation = (subReporte.Orientacion == TipoOrientacion.Apaisado) ? OfficeOpenXml.eOrientation.Landscape : OfficeOpenXml.eOrientation.Portrait;
        }
        else
        {
          ws.PrinterSettings.Orientation = (Reporte.Orientacion == TipoOrientacion.Apaisado) ? OfficeOpenXml.eOrientation.Landscape : OfficeOpenXml.eOrientation.Portrait;
        }
        ws.PrinterSettings.ShowGridLines = false;
        ws.PrinterSettings.BottomMargin = 0;
        ws.PrinterSettings.TopMargin = 0;
        ws.PrinterSettings.LeftMargin = 0;
        ws.PrinterSettings.RightMargin = 0;
        // The print area spans from row 1 to the current row, across the columns the last block
        // showed. It is left unset when no rows were written, because visibleColCount then stays
        // 0.
        if(visibleColCount > 0)
        {
          ws.PrinterSettings.PrintArea = ws.Cells[1, 1, row, visibleColCount];
        }

        index++;
        // When another subreport follows, it becomes the current one. If it asks for a new sheet,
        // the cursor restarts at row 1 under a fresh header; otherwise the next table continues
        // below, after the two-row gap added with its title. Once subreports run out, subReporte
        // keeps the last one, so any further tables reuse its title and settings.
        if(Reporte.SubReportes.Count > index)
        {
          subReporte = Reporte.SubReportes[index];
        
          if(subReporte.Posicion == Posicion.Nueva_Hoja)
          {
            ws = pkg.Workbook.Worksheets.Add(subReporte.Nombre);
            ws.Name = subReporte.Nombre;
            ws.Cells.StyleName = stDefault;

            row = 1;
            GenerarEncabezadoExcel(ws, ref row);
          }
        }
        else
        {
          row += 2;
        }
      }
    }

    /// <summary>
    /// Handles one grouping spec of the form group[:value][|subspec]. For example,
    /// "Zona:NombreZona|Ruta" groups by Zona, titles each group with NombreZona and nests Ruta
    /// inside it. It returns the outcome of the last group, which is true when that group reached
    /// ProcesarRegistros. It returns false when the spec is blank, a named column is missing or
    /// there are no rows.
    /// </summary>
    private bool ProcesarGrupo(string grupo, ExcelWorksheet ws, DataTable t, IEnumerable<DataRow> dataRows, bool tieneTotales, bool subReporteTieneTotales, ref int row, out int visibleColCount, ref int rowIndex)
    {
      bool procesado = false;
      visibleColCount = 0;
      string subgrupo = string.Empty;

      int position = grupo.IndexOf('|');
      // position > 0 means a leading '|' is not treated as a separator, so the whole string stays
      // the group part.
      if (position > 0)
      {
        subgrupo = grupo.Substring(position + 1);
        grupo = grupo.Substring(0, position);
      }
      
      if((String.IsNullOrWhiteSpace(grupo) == false))
      {
        string groupField = grupo;
        string valueField = grupo;
        // Without ':', the group column and the title column are the same.
        position = grupo.IndexOf(':');
        if (position > 0)
        {
          valueField = grupo.Substring(position + 1);
          groupField = grupo.Substring(0, position);
        }

        DataColumnCollection tableColumns = t.Columns;
        if (tableColumns.Contains(groupField) && tableColumns.Contains(valueField))
        {
          // Yields distinct key/value pairs in the order they first appear among dataRows. A key
          // that is paired with two different values produces two groups.
          var groups = dataRows.GroupBy(e => new { Key = e[groupField], Value = e[valueField] })
                                          .Select(g => g.First());

          ExcelRange cells;
          object key;
          object value;
          foreach (DataRow group in groups)
          {
            key = group[groupField];
            value = group[valueField];
            // Each group title sits two rows below the previous content and is merged across
            // columns 1 to 10.
            ++row;
            ++row;
            cells = ws.Cells[row, 1, row, 10];
            cells.Merge = true;
            cells.Value = value;
            cells.StyleName = stSubtitle;

            if (String.IsNullOrWhiteSpace(subgrupo))
            {
              procesado = true;
              // Passes the whole table together with the shared rowIndex. ProcesarRegistros writes
              // rows from rowIndex onward and stops at the first row whose groupField differs from
              // key. Rows must therefore be sorted so that each group's rows are contiguous and
              // appear in group order. The title column is hidden because its value already heads
              // the block.
              this.ProcesarRegistros(ws, t, t.Rows, tieneTotales, subReporteTieneTotales, ref row, out visibleColCount, ref rowIndex, valueField, groupField, key);
            }
            else
            {
              // Nested specs work only on the rows of the current key. They still share row,
              // rowIndex and visibleColCount with the outer call.
              procesado = this.ProcesarGrupo(subgrupo, ws, t, dataRows.Where(r => key.Equals(r[groupField])), tieneTotales, subReporteTieneTotales, ref row, out visibleColCount, ref rowIndex);
            }
          }
        }
      }
      return procesado;
    }

    private void ProcesarGrupos(string grupo, ExcelWorksheet ws, DataTable t, DataRowCollection dataRows, bool tieneTotales, bool subReporteTieneTotales, ref int row, out int visibleColCount, ref int rowIndex)
    {
      // A false result means no group was written, so the table is listed without grouping.
      if (!this.ProcesarGrupo(grupo, ws, t, dataRows.Cast<DataRow>(), tieneTotales, subReporteTieneTotales, ref row, out visibleColCount, ref rowIndex))
      {
        this.ProcesarRegistros(ws, t, dataRows, tieneTotales, subReporteTieneTotales, ref row, out visibleColCount, ref rowIndex);
      }
    }

    /// <summary>
    /// Writes one block starting two rows below row: a header, data rows from rowIndex onward, an
    /// optional totals row, then column formats and widths. Both row and rowIndex advance, so
    /// grouped calls continue where the previous group stopped. visibleColCount becomes the number
    /// of columns shown, or stays 0 when rowIndex is already past the last row.
    /// </summary>
    private void ProcesarRegistros(ExcelWorksheet ws, DataTable t, DataRowCollection dataRows, bool tieneTotales, bool subReporteTieneTotales, ref int row, out int visibleColCount, ref int rowIndex, string ignoreColumn = null, string groupField = null, object groupValue = null)
    {
      ExcelRange c;
      visibleColCount = 0;
      bool skip;
      string address;
      int nRows = dataRows.Count;
      if (rowIndex < nRows)
      {
        int index = 0;
        int col = 0;
        int firstRowIndex = 0;
        int lastFilledRowIndex = 0;
        int registerCount = 0;
        int colIndex = 0;
        int colCount = 0;
        int rowCount = 0;
        bool agregado = false;
        List<ColumnFormat> formatos = new List<ColumnFormat>();
        // columns maps each table column index to a 1-based worksheet column, or to 0 when the
        // column is hidden. formatos is indexed by table column index, so hidden columns still get
        // an entry. For IdVenta, Zona, Total with Zona ignored, the map is {0:0, 1:0, 2:1}.
        Dictionary<int, int> columns = new Dictionary<int, int>();
        bool first = false;

        row = row + 2;
        foreach(DataColumn dc in t.Columns)
        {
          string columnName = dc.ColumnName;
          if(columnName.StartsWith("Id", true, null))
          {
            skip = true;
          }
          else
          {
            // ignoreColumn is matched without case. Grouped calls use it to hide the column
            // already shown as the group title.
            skip = (ignoreColumn != null && string.Compare(columnName, ignoreColumn, true) == 0);
          }
          if (!skip)
          {
            col = col + 1;
            c = ws.Cells[row, col];

            c.Value = dc.ColumnName.Replace("_", " ");
            c.StyleName = stHead;

            columns.Add(colCount, col);
          }
          else
          {
            columns.Add(colCount, 0);
          }
          String sColumnType = dc.DataType.ToString();
          // Unlike the CSV and PDF paths, unsigned integer types map to NUMBER here.
          switch(sColumnType)
          {
            case "System.Boolean":
              formatos.Add(ColumnFormat.BOOLEAN);
              break;
            case "System.DateTime":
              formatos.Add(ColumnFormat.DATE);
              break;
            case "System.Double":
            case "System.Decimal":
              formatos.Add(ColumnFormat.MONEY);
              break;
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
            case "System.UInt16":
            case "System.UInt32":
            case "System.UInt64":
              formatos.Add(ColumnFormat.NUMBER);
              break;
            case "System.TimeSpan":
              formatos.Add(ColumnFormat.TIME);
              break;
            default:
              formatos.Add(ColumnFormat.STRING);
              break;
          }
          colCount++;
        }

        visibleColCount = col;
        ws.Row(row).Height = 30d;

        // firstRowIndex marks the first data row, just below the header, and is used for the
        // filter, formula and format ranges.
        firstRowIndex = ++row;
        first = true;

        // registerCount is the row count of the whole table, not of the current group.
        registerCount = t.Rows.Count;

        while (rowIndex < nRows)
        {
          DataRow register = dataRows[rowIndex];

          // With a group given, the block ends at the first row whose group column no longer
          // equals the group's key, and rowIndex stays on that row for the next group.
          if (!string.IsNullOrWhiteSpace(groupField) && groupValue != null && groupValue.Equals(register[groupField]) == false)
          {
            break;
          }

          colIndex = 0;
          for (; colIndex < colCount; )
          {
            // DBNull values and hidden columns leave their cells empty.
            if (!Convert.IsDBNull(register[colIndex]) && columns[colIndex] != 0)
            {
              if (first)
              {
                // The first row written in this block can refine DATE the same way the CSV path
                // does. The refined formatos later pick each column's number format and width.
                if (formatos[colIndex] == ColumnFormat.DATE)
                {
                  DateTime value = (DateTime)register[colIndex];
                  if ((value.TimeOfDay.Ticks > 0) && (value.Date > DateTime.MinValue))
                  {
                    formatos[colIndex] = ColumnFormat.DATETIME;
                  }
                  else if (value.TimeOfDay.Ticks > 0)
                  {
                    formatos[colIndex] = ColumnFormat.TIME;
                  }
                }
              }

              c = ws.Cells[row, columns[colIndex]];
              object cellValue;
              if (formatos[colIndex] == ColumnFormat.BOOLEAN)
              {
                cellValue = ((bool)register[colIndex]) ? "SI" : "NO";
              }
              else
              {
                cellValue = register[colIndex];
              }
              c.Value = cellValue;
              c.StyleName = stDefault;
            }
            colIndex++;
          }
          first = false;

          rowCount++;
          // With report totals, the footer style goes only on the row that brings rowCount up to
          // the table's full row count, which happens only when this block wrote every row. With
          // subreport totals, every data row gets the footer style.
          if ((rowCount == registerCount && tieneTotales) || subReporteTieneTotales)
          {
            ws.Cells[row, 1, row, visibleColCount].StyleName = stFoot;
            ws.Row(row).Height = 25d;
          }
          row++;
          rowIndex++;
        }

        lastFilledRowIndex = row - 1;
        if (rowCount > 0 && !agregado)
        {
          agregado = true;
          // The filter covers the header row and all data rows of this block.
          ws.Cells[firstRowIndex - 1, 1, lastFilledRowIndex, visibleColCount].AutoFilter = true;
        }


        // A totals row is added only for two or more rows, and only when neither totals flag
        // already styles rows as footers. row now sits just below the data, and that row holds the
        // totals.
        if (rowCount > 1 && !(tieneTotales || subReporteTieneTotales))
        {
          int firstSumableRowIndex = row;
          int lastSumableRowIndex = row;
          Dictionary<string, string> sumables = new Dictionary<string, string>();

          bool foundPercentage = false;

          foreach (Parametro parameter in Reporte.Parametros)
          {
            if (parameter.Tipo == TipoParametro.Propiedad)
            {
              // Each Propiedad parameter names a column. IndexOf returns -1 for an unknown name,
              // and hidden columns are skipped as well.
              index = t.Columns.IndexOf(parameter.Nombre);
              if (index >= 0 && columns[index] != 0)
              {
                col = columns[index];
                c = ws.Cells[row, col];

                address = new ExcelAddress(firstRowIndex, col, lastFilledRowIndex, col).Address;

                // SUBTOTAL function 2 counts numeric cells, 1 averages and 9 sums, and all three
                // ignore rows hidden by the AutoFilter. With data in rows 8 to 12 of column C, a
                // sum puts SUBTOTAL(9, C8:C12) in C13.
                switch (parameter.TipoCalculo)
                {
                  case TipoCalculo.Contar_Numeros:
                  case TipoCalculo.Contar_Textos:
                    c.Formula = string.Format(@"SUBTOTAL(2, {0})", address);
                    break;
                  case TipoCalculo.Promedio:
                    c.Formula = string.Format(@"SUBTOTAL(1, {0})", address);
                    break;
                  case TipoCalculo.Porcentaje:
                    c.Formula = string.Format(@"SUBTOTAL(9, {0})", address);
                    foundPercentage = true;
                    break;
                  default:
                    c.Formula = string.Format(@"SUBTOTAL(9, {0})", address);
                    break;
                }
                address = new ExcelAddress(row, col, row, col).Address;
                // Records the total cell's address under the parameter name for the percentage
                // row. A second parameter with the same name makes Dictionary.Add throw.
                sumables.Add(parameter.Nombre, address);
              }
            }
          }

          ws.Cells[row, 1, row, visibleColCount].StyleName = stFoot;

          foreach (Parametro parameter in Reporte.Parametros)
          {
            if (parameter.Tipo == TipoParametro.Propiedad)
            {
              index = t.Columns.IndexOf(parameter.Nombre);
              if (index >= 0 && columns[index] != 0)
              {
                col = columns[index];
                c = ws.Cells[row, col];

                // The total cell takes the number format of its column, using the refined formatos
                // entry.
                this.FormatCells(c, formatos[index]);
              }
            }
          }

          // Percentage parameters get a second footer row directly below the sums.
          if (foundPercentage)
          {
            row++;
            lastSumableRowIndex = row;
            ws.Cells[row, 1, row, visibleColCount].StyleName = stFoot;

            foreach (Parametro parameter in Reporte.Parametros)
            {
              if (parameter.Tipo == TipoParametro.Propiedad && parameter.TipoCalculo == TipoCalculo.Porcentaje)
              {
                index = t.Columns.IndexOf(parameter.Nombre);
                if (index >= 0 && columns[index] != 0)
                {
                  col = columns[index];
                  c = ws.Cells[row, col];

                  string sumaValue = sumables[parameter.Nombre];
                  // Valor picks the divisor when it is a string naming another parameter that got
                  // a total. Otherwise the column is divided by its own total, which gives 100%.
                  // With Ventas totalled in C13 and Valor "Meta" totalled in D13, the cell gets
                  // C13/D13.
                  string sumaDivisor = parameter.Valor as string;

                  address = (!String.IsNullOrWhiteSpace(sumaDivisor) && sumables.ContainsKey(sumaDivisor)) ? sumables[sumaDivisor] : sumaValue;

                  c.Formula = string.Format("{0}/{1}", sumaValue, address);

                  this.FormatCells(c, ColumnFormat.PERCENTAJE);
                }
              }
            }
          }

          int sumRowIndex;
          // Sets the height of the sum row and, when present, the percentage row.
          for (sumRowIndex = firstSumableRowIndex; sumRowIndex <= lastSumableRowIndex; sumRowIndex++)
          {
            ws.Row(sumRowIndex).Height = 25d;
          }
        }

        index = -1;
        skip = false;
        // A second pass over the columns sets widths and the data range formats, using the same
        // index mapping as the header loop.
        foreach(DataColumn dc in t.Columns)
        {
          index++;
          if(columns[index] != 0)
          {
            col = columns[index];
            ExcelColumn colSettings = ws.Column(col);
            colSettings.BestFit = true;
            // Every visible column other than login starts at width 40, and the format cases below
            // can override it.
            if(String.Compare(dc.ColumnName, "login", true) != 0)
            {
              colSettings.Width = 40;
            }
            if(rowCount > 0)
            {
              skip = false;
              c = ws.Cells[firstRowIndex, col, lastFilledRowIndex, col];
              // When skip is set, AutoFit runs afterwards and replaces the fixed widths. NUMBER
              // and MONEY keep their widths of 12 and 16. With no rows written, skip stays false
              // and no AutoFit runs.
              switch (formatos[index])
              {
                case ColumnFormat.BOOLEAN:
                  skip = true;
                  colSettings.Width = 5;
                  break;
                case ColumnFormat.DATE:
                  skip = true;
                  c.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                  c.Style.Numberformat.Format = "dd/MM/yyyy";
                  colSettings.Width = 14;
                  break;
                case ColumnFormat.DATETIME:
                  skip = true;
                  c.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                  c.Style.Numberformat.Format = "dd/MM/yyyy HH:mm";
                  colSettings.Width = 18;
                  break;
                case ColumnFormat.TIME:
                  skip = true;
                  c.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                  c.Style.Numberformat.Format = "HH:mm:ss AM/PM";
                  colSettings.Width = 14;
                  break;
                case ColumnFormat.NUMBER:
                  c.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                  c.Style.Numberformat.Format = "##0";
                  colSettings.Width = 12;
                  break;
                case ColumnFormat.UNUMBER:
                default:
                  skip = true;
                  // DataColumn.MaxLength is -1 when unlimited, so only bounded columns get a width
                  // from it before AutoFit; a limit of 50 gives 40.
                  if(dc.MaxLength > 0)
                  {
                    colSettings.Width = dc.MaxLength * 0.8f;
                  }
                  break;
                case ColumnFormat.MONEY:
                  c.Style.Numberformat.Format = "#,##0.00";
                  colSettings.Width = 16;
                  break;
              }
            }

            if (skip)
            {
              colSettings.AutoFit();
            }
          }
        }
      }
    }

    public void GenerarJSON(string filepath)
    {
      // Serializes the whole DataSet through DataSetConverter into one compact UTF-8 file,
      // replacing any existing content.
      JsonSerializer serializer = new JsonSerializer();

      // nulls will be skipped
      serializer.NullValueHandling = NullValueHandling.Ignore;
      serializer.ObjectCreationHandling = ObjectCreationHandling.Replace;
      serializer.MissingMemberHandling = MissingMemberHandling.Ignore;
      serializer.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
      // Add support for data sets serializations
      serializer.Converters.Add(new DataSetConverter()); 

      using(StreamWriter sw = new StreamWriter(filepath, false, UTF8Encoding.UTF8))
      {
        using(JsonTextWriter writer = new JsonTextWriter(sw))
        {
          writer.Formatting = Formatting.None;
          writer.QuoteChar = '\"';

          serializer.Serialize(writer, Data);
        }
      }
    }

    public void GenerarPDF(string filename)
    {
      // The page size is US Letter, rotated to landscape when the report is Apaisado.
      using (Document document = new Document(Reporte.Orientacion == TipoOrientacion.Apaisado ? PageSize.Letter.Rotate() : PageSize.Letter))
      {
        using (FileStream output = File.Create(filename))
        {
          GenerarPDF(document, output);
        }
      }
    }

    /// <summary>
    /// Writes every table to output. It attaches the writer and the page events, opens the
    /// document, sets the fonts and writes the header. Each table then gets a full-width PdfPTable
    /// with one column per visible column and an optional totals row. Each following subreport
    /// starts a new page with its title. The document is closed at the end, so it cannot be reused.
    /// </summary>
    public void GenerarPDF(Document document, Stream output)
    {
      PdfPCell totalCell;
      CultureInfo culture = new CultureInfo("es-MX");
      // The writer must be bound to the document before Open, as iText requires.
      PdfWriter writer = PdfWriter.GetInstance(document, output);

      writer.PageEvent = new ITextEvents()
      {
        Reporte = Reporte,
        Created = this.Created,
        CreatedBy = this.CreatedBy
      };

      // iText takes the margins in the order left, right, top, bottom, in points.
      document.SetMargins(40, 40, 60, 50);

      document.Open();

      document.AddAuthor(NombreProyecto + " ® Telnotra Software");
      document.AddTitle(Reporte.Titulo);

      // These fonts must be set before GenerarEncabezadoPDF runs, since it reads them.
      DefaultFont = FontFactory.GetFont("Segoe UI", 8, Font.NORMAL, BaseColor.Black);
      TitleFont = FontFactory.GetFont("Segoe UI", 22, Font.NORMAL, BaseColor.Black);
      SubtitleFont = FontFactory.GetFont("Segoe UI", 16, Font.NORMAL, BaseColor.Black);
      CompanyFont = FontFactory.GetFont("Segoe UI", 9, Font.NORMAL, BaseColor.Black);

      DateFont = FontFactory.GetFont("Segoe UI", 8, Font.ITALIC, BaseColor.Black);

      BaseColor defaultColor = new BaseColor(240, 240, 240);
      BaseColor alternateColor = new BaseColor(250, 250, 250);

      int index = 0;
      int col = 1;
      int row = 1;
      int lastIndex = 0;
      int resultCount = 0;
      int innerColCount = 0;
      int colCount = 0;
      SubReporte subReporte = null;

      if(Reporte.SubReportes.Count > 0)
      {
        subReporte = Reporte.SubReportes[0];
      }
      GenerarEncabezadoPDF(document, subReporte, culture, ref row);

      List<ColumnFormat> formatos = new List<ColumnFormat>();
      Dictionary<int, int> columns = new Dictionary<int, int>();
      bool firstRow = false;
      bool mainColorSwitch = false;

      foreach(DataTable table in Data.Tables)
      {
        colCount = 0;
        // The table's column count is the number of visible columns, so hidden Id columns add no
        // cell to any row.
        foreach(DataColumn dc in table.Columns)
        {
          if(!dc.ColumnName.StartsWith("Id", true, null))
          {
            colCount++;
          }
        }
        PdfPTable t_Table = new PdfPTable(colCount);

        t_Table.HorizontalAlignment = Element.ALIGN_LEFT;
        t_Table.SpacingBefore = 10;
        t_Table.SpacingAfter = 10;
        t_Table.DefaultCell.Border = PdfPCell.NO_BORDER;
        t_Table.WidthPercentage = 100f;

        // col starts at -1 so that the first visible column gets position 0.
        col = -1;
        innerColCount = 0;
        lastIndex = innerColCount;
        resultCount = innerColCount;
        
        colCount = innerColCount;
        row += 2;
        formatos.Clear();
        columns.Clear();

				List<float> colWidth = new List<float>();
        List<TipoCalculo> calculos = new List<TipoCalculo>();
        List<object> totales = new List<object>();

        foreach(DataColumn dc in table.Columns)
        {
          if(!dc.ColumnName.StartsWith("Id", true, null))
          {
            PdfPCell c_Cell = new PdfPCell(new Phrase(dc.ColumnName.Replace("_", " "), DefaultFont));
            c_Cell.BorderWidth = PdfPCell.NO_BORDER;
            c_Cell.BorderWidthBottom = 1;
            c_Cell.BackgroundColor = defaultColor; 
            c_Cell.HorizontalAlignment = Element.ALIGN_CENTER;
            c_Cell.VerticalAlignment = Element.ALIGN_MIDDLE;
            c_Cell.PaddingBottom = 10;
            t_Table.AddCell(c_Cell);

            col = col + 1;
            // columns maps each table index to a 0-based visible position, or to -1 for a hidden
            // column. calculos and totales are indexed by visible position, and formatos by table
            // index. For IdX, Nombre, Monto the map is {0:-1, 1:0, 2:1}.
            columns.Add(colCount, col);

            calculos.Add(TipoCalculo.Ninguno);
            totales.Add(0);
          }
          else
          {
            columns.Add(colCount, -1);
          }
          String sColumnType = dc.DataType.ToString();
          switch (sColumnType) {
            case "System.Boolean":
              formatos.Add(ColumnFormat.BOOLEAN);
              colWidth.Add(1.0f);
              break;
            case "System.DateTime":
              formatos.Add(ColumnFormat.DATE);
              colWidth.Add(2.0f);
              break;
            case "System.Double":
            case "System.Decimal":
              formatos.Add(ColumnFormat.MONEY);
              colWidth.Add(1.5f);
              break;
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
              formatos.Add(ColumnFormat.NUMBER);
              colWidth.Add(1.0f);
              break;
            case "System.UInt16":
            case "System.UInt32":
            case "System.UInt64":
              formatos.Add(ColumnFormat.UNUMBER);
              colWidth.Add(1.0f);
              break;
            case "System.TimeSpan":
              formatos.Add(ColumnFormat.TIME);
              colWidth.Add(1.0f);
              break;
            default:
              formatos.Add(ColumnFormat.STRING);
              if(!dc.ColumnName.Contains("login") && !dc.ColumnName.Contains("status"))
              {
                colWidth.Add(3.0f);
              }
              else
              {
                colWidth.Add(1.0f);
              }
              break;
          }
          colCount++;
        }
        // Each Propiedad parameter that names a visible column sets that column's calculation
        // kind; all other columns stay Ninguno.
        foreach(Parametro parameter in Reporte.Parametros)
        {
          if(parameter.Tipo == TipoParametro.Propiedad)
          {
            lastIndex = table.Columns.IndexOf(parameter.Nombre);
            if(lastIndex >= 0)
            {
              if(columns[lastIndex] < 0)
              {
                continue;
              }
              lastIndex = columns[lastIndex];
              calculos[lastIndex] = parameter.TipoCalculo;
            }
          }
        }

        row = row + 1;
        firstRow = true;
        mainColorSwitch = true;

        foreach (DataRow register in table.Rows)
        {
          // Flipped before each row from a start of true, so the first row is unshaded and every
          // second row gets alternateColor.
          mainColorSwitch = !mainColorSwitch;
          col = 0;
          for (; col < colCount;)
					{
            if (columns[col] >= 0)
            {
              object value = register[col];

              // The first row can refine DATE to DATETIME or TIME the same way as the CSV and
              // Excel paths.
              if (firstRow && !Convert.IsDBNull(value))
              {
                if (formatos[col] == ColumnFormat.DATE)
                {
                  DateTime time = (DateTime)value;
                  if ((time.TimeOfDay.Ticks > 0) && (time.Date > DateTime.MinValue))
                  {
                    formatos[col] = ColumnFormat.DATETIME;
                  }
                  else if (time.TimeOfDay.Ticks > 0)
                  {
                    formatos[col] = ColumnFormat.TIME;
                  }
                }
              }

              string data = string.Empty;
              int valueAlign = Element.ALIGN_LEFT;
              if (!Convert.IsDBNull(value))
              {
                switch (formatos[col])
                {
                  case ColumnFormat.BOOLEAN:
                    data = ((bool)value) ? "SI" : "NO";
                    break;
                  case ColumnFormat.DATE:
                    data = ((DateTime)value).ToString(@"dd/MM/yyyy", culture);
                    break;
                  case ColumnFormat.DATETIME:
                    // Uses a 12-hour clock with the es-MX AM/PM designators, unlike the 24-hour
                    // CSV output.
                    data = ((DateTime)value).ToString(@"dd/MM/yyyy hh:mm:ss tt", culture);
                    break;
                  case ColumnFormat.TIME:
                    data = (value is TimeSpan ? DateTime.MinValue.Add((TimeSpan)value) : (DateTime)value).ToString(@"hh:mm:ss tt", culture);
                    break;
                  case ColumnFormat.NUMBER:
                    // N0 adds es-MX group separators, so 1234567 prints as 1,234,567, and numbers
                    // are right-aligned.
                    data = Convert.ToInt64(value).ToString("N0", culture);
                    valueAlign = Element.ALIGN_RIGHT;
                    break;
                  case ColumnFormat.UNUMBER:
                    data = Convert.ToUInt64(value).ToString("N0", culture);
                    valueAlign = Element.ALIGN_RIGHT;
                    break;
                  case ColumnFormat.MONEY:
                    data = Convert.ToDecimal(value).ToString("N2", culture);
                    valueAlign = Element.ALIGN_RIGHT;
                    break;
                  default:
                    data = Convert.ToString(value);
                    break;
                }
              }

              PdfPCell c_Cell = new PdfPCell(new Phrase(data, DefaultFont));
              c_Cell.BorderWidth = PdfPCell.NO_BORDER;
              c_Cell.BorderWidthBottom = 0.5f;
              c_Cell.BorderColorBottom = BaseColor.Gray;
              c_Cell.HorizontalAlignment = valueAlign;
              if (mainColorSwitch)
              {
                c_Cell.BackgroundColor = alternateColor;
              }
              t_Table.AddCell(c_Cell);

              lastIndex = columns[col];
              TipoCalculo tipo = calculos[lastIndex];
              // Relies on the declared order of TipoCalculo. Kinds above Contar_Textos accumulate
              // only when they are Sumar, Total or Promedio, with DBNull added as 0. The two count
              // kinds add one for every row, null or not. totales starts as a boxed int 0 and
              // becomes a decimal after the first addition.
              if (tipo > TipoCalculo.Contar_Textos)
              {
                if ((tipo == TipoCalculo.Sumar) || (tipo == TipoCalculo.Total) || (tipo == TipoCalculo.Promedio))
                {
                  totales[lastIndex] = Convert.ToDecimal(totales[lastIndex]) + (Convert.IsDBNull(value) ? 0 : Convert.ToDecimal(value));
                }
              }
              else if ((tipo == TipoCalculo.Contar_Numeros) || (tipo == TipoCalculo.Contar_Textos))
              {
                totales[lastIndex] = (int)totales[lastIndex] + 1;
              }
            }
            col++;
          }
          firstRow = false;
          row++;
          resultCount++;
        }

        // Totals appear only for two or more rows, and there is one pass over the visible columns
        // in order.
        if (resultCount > 1)
        {
          lastIndex = 0;
          totalCell = null;
          foreach (TipoCalculo tipo in calculos)
          {
            totalCell = null;
            // Promedio divides the accumulated sum by the row count, so 30 over 3 rows gives
            // 10.00. Ninguno adds an empty cell to keep the row aligned, and
            // El_valor_de_la_propiedad adds no cell.
            if (tipo > TipoCalculo.Sumar)
            {
              if (tipo == TipoCalculo.Total)
              {
                totalCell = new PdfPCell(new Phrase(String.Format(culture, "{0:N2}", totales[lastIndex]), DefaultFont));
              }
              else if (tipo == TipoCalculo.Promedio)
              {
                totalCell = new PdfPCell(new Phrase(String.Format(culture, "{0:N2}", ((decimal)totales[lastIndex]) / resultCount), DefaultFont));
              }
            }
            else
            {
              switch (tipo)
              {
                case TipoCalculo.Ninguno:
                  totalCell = new PdfPCell();
                  break;
                case TipoCalculo.Contar_Numeros:
                case TipoCalculo.Contar_Textos:
                  totalCell = new PdfPCell(new Phrase(String.Format(culture, "{0:N0}", totales[lastIndex]), DefaultFont));
                  break;
                case TipoCalculo.El_valor_de_la_propiedad:
                  break;
                default:
                  if (tipo == TipoCalculo.Sumar)
                  {
                    totalCell = new PdfPCell(new Phrase(String.Format(culture, "{0:N2}", totales[lastIndex]), DefaultFont));
                  }
                  break;
              }
            }
            
            lastIndex++;
            
            if (totalCell != null)
            {
              totalCell.PaddingBottom = 7;
              totalCell.PaddingTop = 7;
              totalCell.BorderWidth = PdfPCell.NO_BORDER;
              totalCell.BorderWidthTop = 1f;
              totalCell.BackgroundColor = defaultColor;
              totalCell.HorizontalAlignment = Element.ALIGN_RIGHT;
              t_Table.AddCell(totalCell);
            }
          }
        }

        document.Add(t_Table);

        index++;
        // A following subreport starts a new page headed by its own title.
        if(Reporte.SubReportes.Count > index)
        {
          subReporte = Reporte.SubReportes[index];
        
          document.NewPage();

          Paragraph c_Paragraph = new Paragraph(subReporte.Titulo, SubtitleFont);
          c_Paragraph.Alignment = Element.ALIGN_CENTER;
          document.Add(c_Paragraph);
        }
        else
        {
          row += 2;
        }
      }
      // Closing the document fires ITextEvents.OnCloseDocument, which writes the page count.
      document.Close();
    }
    #endregion
  }
}
