/*
 * Runs a solution file through an external test runner as an MSBuild task and relays the runner's
 * output into the build log. Execute gets the executable path from TCExecutor.TCPath and has a
 * TCExecutor run it. It then replays each collected TCLogItem as an MSBuild error, message or
 * warning according to its type. StopIfFail decides whether a failed run fails the build or only
 * warns, and Succeeded exposes the raw run result either way.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Win32;

namespace TC5
{
    public class ExecuteSolution : Task 
    {
        private string m_SolutionFile;
        private string m_LogFile;
        private bool m_Succeeded;
        private string m_AdditionalOptions;
        /// <summary>
        /// Defaults to true, so a failed run fails the build unless the project sets StopIfFail to
        /// false.
        /// </summary>
        private bool m_StopIfFail = true;
        /// <summary>
        /// Defaults to true, which makes TCPath choose the interactive executable over the
        /// non-interactive one.
        /// </summary>
        private bool m_GUIInteractive = true;
        
        public ExecuteSolution()
        {
        }
        public override bool Execute()
        {
            try
            {
                Log.LogMessage("Executing Solution: " + m_SolutionFile);
                Log.LogMessage("Executable: " + TCExecutor.TCPath(m_GUIInteractive));
                Log.LogMessage("Additional options: " + m_AdditionalOptions);
                TCExecutor Executor = new TCExecutor(m_SolutionFile, m_AdditionalOptions, m_LogFile, 
                    m_GUIInteractive);
                // Succeeded is stored before the log is replayed, so the output property reflects
                // the real run result even when the task itself returns true.
                m_Succeeded = Executor.Execute();
                if (Executor.Log != null)
                {
                    foreach (TCLogItem Item in Executor.Log)
                    {
                        switch (Item.ItemType)
                        {
                            case TCLogItemType.itError:
                                Log.LogError(Item.Message);
                                break;
                            case TCLogItemType.itMessage:
                                Log.LogMessage(Item.Message);
                                break;
                            case TCLogItemType.itWarning:
                                Log.LogWarning(Item.Message);
                                break;
                        }
                    }
                }
                // There are three outcomes. A failure with StopIfFail returns false, and a success
                // returns true. A failure without StopIfFail logs only a warning and still returns
                // true, so the build continues.
                if (!m_Succeeded && m_StopIfFail)
                {
                    Log.LogError("Execution failed");
                    return m_Succeeded;
                }
                else if (m_Succeeded)
                {
                    Log.LogMessage("Execution succeeded");
                }
                else
                {
                    Log.LogWarning("Execution failed");
                }
                return true;
            }
            catch (System.Exception E)
            {
                // Any exception thrown while locating or running the executable fails the task,
                // whatever StopIfFail says.
                Log.LogErrorFromException(E);
                return false;
            }
        }
        [Required]
        public string SolutionFile
        {
            get { return m_SolutionFile; }
            set { m_SolutionFile = value; }
        }
        public bool StopIfFail
        {
            get { return m_StopIfFail; }
            set { m_StopIfFail = value; }
        }
        public string AdditionalOptions
        {
            get { return m_AdditionalOptions; }
            set { m_AdditionalOptions = value; }
        }
        public string LogFile
        {
            get { return m_LogFile; }
            set { m_LogFile = value; }
        }
        public bool GUIInteractive
        {
            get { return m_GUIInteractive; }
            set { m_GUIInteractive = value; }
        }
        [Output]
        public bool Succeeded
        {
            get { return m_Succeeded; }
        }
 
    }
}
