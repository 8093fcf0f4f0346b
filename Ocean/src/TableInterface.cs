/*
 * Provides a resizable grid of untyped cells, plus converters between it and three outside forms:
 * delimited text, whitespace-separated number pairs and XML row lists. Readers turn an object into
 * a Table and return null or an empty table for input they cannot use; writers turn a Table into a
 * string or an XML element. Inserting rows or columns first grows the grid, then moves the
 * trailing block with GetRegion and SetRegion, then blanks the gap. Deep copies of cells go
 * through CloneObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Ocean
{
    /// <summary>
    /// Cells hands out the jagged array itself, not a copy. The setters keep every row the same
    /// length, and the width is read from row 0, so a table with no rows cannot report its Columns.
    /// </summary>
    public class Table
    {
        private object[][] cells;
        public bool FixedColumns { get; set; }
        public Table(int rows = 1, int columns = 1)
        {
            cells = new object[rows][];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new object[columns];
        }

        public object[][] Cells { get { return cells; } }
        public object[] this[int row] { get { return Cells[row]; } }
        public object this[int row, int column] { get { return Cells[row][column]; } set { Cells[row][column] = value; } }

        public int Columns
        {
            get
            {
                return cells[0].Length;
            }
            set
            {
                // Shrinking drops cells from the right of every row; growing pads each row with
                // null.
                for (int i = 0; i < Cells.Length; ++i)
                    Array.Resize(ref Cells[i], value);
            }
        }

        public int Rows
        {
            get
            {
                return Cells.Length;
            }
            set
            {
                var previousRows = cells.Length;
                // Existing rows are kept or cut off, and each added row gets the current width of
                // row 0.
                Array.Resize(ref cells, value);
                for (int i = previousRows; i < cells.Length; ++i)
                    cells[i] = new object[Columns];
            }
        }

        public void InsertRows(int row, int count = 1)
        {
            // Example: with 4 rows, InsertRows(1, 2) makes Rows 6, copies old rows 1–3 to rows 3–5
            // and replaces rows 1–2 with fresh empty rows. A row index past Rows changes nothing.
            if (row == Rows)
            {
                Rows += count;
            }
            else if (row < Rows)
            {
                Rows += count;
                Table table = GetRegion(row, 0, Rows - row - count, Columns);
                SetRegion(row + count, 0, table);
                for (int i = row; i < row + count; i++)
                    cells[i] = new object[Columns];
            }
        }

        public void InsertColumns(int column, int count = 1)
        {
            // Example: with 3 columns, InsertColumns(1) makes Columns 4, moves old columns 1–2 to
            // columns 2–3 and sets column 1 to null in every row. A column index past Columns
            // changes nothing.
            if (column == Columns)
            {
                Columns += count;
            }
            else if (column < Columns)
            {
                Columns += count;
                Table table = GetRegion(0, column, Rows, Columns - column - count);
                SetRegion(0, column + count, table);
                for (int i = column; i < column + count; ++i)
                    for (int j = 0; j < Rows; j++)
                        cells[j][i] = null;
            }
        }

        /// <summary>
        /// The result always has the requested size, and cells outside the source stay null. With
        /// shallow false each cell goes through CloneObject, which returns null for null and gives
        /// back strings and value types as they are.
        /// </summary>
        public Table GetRegion(int row, int column, int row_count, int column_count, bool shallow = true)
        {
            Table profile = new Table(row_count, column_count);
            for (int i = row; i < row + row_count; ++i)
            {
                if (i >= Rows)
                    break;
                for (int j = column; j < column + column_count; ++j)
                {
                    if (j >= Columns)
                        break;
                    profile[i - row, j - column] = shallow ? cells[i][j] : cells[i][j].CloneObject();
                }
            }
            return profile;
        }

        public void SetRegion(int row, int column, Table region, bool shallow = true)
        {
            // Rows always grow to fit the region, but columns grow only when FixedColumns is
            // false. Example: with FixedColumns, Columns 2 and a 3-column region at column 1, only
            // the region's first column is written, into column 1.
            if (Rows < row + region.Rows)
                Rows = row + region.Rows;
            if (!FixedColumns && Columns < column + region.Columns)
                Columns = column + region.Columns;
            for (int i = row; i < row + region.Rows; ++i)
            {
                for (int j = column; j < column + region.Columns; ++j)
                {
                    if (j >= Columns)
                        break;
                    cells[i][j] = shallow ? region[i - row, j - column] : region[i - row, j - column].CloneObject();
                }
            }
        }

        /// <summary>
        /// Stacks tables vertically: the rows add up and the widest table sets the columns.
        /// </summary>
        public static Table Concat(params Table[] tables)
        {
            // Example: a 2x3 table and a 1x5 table give a 3x5 table whose first two rows keep null
            // in columns 3 and 4. Each table is written at the running row offset i.
            int rows = 0;
            int columns = 0;
            foreach (var table in tables)
            {
                if (table.Columns > columns)
                    columns = table.Columns;
                rows = rows + table.Rows;
            }
            
            Table concattable = new Table(rows, columns);
            int i = 0;
            foreach (var table in tables)
            {
                concattable.SetRegion(i, 0, table);
                i += table.Rows;
            }
            return concattable;
        }
        public static Table Concat(IEnumerable<Table> tables)
        {
            return Concat(tables.ToArray());
        }
    }

    public class CSVTableReader : TableReader
    {
        public char Separator { get; set; } = ',';
        public Table Parse(object input)
        {
            if (!(input is string))
                return null;
            var table = new Table();
            // Splits on \r\n, \r or \n and drops empty lines, so "a,b\n\nc" gives two rows and two
            // columns with cell [1,1] null. Fields are split on Separator alone, with no quote
            // handling, and stay strings.
            var lines = Regex.Split((input as string), "\r\n|\r|\n").Where(str => !string.IsNullOrEmpty(str)).ToArray();
            table.Rows = lines.Length;
            for (var i = 0; i < lines.Length; i++)
            {
                var cols = lines[i].Split(Separator);
                if (cols.Length > table.Columns)
                    table.Columns = cols.Length;
                for (var j = 0; j < cols.Length; j++)
                    table[i, j] = cols[j];
            }
            return table;
        }
    }

    public class CSVTableWriter : TableWriter
    {
        public char Separator { get; set; } = ',';
        public object Write(Table input)
        {
            // Null cells print as nothing, and every row, the last included, ends with \n: rows
            // [a,b] and [c,null] give "a,b\nc,\n".
            var lines = "";
            for (var i = 0; i < input.Rows; i++)
            {
                for (var j = 0; j < input.Columns; j++)
                {
                    lines += input[i, j]?.ToString();
                    if (j < input.Columns - 1)
                        lines += Separator.ToString();
                }
                lines = lines + "\n";
            }
            return lines;
        }
    }

    public class TabulatedSpectrumReader : TableReader
    {
        public Table Parse(object input)
        {
            if (!(input is string))
                return null;
            // Tokens are taken in pairs as x and y, and integer division drops an odd last token,
            // so 5 tokens give 2 rows. double.TryParse uses the current culture. A pair where
            // either token fails leaves both of its cells null.
            var tokens = Regex.Split((input as string), @"\s").Where(str => !string.IsNullOrEmpty(str)).ToArray();
            if (tokens == null || tokens.Length == 0)
                return new Table(1, 2);
            var table = new Table(tokens.Length / 2, 2);
            for (var i = 0; i < table.Rows; i++)
            {
                var tryParseX = double.TryParse(tokens[2 * i], out var x);
                var tryParseY = double.TryParse(tokens[2 * i + 1], out var y);
                if (tryParseX && tryParseY)
                {
                    table[i, 0] = x;
                    table[i, 1] = y;
                }
            }
            return table;
        }
    }
    public class TabulatedSpectrumWriter : TableWriter
    {
        public object Write(Table table)
        {
            var result = "";
            for (var i = 0; i < table.Rows; i++)
            {
                for (var j = 0; j < table.Columns; j++)
                {
                    result += table[i, j]?.ToString();
                    // A tab follows every value except the last, and rows get no newline:
                    // [[1,2],[3,4]] gives "1\t2\t3\t4". The reader above splits this back into the
                    // same pairs.
                    if (i < table.Rows - 1 || j < table.Columns - 1)
                        result = result + "\t";
                }
            }
            return result;
        }
    }

    public class OceanTableReader : TableReader
    {
        public string[] ColumnNames{ get; set; }
        public Table Parse(object input)
        {
            var rows = new List<object[]>();
            if (input is XmlElement)
            {
                // Each child node is cast to XmlElement, so the input may contain only element
                // children. One row is read per child, and ColumnNames must be set before Parse. A
                // missing attribute reads as an empty string.
                foreach (XmlElement node in input as XmlElement)
                {
                    var row = new object[ColumnNames.Length];
                    for (var i = 0; i < row.Length; i++)
                        row[i] = node.GetAttribute(ColumnNames[i]);
                    rows.Add(row);
                }
                var table = new Table(rows.Count, ColumnNames.Length);
                for (var i = 0; i < rows.Count; i++)
                    Array.Copy(rows[i], table[i], ColumnNames.Length);
                return table;
            }
            return new Table();
        }
    }

    public class OceanTableWriter : TableWriter
    {
        public string[] ColumnNames { get; set; }
        public string Name { get; set; } = "table";
        public object Write(Table input)
        {
            // Returns null unless there is exactly one name per column. The output is a param
            // element of type list with one row element per table row. This is the shape
            // AssignParam creates empty for table parameters and that OceanTableReader reads back.
            if (ColumnNames == null || ColumnNames.Length != input.Columns)
                return null;
            var doc = new System.Xml.XmlDocument();
            var param = doc.CreateElement("param");
            param.SetAttribute("name", Name);
            param.SetAttribute("type", "list");
            for (var i = 0; i < input.Rows; i++)
            {
                var row = doc.CreateElement("row");
                for (var j = 0; j < input.Columns; j++)
                    row.SetAttribute(ColumnNames[j], input[i, j]?.ToString() ?? "");
                param.AppendChild(row);
            }
            return param;
        }
    }
}
