/*
 * Builds an XLSX workbook in memory from grid rows. Export writes a bold header of the visible
 * column titles, then one row per item. ExportGrouped writes each parent row, followed by its
 * detail rows shifted right past the parent columns and marked as outline level 1. Both build the
 * worksheet XML as text through AddRow, and Package zips it with the fixed workbook, relationship,
 * content-type and style parts. Every cell is written as an inline string, so numbers and dates
 * arrive in the sheet as text.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml;
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Grid;

/// <summary>
/// Plain XLSX (SpreadsheetML) package for already materialised grid rows, written by hand like the PDF and CSV exporters.
/// </summary>
public static class FSGridXlsxExporter
{
    public static byte[] Export<TItem>(IEnumerable<TItem> items, IEnumerable<FSGridColumn<TItem>> columns, IFormatProvider? provider = null, IFSLocalizer? localizer = null)
    {
        // Hidden columns are dropped once, so header and body use the same column list and each
        // value lands under its own title.
        var visible = columns.Where(column => column.Visible).ToArray();
        var sheet = new StringBuilder();
        // Row numbers are 1-based, so the header is row 1 and the first item is row 2.
        int row = 0;
        AddRow(sheet, ++row, 0, visible.Select(column => column.Title), true, 0);
        foreach (var item in items)
            AddRow(sheet, ++row, 0, visible.Select(column => column.FormatDisplayValue(item, localizer, provider)), false, 0);
        return Package(sheet.ToString());
    }

    /// <summary>Parent rows in the parent columns, their details below them in the detail columns (outline level 1).</summary>
    public static byte[] ExportGrouped(FSGridDetailExport.Data data)
    {
        var sheet = new StringBuilder();
        int row = 0;
        AddRow(sheet, ++row, 0, data.Columns.Select(column => column.Title), true, 0);
        foreach (var group in data.Groups)
        {
            AddRow(sheet, ++row, 0, group.Parent, false, 0);
            foreach (var detail in group.Details)
                AddRow(sheet, ++row, data.ParentColumnCount, detail, false, 1);
        }
        return Package(sheet.ToString());
    }

    /// <summary>
    /// A header row gets style 1, which is cellXfs entry 1 in styles.xml and uses the bold font. A
    /// level above 0 adds outlineLevel so the detail rows can be collapsed under their parent.
    /// </summary>
    private static void AddRow(StringBuilder sheet, int row, int firstColumn, IEnumerable<string?> values, bool header, int level)
    {
        sheet.Append("<row r=\"").Append(row).Append('"');
        if (level > 0) sheet.Append(" outlineLevel=\"").Append(level).Append('"');
        sheet.Append('>');
        int column = firstColumn;
        foreach (var value in values)
        {
            // The cell reference is the column letters followed by the row number, for example C5.
            sheet.Append("<c r=\"").Append(ColumnName(column++)).Append(row).Append('"');
            if (header) sheet.Append(" s=\"1\"");
            // Characters not allowed in XML are removed before cleaning, and
            // SecurityElement.Escape then escapes the markup characters. xml:space preserve keeps
            // leading and trailing spaces.
            sheet.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(SecurityElement.Escape(FSGridExportText.Clean(XmlText(value)))).Append("</t></is></c>");
        }
        sheet.Append("</row>");
    }

    /// <summary>
    /// Converts a 0-based index to bijective base-26 letters: 0 gives A, 25 gives Z, 26 gives AA.
    /// Trace for 27: index becomes 28, (28-1)%26 is 1, which gives B; index becomes 27/26 = 1,
    /// (1-1)%26 is 0, which gives A; the result is "AB".
    /// </summary>
    private static string ColumnName(int index)
    {
        var name = "";
        for (index++; index > 0; index = (index - 1) / 26)
            name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    /// <summary>
    /// Null becomes empty. Surrogates are kept because IsXmlChar rejects each half of a pair, so
    /// emoji would otherwise be lost.
    /// </summary>
    private static string XmlText(string? value) =>
        new((value ?? "").Where(c => XmlConvert.IsXmlChar(c) || char.IsSurrogate(c)).ToArray());

    private static byte[] Package(string sheetData)
    {
        const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string pkg = "http://schemas.openxmlformats.org/package/2006/relationships";
        var parts = new (string Name, string Xml)[]
        {
            ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>"),
            ("_rels/.rels", $"<Relationships xmlns=\"{pkg}\"><Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
            ("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets><sheet name=\"Grid\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{pkg}\"><Relationship Id=\"rId1\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                $"<Relationship Id=\"rId2\" Type=\"{rel}/styles\" Target=\"styles.xml\"/></Relationships>"),
            ("xl/styles.xml", $"<styleSheet xmlns=\"{main}\"><fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
                "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
                "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
                "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
                "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/><xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs></styleSheet>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{sheetData}</sheetData></worksheet>"),
        };
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed. The archive writes its
        // central directory on dispose, so ToArray must come after this block.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, xml) in parts)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                // UTF-8 without a BOM matches the encoding declared in head.
                var bytes = new UTF8Encoding(false).GetBytes(head + xml);
                stream.Write(bytes, 0, bytes.Length);
            }
        return output.ToArray();
    }
}
