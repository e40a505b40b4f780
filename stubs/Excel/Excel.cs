// Stand-in for Microsoft Excel, a host program that can't be had here. It answers to the ProgID
// "Excel.Application" with only the members that UserClassLib's CProject.CreateExcelReport calls:
// it keeps the cells it is given and prints each sheet that holds any when it is made visible.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ExcelStandIn
{
    [ProgId("Excel.Application")]
    public class Application
    {
        private readonly Workbooks workbooks = new Workbooks();
        private bool visible;

        public Workbooks Workbooks { get { return workbooks; } }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                if (!visible) return;
                foreach (Workbook book in workbooks.Books)
                    foreach (Worksheet sheet in book.Worksheets.All)
                        sheet.Print();
            }
        }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Books = new List<Workbook>();

        public Workbook Add()
        {
            Workbook book = new Workbook();
            Books.Add(book);
            return book;
        }
    }

    public class Workbook
    {
        // A new workbook has three sheets, numbered from 1 like Excel's.
        private readonly Sheets worksheets = new Sheets(3);

        public Sheets Worksheets { get { return worksheets; } }
    }

    public class Sheets
    {
        internal readonly Worksheet[] All;

        internal Sheets(int count)
        {
            All = new Worksheet[count];
            for (int i = 0; i < count; i++) All[i] = new Worksheet("Sheet" + (i + 1));
        }

        [IndexerName("Item")]
        public Worksheet this[int index] { get { return All[index - 1]; } }
    }

    public class Worksheet
    {
        private readonly SortedDictionary<int, SortedDictionary<int, object>> rows = new SortedDictionary<int, SortedDictionary<int, object>>();
        private readonly string name;

        internal Worksheet(string name) { this.name = name; }

        public Range Cells { get { return new Range(this, 0, 0); } }

        internal void Set(int row, int col, object value)
        {
            if (!rows.ContainsKey(row)) rows[row] = new SortedDictionary<int, object>();
            rows[row][col] = value;
        }

        internal object Get(int row, int col)
        {
            SortedDictionary<int, object> cells;
            object value;
            return rows.TryGetValue(row, out cells) && cells.TryGetValue(col, out value) ? value : null;
        }

        // One line a row that holds cells: its number, then the columns from 1 on, tab-separated.
        internal void Print()
        {
            if (rows.Count == 0) return;
            Console.WriteLine("Excel " + name + ":");
            foreach (KeyValuePair<int, SortedDictionary<int, object>> row in rows)
            {
                int last = 0;
                foreach (int col in row.Value.Keys) last = col;
                string[] text = new string[last];
                for (int col = 1; col <= last; col++) text[col - 1] = Convert.ToString(Get(row.Key, col));
                Console.WriteLine(row.Key + "\t" + string.Join("\t", text));
            }
        }
    }

    // Cells of a sheet: the whole sheet (row 0) or one cell.
    public class Range
    {
        private readonly Worksheet sheet;
        private readonly int row, col;

        internal Range(Worksheet sheet, int row, int col)
        {
            this.sheet = sheet;
            this.row = row;
            this.col = col;
        }

        [IndexerName("Item")]
        public Range this[int rowIndex, int colIndex] { get { return new Range(sheet, rowIndex, colIndex); } }

        public object Value
        {
            get { return sheet.Get(row, col); }
            set { sheet.Set(row, col, value); }
        }
    }
}
