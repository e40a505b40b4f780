/*
 * Picks one demo by the first argument and returns its exit code. The demos live in the other
 * parts of this partial class, and a missing or unknown name prints the usage and returns 2.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace Examples
{
    static partial class Program
    {
        static int Main(string[] args)
        {
            // With no arguments the switch gets "", which no case matches, so args[0] is never
            // read out of range.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "TestComplete": return UnitTestQueue(args);
                case "tcClrHookHelpers": return HookHelpers(args);
                case "tcAttributeReader": return FixtureList(args);
                case "TestComplete5.VSI": return VisualStudio(args);
                case "UserClassLib": return UserClasses(args);
            }
            Console.Error.WriteLine("usage: Examples.exe TestComplete|tcClrHookHelpers|tcAttributeReader|TestComplete5.VSI|UserClassLib ...");
            return 2;
        }

        // TestComplete: the tool's part: a test assembly queues its classes, the tool reads them twice.
        // Arguments: type names to queue.
        static int UnitTestQueue(string[] args)
        {
            Type[] types = new Type[args.Length - 1];
            // throwOnError makes an unknown name throw, and a type outside this assembly and
            // mscorlib needs its assembly-qualified name.
            for (int i = 1; i < args.Length; i++) types[i - 1] = Type.GetType(args[i], true);
            TestComplete.UnitTesting.AddClasses(types);
            // Reading twice into fresh lists shows whether the first read empties the queue.
            for (int read = 1; read <= 2; read++)
            {
                ArrayList list = new ArrayList();
                TestComplete.UnitTesting.ReadClsToUnitTesting(list);
                Console.WriteLine("read " + read + ": " + list.Count + " class(es)");
                foreach (Type t in list) Console.WriteLine("  " + t.FullName);
            }
            return 0;
        }

        // tcAttributeReader: the tool's part: attach to the assembly at the given path, list its NUnit fixtures,
        // detach.
        static int FixtureList(string[] args)
        {
            tcAttributeReader.IaqAttributeReader reader = new tcAttributeReader.AttributeReader();
            string error;
            // args[1] is the assembly path. On failure the reader's error text is printed and 1 is
            // returned without Detach.
            if (!reader.AttachToAssembly(args[1], out error))
            {
                Console.WriteLine("cannot attach: " + error);
                return 1;
            }
            Console.Write(reader.GetTestFixtures());
            reader.Detach();
            return 0;
        }

        // UserClassLib: arguments: job start (yyyy-mm-dd), date to pay on (yyyy-mm-dd), then optionally a
        // salary base and a sheet number for the Excel report.
        static int UserClasses(string[] args)
        {
            // InvariantCulture keeps yyyy-mm-dd parsing independent of the machine's culture.
            DateTime start = DateTime.Parse(args[1], CultureInfo.InvariantCulture);
            DateTime payDay = DateTime.Parse(args[2], CultureInfo.InvariantCulture);
            Console.WriteLine(new UserClassLib.AllTypes().GetClassState());

            UserClassLib.CTeam team = new UserClassLib.CTeam();
            UserClassLib.CProject project = (UserClassLib.CProject)team.Projects.GetValue(0);
            // Takes the worker at index LeaderID in the first project's Workers.
            UserClassLib.CWorker worker = (UserClassLib.CWorker)project.Workers.GetValue(project.LeaderID);
            worker.FirstName = "Ann";
            worker.LastName = "Smith";
            worker.Position = "Developer";
            worker.JobStart = start;
            team.Leader.FirstName = "Bob";
            team.Leader.JobStart = start.AddYears(-2);
            // Only the base comes from the command line, and the three other salary values are 0.
            if (args.Length > 3) worker.Salary.Initialize(int.Parse(args[3]), 0, 0, 0);
            Console.WriteLine(team.TeamName + " / " + project.ProjectName);
            foreach (UserClassLib.CWorker w in new[] { worker, team.Leader })
            {
                // InvariantCulture prints the numbers with a dot as the decimal separator whatever
                // the machine's culture.
                Console.WriteLine(w.FirstName + ": " + w.GetFullYearsByDate(payDay) + " full year(s), salary "
                    + w.CalculateSalary(payDay).ToString(CultureInfo.InvariantCulture)
                    + ", in another currency at 0.9: " + w.Salary.Convert((float)w.CalculateSalary(payDay), 0.9f).ToString(CultureInfo.InvariantCulture));
            }
            // Excel is not installed here: loading its stand-in plays that part.
            Assembly.Load("ExcelStandIn");
            // The sheet number defaults to 1 when args[4] is absent.
            project.CreateExcelReport(args.Length > 4 ? int.Parse(args[4]) : 1, 1);
            return 0;
        }
    }
}
