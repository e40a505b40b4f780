using System;
using System.Reflection;

namespace UserClassLib
{
    // CProject class
    public class CProject
    {
        // Methods for public usage
        public CProject()
        {
            // create initial state
            CWorker w = new CWorker();
            // Workers is typed for CWorker and starts with one default worker. SetValue with
            // another type throws.
            this.Workers = Array.CreateInstance(w.GetType(), 1);
            this.Workers.SetValue(w, 0);
            w = null;
            // Index 0 is the only slot filled at creation.
            this.LeaderID = 0;
            this.ProjectName = "New project";
        }
        public void CreateExcelReport(int xlsSheet, int HeaderLine)
        // write the project's workers into sheet xlsSheet of a new Excel workbook
        {
            // Excel is driven late-bound through its ProgID, so the same calls reach any
            // automation server registered as "Excel.Application".
            object l_xls = Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application", "");
            object l_book = Late(Late(l_xls, "Workbooks", BindingFlags.GetProperty), "Add", BindingFlags.InvokeMethod);
            object l_sheet = Late(Late(l_book, "Worksheets", BindingFlags.GetProperty), "Item", BindingFlags.GetProperty, xlsSheet);
            // The header line names the columns; each worker takes the next row below it.
            object[] l_header = { "First name", "Last name", "Nick name", "Division", "Position", "Job start" };
            SetRow(l_sheet, HeaderLine, l_header);
            for (int i = 0; i < this.Workers.Length; i++)
            {
                CWorker w = (CWorker)this.Workers.GetValue(i);
                SetRow(l_sheet, HeaderLine + 1 + i, new object[] { w.FirstName, w.LastName, w.NickName, w.Division, w.Position, w.JobStart });
            }
            Late(l_xls, "Visible", BindingFlags.SetProperty, true);
        }

        // Methods for internal usage
        private static void SetRow(object sheet, int row, object[] values)
        {
            object l_cells = Late(sheet, "Cells", BindingFlags.GetProperty);
            for (int col = 0; col < values.Length; col++)
                Late(Late(l_cells, "Item", BindingFlags.GetProperty, row, col + 1), "Value", BindingFlags.SetProperty, values[col]);
        }
        private static object Late(object target, string name, BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }

        // Data for public usage
        public string ProjectName;
        public int LeaderID;
        public System.Array Workers;
    }
}
