/*
 * Locates the runner executable through the registry, launches it for one solution with a fixed
 * argument string, and collects its non-empty standard output lines as message items. Execute
 * rebuilds the log from empty on each call, so Log should be read after Execute returns. A launch
 * error is kept as an error item. The result is true only when the process started and exited with
 * code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TC5
{
    public class TCExecutor
    {
        private string m_SolutionFile;
        private string m_AdditionalOptions;
        private string m_LogFile;
        private bool m_GUIInteractive;
        private TCLogItem[] m_Log;
        public TCExecutor(string SolutionFile, string AdditionalOptions, string LogFile, 
            bool GUIInteractive)
        {
            m_SolutionFile = SolutionFile;
            m_AdditionalOptions = AdditionalOptions;
            m_GUIInteractive = GUIInteractive;
            m_LogFile = LogFile;
        }
        public bool Execute()
        {
            // The log is reset first so it never carries items from an earlier call and is
            // non-null even on the early return below.
            m_Log = new TCLogItem[0];
            string tcPath = TCPath(m_GUIInteractive);
            // TCPath returns an empty string when the registry key is absent, and in that case no
            // log item is added.
            if (tcPath == "")
            {
                return false;
            }
            // With SolutionFile C:\s.pjs, AdditionalOptions /x and LogFile r.log this yields /Run
            // /Exit /ns /SilentMode "C:\s.pjs" /x /el:"r.log". A null AdditionalOptions adds
            // nothing to the string.
            string args = "/Run /Exit /ns /SilentMode \"" + m_SolutionFile + "\" ";
            args += m_AdditionalOptions;
            if (!string.IsNullOrEmpty(m_LogFile))
            {
                args = args + " /el:\"" + m_LogFile + "\"";
            }
            Process tcProcess = new Process();
            tcProcess.StartInfo.FileName = TCPath(m_GUIInteractive);
            tcProcess.StartInfo.Arguments = args;
            tcProcess.StartInfo.CreateNoWindow = true;
            tcProcess.StartInfo.RedirectStandardOutput = true;
            tcProcess.StartInfo.UseShellExecute = false;
            try
            {
                if (tcProcess.Start())
                {
                    // Output is read to the end of the stream before WaitForExit, so the child
                    // cannot block on a full stdout pipe while this side waits for it to exit.
                    while (!tcProcess.StandardOutput.EndOfStream)
                    {
                        string line = tcProcess.StandardOutput.ReadLine();
                        if (line != "")
                        {
                            AddLogItem(new TCLogItem(line, TCLogItemType.itMessage));
                        }
                    }
                    tcProcess.WaitForExit();
                    return tcProcess.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception E)
            {
                // Start throws Win32Exception when the executable cannot be launched. The message
                // becomes an error item and Execute falls through to return false.
                AddLogItem(new TCLogItem(E.Message, TCLogItemType.itError));
            }
            finally
            {
                tcProcess.Dispose();
            }
            return false;
        }

        public TCLogItem[] Log
        {
            get { return m_Log; }
        }
        /// <summary>
        /// Picks the interactive or non-interactive setup key under HKEY_LOCAL_MACHINE and appends
        /// the matching executable name to its RootDir bin folder. It returns an empty string if
        /// the key does not exist.
        /// </summary>
        public static string TCPath(bool GUIInteractive)
        {
            string result = "";
            // Open registry key
            Microsoft.Win32.RegistryKey rootKey;
            if (GUIInteractive)
            {
                rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\FensaRex\\Test Complete\\5.0\\Setup");
            }
            else
            {
                rootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\FensaRex\\Test Execute\\5.0\\Setup");
            }
            if (rootKey != null)
            {
                result = rootKey.GetValue("RootDir").ToString();
                if (GUIInteractive)
                {
                    result += "\\bin\\TestComplete.exe";
                }
                else
                {
                    result += "\\bin\\TestExecute.exe";
                }
                rootKey.Close();
            }
            return result;
        }



        /// <summary>
        /// Grows the array by one full copy per item, keeping items in arrival order.
        /// </summary>
        private void AddLogItem(TCLogItem item)
        {
            TCLogItem[] arr = new TCLogItem[m_Log.Length + 1];
            m_Log.CopyTo(arr, 0);
            arr[m_Log.Length] = item;
            m_Log = arr;
        }
 

    }
}
