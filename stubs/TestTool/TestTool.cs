// Stand-in for the test tool's two executables, TestComplete.exe and TestExecute.exe: a host program
// that is not rebuilt. register-tool.sh installs it under both names. It takes the command line that
// TC5's ExecuteSolution builds, prints a line for what it runs (the solution's name, its size and
// its first line), writes the log file that /el: names, and exits 0 when the solution file can be
// read, 1 with a message when it cannot.
using System;
using System.IO;

namespace TestTool
{
    static class Program
    {
        static int Main(string[] args)
        {
            string edition = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0].Replace('\\', '/'));
            string solution = null, log = null, options = "";
            foreach (string arg in args)
            {
                if (arg.StartsWith("/el:", StringComparison.OrdinalIgnoreCase)) log = arg.Substring(4);
                else if (arg == "/Run" || arg == "/Exit" || arg == "/ns" || arg == "/SilentMode") continue;
                else if (solution == null) solution = arg;
                else options += " " + arg;
            }
            string[] lines;
            string result;
            int code;
            try
            {
                lines = File.ReadAllLines(solution);
                result = string.Format("{0}: ran {1} ({2} line(s){3}){4}", edition, Path.GetFileNameWithoutExtension(solution),
                    lines.Length, lines.Length > 0 ? ", first: " + lines[0] : "", options == "" ? "" : ", options:" + options);
                code = 0;
            }
            catch (Exception e)
            {
                result = string.Format("{0}: cannot read solution {1}: {2}", edition, solution, e.Message);
                code = 1;
            }
            Console.WriteLine(result);
            if (log != null) File.WriteAllText(log, result + Environment.NewLine + "exit code " + code + Environment.NewLine);
            return code;
        }
    }
}
