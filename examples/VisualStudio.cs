/*
 * Plays Visual Studio's side of the TestComplete test type, with the TIP and editor factory types
 * taken from the RegisterTestType attribute on TestCompletePackage. A .tc5test file is loaded
 * through the TIP, printed, saved and loaded back, and a fresh save of the reloaded test is
 * compared with the saved file. The same test is then shown in the editor pane inside a plain Form
 * and saved again if it was edited. Finally the adapter type named by the test runs it, and an
 * optional log file is shown through the result viewer.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using Microsoft.VisualStudio.TestTools.Tips.TuipPackage;
using Microsoft.VisualStudio.TestTools.Vsip;
using TestComplete5.VSI.Tests;

namespace Examples
{
    static partial class Program
    {
        static void PrintTest(TestCompleteTest test)
        {
            Console.WriteLine("test " + test.Name + ": project " + test.TestCompleteProjectFile + ", execute with " + test.ClientApp
                + ", config hash " + test.Configuration.ConfigHash);
            PrintItems(test.Configuration, "  ");
        }

        static void PrintItems(TestContainer container, string indent)
        {
            // Each item is itself a container, so the recursion prints its children two spaces
            // deeper: top items at "  ", theirs at "    ".
            for (int i = 0; i < container.TestsCount; i++)
            {
                TestsConfigurationItem item = container[i];
                Console.WriteLine(indent + (item.Enabled ? "[x] " : "[ ] ") + item.Name + " (" + item.Moniker + ") " + item.Description);
                PrintItems(item, indent + "  ");
            }
        }

        // TestComplete5.VSI: Visual Studio's part. Arguments: a .tc5test file, where to save it, and optionally a
        // log file for the result viewer. The editor window stays until it is closed; an edited test is
        // then saved through the TIP.
        static int VisualStudio(string[] args)
        {
            string location = Path.GetFullPath(args[1]), saved = Path.GetFullPath(args[2]);
            // The attribute is read by reflection, so without it registration is null and the next
            // line throws.
            RegisterTestTypeAttribute registration = (RegisterTestTypeAttribute)Attribute.GetCustomAttribute(typeof(TestCompletePackage), typeof(RegisterTestTypeAttribute));
            // new object[] { null } picks a constructor that takes one argument, where a null
            // array would pick the parameterless one.
            ITip tip = (ITip)Activator.CreateInstance(registration.TipType, new object[] { null });

            ICollection loaded = tip.Load(location, new ProjectData(), null);
            TestCompleteTest test = null;
            // Keeps the last test loaded, so an empty file leaves test null and PrintTest throws.
            foreach (TestCompleteTest t in loaded) test = t;
            PrintTest(test);
            tip.Save(new ITestElement[] { test }, saved, null);
            // Prints True when saving the reloaded test gives the same text as the saved file.
            foreach (TestCompleteTest again in tip.Load(saved, null, null))
                Console.WriteLine("saved and loaded back: " + File.ReadAllText(saved).Equals(SaveText(tip, again)));

            IVsEditorFactory factory = (IVsEditorFactory)Activator.CreateInstance(registration.EditorFactoryType, true);
            IntPtr view, data;
            string caption;
            Guid cmdUI;
            int flags;
            // Only view and caption are used afterwards, and view arrives as an IUnknown pointer.
            factory.CreateEditorInstance(0, location, null, null, 0, IntPtr.Zero, out view, out data, out caption, out cmdUI, out flags);
            TuipEditorWindowPane pane = (TuipEditorWindowPane)Marshal.GetObjectForIUnknown(view);
            // Out interface pointers carry a reference, released here once the managed pane is
            // held; data is released unused.
            Marshal.Release(view);
            Marshal.Release(data);
            pane.LoadTest(test);
            Form window = new Form();
            window.Text = caption + " - " + test.Name;
            window.ClientSize = new System.Drawing.Size(730, 460);
            pane.Control.Dock = DockStyle.Fill;
            window.Controls.Add(pane.Control);
            Console.WriteLine("editor open: click a state image or press Space to toggle, choose Execute With, then close the window");
            Application.Run(window);
            // Saves only when the editor control reports itself dirty, and writes the test the
            // pane holds.
            if (pane.Control.IsDirty)
            {
                tip.Save(new ITestElement[] { pane.Test }, saved, null);
                Console.WriteLine("edited test saved through the TIP to " + saved);
                foreach (TestCompleteTest edited in tip.Load(saved, null, null)) PrintTest(edited);
            }

            TestRunContext context = new TestRunContext(new RunConfiguration(new TestRun(Guid.NewGuid())));
            // test.Adapter holds the adapter's type name, and nonPublic true allows a non-public
            // default constructor.
            ITestAdapter adapter = (ITestAdapter)Activator.CreateInstance(Type.GetType(test.Adapter, true), true);
            adapter.Initialize(context);
            // Run gets the same context that Initialize received, and the outcome is read from
            // context.Result afterwards.
            adapter.Run(test, context);
            TestResult result = context.Result;
            Console.WriteLine("run: " + result.Outcome + ", " + result.ErrorMessage + ", took " + result.Duration.TotalMilliseconds + " ms");

            if (args.Length > 3)
            {
                TestCompleteResult viewed = new TestCompleteResult(new ComputerInfo(Environment.MachineName), Guid.NewGuid(), test);
                viewed.ResultFileName = Path.GetFullPath(args[3]);
                TestCompleteResultViewHost host = new TestCompleteResultViewHost();
                host.ResultControl.LoadResult(viewed);
                // The file named by the viewer's result must exist, or ReadAllText throws.
                Console.WriteLine("result viewer shows " + host.ResultControl.Result.ResultFileName + ": " + File.ReadAllText(host.ResultControl.Result.ResultFileName).Trim());
            }
            return 0;
        }

        static string SaveText(ITip tip, TestCompleteTest test)
        {
            // GetTempFileName creates the file that the save overwrites, and it is deleted once
            // its text has been read.
            string file = Path.GetTempFileName();
            tip.Save(new ITestElement[] { test }, file, null);
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }
    }
}
