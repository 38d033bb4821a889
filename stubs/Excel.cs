// Stand-in for Excel and its interop assembly (Microsoft.Office.Interop.Excel), which NuGet does
// not serve and which need Excel itself. It reads the workbook with ExcelDataReader and offers only
// the members that Timecard_Converter calls. Its objects are not COM objects.
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        // Reads every sheet of an .xlsx or .xls file; a missing or unreadable file throws.
        public Workbook Open(string filename)
        {
            var workbook = new Workbook();
            using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int column = 0; column < row.Length; column++)
                        {
                            // Value2 gives a date or time as its day number. ExcelDataReader moves
                            // the days before March 1900 one on, past Excel's 29 February 1900, so
                            // a time alone (day 0) is taken back.
                            object value = reader.GetValue(column);
                            if (value is DateTime date)
                            {
                                double day = date.ToOADate();
                                value = day < 61 ? day - 1 : day;
                            }
                            row[column] = value;
                        }
                        rows.Add(row);
                    }
                    workbook.Sheets.Add(workbook.Sheets.Count + 1, new Worksheet(rows, reader.FieldCount));
                } while (reader.NextResult());
            }
            return workbook;
        }
    }

    public class Workbook
    {
        // Keyed from 1, as Excel numbers its sheets.
        public Dictionary<int, Worksheet> Sheets { get; } = new Dictionary<int, Worksheet>();

        public void Close(bool SaveChanges)
        {
        }
    }

    public class Worksheet
    {
        private readonly List<object[]> rows;
        private readonly int columns;

        internal Worksheet(List<object[]> rows, int columns)
        {
            this.rows = rows;
            this.columns = columns;
        }

        // Starts at A1 and ends at the last row and column read.
        public Range UsedRange => new Range(rows, columns, 0, 0, rows.Count * columns);
    }

    // A range here is either the used range or one cell of it.
    public class Range
    {
        private readonly List<object[]> rows;
        private readonly int columns, row, column;

        internal Range(List<object[]> rows, int columns, int row, int column, int count)
        {
            this.rows = rows;
            this.columns = columns;
            this.row = row;
            this.column = column;
            Count = count;
        }

        public int Count { get; }

        public Range Cells => this;

        public Range Rows => new Range(rows, columns, row, column, rows.Count);

        // 1-based: [1, 1] is the range's top-left cell.
        public Range this[int RowIndex, int ColumnIndex] => new Range(rows, columns, row + RowIndex - 1, column + ColumnIndex - 1, 1);

        // Null for a blank cell or one beyond what was read.
        public object Value2 => row < rows.Count && column < columns ? rows[row][column] : null;
    }
}
