/*
 * Checks UserClassLib's data classes through their public members: the default values and state
 * text of AllTypes, CWorker's count of full years and its salary, CSalary's formulas, the defaults
 * built into CProject and CTeam, and CProject's report. The report's console output is captured
 * and split into lines, so each row can be compared as text.
 */
using System;
using System.IO;
using System.Reflection;
using UserClassLib;
using Xunit;

namespace Tests
{
    public class UserClassLibTests
    {
        [Fact]
        public void AllTypesDefaultsAndState()
        {
            AllTypes all = new AllTypes();
            Assert.Equal("This is an array of chars", new string(all.fldCharArr));
            Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWXYZ", new string(all.fldCharArr_EnglishAlpha));
            Assert.Null(all.fldStringArr);
            string state = all.GetClassState();
            // The double line is formatted at run time with the current culture's "E" format
            // rather than written out, so the expectation follows the culture of the run.
            Assert.StartsWith("Integer   : 123456789\nDouble (E): " + 1.2E+21.ToString("E"), state);
            Assert.EndsWith("\nString    : This is a string\nChar      : A", state);
        }

        [Fact]
        public void WorkerFullYearsAndSalary()
        {
            CWorker worker = new CWorker();
            worker.JobStart = new DateTime(2015, 6, 15);
            Assert.Equal(10, worker.GetFullYearsByDate(new DateTime(2025, 6, 15)));
            // Ten full years give (1 + 10 / 5.0) × 5000 / 2 = 3 × 2500 = 7500.
            Assert.Equal((1 + 10 / 5.0) * 5000 / 2, worker.CalculateSalary(new DateTime(2025, 6, 15)));
        }

        [Fact]
        public void FullYearsCountOnlyReachedAnniversaries()
        {
            CWorker worker = new CWorker();
            worker.JobStart = new DateTime(2015, 6, 15);
            // A year counts only once its anniversary is reached. A day before the tenth
            // anniversary gives 9. A date earlier in the starting year gives 0, and a date in the
            // year before gives -1.
            Assert.Equal(9, worker.GetFullYearsByDate(new DateTime(2025, 6, 14)));
            Assert.Equal(9, worker.GetFullYearsByDate(new DateTime(2025, 5, 30)));
            Assert.Equal(10, worker.GetFullYearsByDate(new DateTime(2025, 7, 1)));
            Assert.Equal(0, worker.GetFullYearsByDate(new DateTime(2015, 1, 1)));
            Assert.Equal(-1, worker.GetFullYearsByDate(new DateTime(2014, 12, 31)));
        }

        [Fact]
        public void SalaryCalculateConvertInitialize()
        {
            CSalary salary = new CSalary();
            // Without Initialize, Calculate(3) is expected to give 4000 and Calculate(5, 10000)
            // 10000. After Initialize(4000, 0, 300, 100), zero years gives 2000 + 300 - 100 =
            // 2200.
            Assert.Equal(8000 / 2.0, salary.Calculate(3));
            Assert.Equal(20000 / 2.0, salary.Calculate(5, 10000));
            Assert.Equal(2.5f, salary.Convert(2f, 1.25f));
            salary.Initialize(4000, 0, 300, 100);
            Assert.Equal(4000 / 2.0 + 300 - 100, salary.Calculate(0));
        }

        [Fact]
        public void ProjectAndTeamDefaults()
        {
            CProject project = new CProject();
            Assert.Equal("New project", project.ProjectName);
            // A new project holds a CWorker[] with one entry and leader ID 0. A new team holds one
            // project, whose worker must be a different instance from the team leader.
            Assert.Equal(typeof(CWorker), project.Workers.GetType().GetElementType());
            Assert.Single(project.Workers);
            Assert.Equal(0, project.LeaderID);
            CTeam team = new CTeam();
            Assert.Equal("New team", team.TeamName);
            CProject teamProject = Assert.IsType<CProject>(Assert.Single(team.Projects));
            Assert.NotSame(teamProject.Workers.GetValue(0), team.Leader);
            // New workers start at default(DateTime), as the report rows show, so both salaries
            // are taken at zero full years: (1 + 0) × 5000 / 2 = 2500.
            Assert.Equal(2500, team.Leader.CalculateSalary(team.Leader.JobStart));
            Assert.Equal(2500, ((CWorker)teamProject.Workers.GetValue(0)).CalculateSalary(new DateTime(1, 12, 31)));
        }

        static string[] Report(CProject project, int sheet, int header)
        {
            // Assembly.Load throws if the ExcelStandIn assembly can't be resolved, and this
            // happens before any output is redirected.
            Assembly.Load("ExcelStandIn");
            TextWriter old = Console.Out;
            StringWriter text = new StringWriter();
            // Console.Out is swapped for a StringWriter while the report runs and is restored in
            // finally, even if CreateExcelReport throws. The text is then normalized to \n line
            // ends, trailing newlines are dropped, and it is split into lines.
            Console.SetOut(text);
            try { project.CreateExcelReport(sheet, header); }
            finally { Console.SetOut(old); }
            return text.ToString().Replace("\r", "").TrimEnd('\n').Split('\n');
        }

        [Fact]
        public void ExcelReportWritesHeaderAndOneRowPerWorker()
        {
            CProject project = new CProject();
            CWorker second = new CWorker();
            second.FirstName = "Ann";
            second.Division = "QA";
            // Keeps the project's default worker first and adds a second one, so the rows follow
            // array order.
            project.Workers = new[] { (CWorker)project.Workers.GetValue(0), second };
            string[] lines = Report(project, 2, 3);
            // Sheet 2 gives the title line. Header row 3 is followed by rows 4 and 5, one per
            // worker, with empty fields for unset strings and default(DateTime) as the job start.
            Assert.Equal(new[]
            {
                "Excel Sheet2:",
                "3\tFirst name\tLast name\tNick name\tDivision\tPosition\tJob start",
                "4\t\t\t\t\t\t" + default(DateTime),
                "5\tAnn\t\t\tQA\t\t" + default(DateTime),
            }, lines);
        }
    }
}
