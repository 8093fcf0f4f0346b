/*
 * Tests Table editing along with its readers and writers: insertion, concatenation, regions, CSV
 * text, tabulated spectrum text and table XML nodes.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace Ocean.Tests
{
    public class TableTests
    {
        /// <summary>
        /// Each cell holds row times ten plus column, so 31 is row 3, column 1, which makes shifts
        /// visible.
        /// </summary>
        static Table Numbered(int rows, int columns)
        {
            var table = new Table(rows, columns);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < columns; j++)
                    table[i, j] = i * 10 + j;
            return table;
        }

        [Fact]
        public void InsertingRowsAndColumnsShiftsTheCells()
        {
            var table = Numbered(5, 2);
            // Two null rows go in at index 1 and push the old rows down, giving 0, null, null, 10,
            // 20, 30, 40.
            table.InsertRows(1, 2);
            Assert.Equal(7, table.Rows);
            Assert.Equal(new object[] { 0, null, null, 10, 20, 30, 40 }, Enumerable.Range(0, 7).Select(i => table[i, 0]));

            table.InsertColumns(0);
            Assert.Equal(new object[] { null, 0, 1 }, table[0]);
            // An index past the last row leaves the table unchanged.
            table.InsertRows(9);
            Assert.Equal(7, table.Rows);

            // Concat stacks rows, 1 + 2 = 3, widens to the widest input and pads short rows with
            // null.
            var concat = Table.Concat(Numbered(1, 3), Numbered(2, 1));
            Assert.Equal(3, concat.Rows);
            Assert.Equal(3, concat.Columns);
            Assert.Equal(new object[] { 10, null, null }, concat[2]);

            var fixedTable = new Table(1, 1) { FixedColumns = true };
            // With fixed columns, the region adds rows but drops its second column.
            fixedTable.SetRegion(0, 0, Numbered(2, 2));
            Assert.Equal(1, fixedTable.Columns);
            Assert.Equal(10, fixedTable[1, 0]);

            var mixed = new Table(1, 2);
            mixed[0, 0] = "a";
            mixed[0, 1] = 2.5;
            Assert.Equal(new object[] { "a", 2.5 }, mixed.GetRegion(0, 0, 1, 2, false)[0]);
        }

        [Fact]
        public void CsvAndSpectrumTextRoundTrip()
        {
            // The blank line is skipped and the short row is padded with null. The writer emits
            // null as empty and ends each row with a newline.
            var table = new CSVTableReader().Parse("a,b\n\nc");
            Assert.Equal(2, table.Rows);
            Assert.Null(table[1, 1]);
            Assert.Equal("a,b\nc,\n", new CSVTableWriter().Write(table));
            Assert.Null(new CSVTableReader().Parse(3));

            // Numbers pair up across spaces, tabs and lines. The unpaired 600 is dropped, and
            // values parse as doubles.
            var spectrum = new TabulatedSpectrumReader().Parse("400 0.5\n500\t1 600");
            Assert.Equal(2, spectrum.Rows);
            Assert.Equal(1.0, spectrum[1, 1]);
            Assert.Equal("400\t0.5\t500\t1", new TabulatedSpectrumWriter().Write(spectrum));
        }

        [Fact]
        public void TableNodesRoundTrip()
        {
            var writer = new OceanTableWriter { ColumnNames = new[] { "x", "y" }, Name = "points" };
            var node = (XmlElement)writer.Write(Numbered(2, 2));
            Assert.Equal("points", node.GetAttribute("name"));
            // The reader matches columns by name: y takes source column 1, giving "11", and the
            // absent z gives an empty string, with values returned as text.
            var table = new OceanTableReader { ColumnNames = new[] { "y", "z" } }.Parse(node);
            Assert.Equal(new object[] { "11", "" }, table[1]);
            Assert.Null(new OceanTableWriter { ColumnNames = new[] { "x" } }.Write(Numbered(1, 2)));
        }
    }
}
