/*
 * Renders grid rows as a hand-built PDF 1.4 file. Export and ExportGrouped turn the data into text
 * lines, with cells joined by " | " and wrapped at 118 characters, and pass them to RenderLines
 * along with a header. RenderLines puts 40 lines on each page, draws them in Helvetica under the
 * repeated header, and then writes the objects, a byte-offset cross-reference table and the
 * trailer. The catalog and page tree take object numbers 1 and 2 up front and are filled in only
 * once every page number is known.
 */
using System.Text;
using MIVEMEX.Core.Localization;

namespace MIVEMEX.Core.Grid
{
    /// <summary>
    /// Portable PDF document renderer for already materialised grid rows.
    /// </summary>
    public static class FSGridPdfExporter
    {
        public static byte[] Export<TItem>(
            IEnumerable<TItem> items,
            IEnumerable<FSGridColumn<TItem>> columns,
            IFormatProvider? provider = null,
            IFSLocalizer? localizer = null)
        {
            // Only visible columns are used. The header and every row read the same array, so each
            // cell lines up with its title, and one long row may wrap into several lines.
            var visible = columns.Where(column => column.Visible).ToArray();
            string header = string.Join(" | ", visible.Select(column => FSGridExportText.Clean(column.Title)));
            return RenderLines(
                items.Select(item => string.Join(
                    " | ",
                    visible.Select(column => FSGridExportText.Clean(column.FormatDisplayValue(item, localizer, provider)))))
                    .SelectMany(line => Wrap(line, 118))
                    .ToArray(),
                header);
        }

        public static byte[] ExportGrouped(FSGridDetailExport.Data data)
        {
            // The first ParentColumnCount titles label the parent rows and form the page header.
            // The remaining titles label the detail rows.
            string groupHeader = Row(data.Columns.Take(data.ParentColumnCount).Select(column => column.Title));
            string detailHeader = Row(data.Columns.Skip(data.ParentColumnCount).Select(column => column.Title));
            var lines = new List<string>();

            foreach (var group in data.Groups)
            {
                lines.Add(Row(group.Parent));
                if (group.Details.Count > 0)
                {
                    // A group with no details gets no detail header. Detail lines are indented
                    // four spaces, and the empty line after each group stays blank because Wrap
                    // yields "" for it.
                    lines.Add("    " + detailHeader);
                    lines.AddRange(group.Details.Select(row => "    " + Row(row)));
                }
                lines.Add("");
            }

            return RenderLines(lines.SelectMany(line => Wrap(line, 118)).ToArray(), groupHeader);
        }

        private static byte[] RenderLines(string[] lines, string header)
        {
            // With no lines at all, DefaultIfEmpty still produces one empty page, so the page tree
            // always has at least one kid.
            var pages = lines.Chunk(40).DefaultIfEmpty(Array.Empty<string>()).ToArray();
            // Entries 0 and 1 hold objects 1 and 2 and are filled after the loop. The font is
            // object 3.
            var objects = new List<byte[]>
            {
                Array.Empty<byte>(), Array.Empty<byte>(), Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>")
            };
            List<int> kids = new();
            foreach (var pageLines in pages)
            {
                // Each page takes the next two object numbers. On the first pass Count is 3, so
                // the page is object 4 and its content is 5; the next page gets 6 and 7.
                int content = objects.Count + 2, page = objects.Count + 1;
                kids.Add(page);
                objects.Add(Latin1($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {content} 0 R >>"));
                var stream = new StringBuilder("BT /F1 8 Tf 36 806 Td ");
                // The wrapped header appears at the top of every page, and each line drawn moves
                // the cursor 17 units down.
                foreach (string line in Wrap(header, 118).Concat(pageLines))
                    stream.Append('(').Append(Escape(line)).Append(") Tj 0 -17 Td ");
                stream.Append("ET");
                var bytes = Latin1(stream.ToString());
                // Length counts the Latin-1 bytes, which is one byte per character.
                objects.Add([.. Latin1($"<< /Length {bytes.Length} >>\nstream\n"), .. bytes, .. Latin1("\nendstream")]);
            }
            objects[0] = Latin1("<< /Type /Catalog /Pages 2 0 R >>");
            objects[1] = Latin1($"<< /Type /Pages /Kids [{string.Join(' ', kids.Select(reference => $"{reference} 0 R"))}] /Count {kids.Count} >>");
            using var pdf = new MemoryStream();
            Write(pdf, Latin1("%PDF-1.4\n%âãÏÓ\n"));
            // The leading 0 makes offsets[n] the position of object n. It is skipped when writing,
            // because xref entry 0 is the fixed free entry.
            var offsets = new List<long> { 0 };
            for (int index = 0; index < objects.Count; index++)
            {
                offsets.Add(pdf.Position);
                Write(pdf, Latin1($"{index + 1} 0 obj\n"));
                Write(pdf, objects[index]);
                Write(pdf, Latin1("\nendobj\n"));
            }
            long xref = pdf.Position;
            Write(pdf, Latin1($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
            foreach (long offset in offsets.Skip(1)) Write(pdf, Latin1($"{offset:0000000000} 00000 n \n"));
            Write(pdf, Latin1($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF"));
            return pdf.ToArray();
        }

        private static IEnumerable<string> Wrap(string value, int length)
        {
            if (value.Length == 0)
            {
                yield return "";
                yield break;
            }
            while (value.Length > length)
            {
                // LastIndexOf searches backward from index length, so a line breaks at the last
                // space at or before 118. Without a space beyond index 0 it is cut at exactly 118.
                // For example, a 130-character line whose last such space is at 110 yields 110
                // characters, then the rest with its leading spaces trimmed.
                int split = value.LastIndexOf(' ', length);
                if (split < 1) split = length;
                yield return value[..split];
                value = value[split..].TrimStart();
            }
            yield return value;
        }
        internal static string Row(IEnumerable<string?> values) => string.Join(" | ", values.Select(FSGridExportText.Clean));
        /// <summary>
        /// Backslashes are doubled first so that the ones added before parentheses are not doubled
        /// again.
        /// </summary>
        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        private static byte[] Latin1(string value) => Encoding.Latin1.GetBytes(value);
        private static void Write(Stream stream, byte[] value) => stream.Write(value, 0, value.Length);
    }
}
