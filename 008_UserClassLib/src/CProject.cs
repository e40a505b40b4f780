using System;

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
        {
        }

        // Data for public usage
        public string ProjectName;
        public int LeaderID;
        public System.Array Workers;
    }
}
