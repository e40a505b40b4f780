/*
 * Runs the hook helpers as the test tool would, in three steps. First, a DomainHelper reports
 * assembly loads through a native events object, and loads made before and after its Dispose show
 * which ones reach OnAssemblyLoaded. Then a demo form runs on its own STA thread, and SyncInvoke
 * and AsyncInvoke are handed native pointers to CallSalary and CallConvert, each with a FormCall
 * passed as a GCHandle number. Call turns that number back into the FormCall, so each handle stays
 * allocated until the main thread has the result. Last, MarshalHelper's converting calls work on
 * UserClassLib's classes with text values.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FensaRex.TestComplete5.Hook;
using HookHost;
using UserApp;

namespace Examples
{
    static partial class Program
    {
        // One call the tool makes on the form's UI thread; data points to it through a GCHandle.
        class FormCall
        {
            public frmDemo Form;
            public object[] Arguments;
            public object Result;
            /// <summary>
            /// Only CallSalary sets this, so the main thread can compare it with the UI thread's
            /// id.
            /// </summary>
            public int ThreadId;
            /// <summary>
            /// Only CallConvert sets this: AsyncInvoke returns without the result, so the main
            /// thread waits on it before reading Result.
            /// </summary>
            public ManualResetEvent Done = new ManualResetEvent(false);
        }

        static readonly MarshalHelper marshal = new MarshalHelper();
        /// <summary>
        /// The delegates are kept in static fields so they stay reachable while native code holds
        /// the pointers made from them, because GetFunctionPointerForDelegate does not keep a
        /// delegate alive.
        /// </summary>
        static readonly NativeCall salaryCall = CallSalary;
        static readonly NativeCall convertCall = CallConvert;
        static readonly AssemblyLoaded assemblyLoaded = OnAssemblyLoaded;

        static FormCall Call(long data)
        {
            // Reverses GCHandle.ToIntPtr(...).ToInt64() from HookHelpers, so the handle must still
            // be allocated when this runs.
            return (FormCall)GCHandle.FromIntPtr(new IntPtr(data)).Target;
        }

        // Arguments arrive as text and are converted by the "3" calls, as the tool's values are.
        static void CallSalary(long data)
        {
            FormCall call = Call(data);
            call.ThreadId = Thread.CurrentThread.ManagedThreadId;
            marshal.CallMethod3(typeof(frmDemo).GetMethod("SalaryInitialize"), call.Form, new object[] { call.Arguments[0], "0", "0", "0" });
            // The parameter types pick the SalaryCalculate overload that takes an int, fed the
            // full-years text. There is no Done.Set here because HookHelpers reads Result once
            // SyncInvoke returns.
            call.Result = marshal.CallMethod3(typeof(frmDemo).GetMethod("SalaryCalculate", new[] { typeof(int) }), call.Form, new object[] { call.Arguments[1] });
        }

        static void CallConvert(long data)
        {
            FormCall call = Call(data);
            call.Result = marshal.CallMethod3(typeof(frmDemo).GetMethod("SalaryConvert"), call.Form, call.Arguments);
            // Set only after Result is stored, so the waiting thread reads the finished value.
            call.Done.Set();
        }

        static void OnAssemblyLoaded(IntPtr loadedAssembly)
        {
            Console.WriteLine("  DomainHelper reported: " + ((Assembly)Marshal.GetObjectForIUnknown(loadedAssembly)).GetName().Name);
        }

        static long Pointer(NativeCall function)
        {
            return Marshal.GetFunctionPointerForDelegate(function).ToInt64();
        }

        // tcClrHookHelpers: the test tool's part. Arguments: salary base, full years, a sum and a rate to convert.
        static int HookHelpers(string[] args)
        {
            DomainHelper domain = new DomainHelper();
            domain.Initialize(AppDomain.CurrentDomain, ToolCallbacks.NewAppDomainEvents(assemblyLoaded));
            Console.WriteLine("loading UserClassLib");
            // UserClassLib loads while the DomainHelper is initialized and System.Xml.Linq loads
            // after its Dispose, so the console shows which loads reach OnAssemblyLoaded.
            Assembly.Load("UserClassLib");
            domain.Dispose();
            Console.WriteLine("loading System.Xml.Linq after Dispose");
            Assembly.Load("System.Xml.Linq, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

            frmDemo form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = new frmDemo();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // This must be set before Start, and the form's message loop needs an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The form variable is written on the UI thread, so waiting for Shown makes it
            // non-null here and the loop ready for the invokes.
            shown.WaitOne();

            WinFormsInvoke invoke = new WinFormsInvoke();
            Console.WriteLine("FindType(UserApp.frmDemo): " + invoke.FindType("UserApp.frmDemo"));
            Console.WriteLine("IsValidObject(form): " + invoke.IsValidObject(form));

            // args[0] is the mode name, so args[1] and args[2] are the base and the full years.
            // With args[3] and args[4] below, five arguments are needed.
            FormCall salary = new FormCall { Form = form, Arguments = new object[] { args[1], args[2] } };
            GCHandle handle = GCHandle.Alloc(salary);
            bool timeouted;
            invoke.SyncInvoke(form, ToolCallbacks.NewWinFormsInvoke(), Pointer(salaryCall), GCHandle.ToIntPtr(handle).ToInt64(), out timeouted);
            handle.Free();
            Console.WriteLine("SyncInvoke: SalaryCalculate = " + salary.Result + ", timeouted = " + timeouted
                + ", ran on the UI thread: " + (salary.ThreadId == ui.ManagedThreadId));

            FormCall convert = new FormCall { Form = form, Arguments = new object[] { args[3], args[4] } };
            handle = GCHandle.Alloc(convert);
            // The handle is freed only after Done is signaled, because AsyncInvoke returns before
            // the call has run.
            invoke.AsyncInvoke(form, ToolCallbacks.NewWinFormsInvoke(), Pointer(convertCall), GCHandle.ToIntPtr(handle).ToInt64());
            convert.Done.WaitOne();
            handle.Free();
            Console.WriteLine("AsyncInvoke: SalaryConvert = " + convert.Result);

            // Close must run on the form's thread. Closing the main form ends Application.Run
            // there, so Join returns.
            form.Invoke(new MethodInvoker(form.Close));
            ui.Join();
            Console.WriteLine("IsValidObject(closed form): " + invoke.IsValidObject(form));
            UserClassesThroughMarshalHelper(invoke);
            return 0;
        }

        // The converting calls on UserClassLib's classes, with values as the tool hands them over.
        static void UserClassesThroughMarshalHelper(WinFormsInvoke invoke)
        {
            Type workerType = invoke.FindType("UserClassLib.CWorker");
            object worker = marshal.CreateInstance(workerType);
            marshal.SetField3(workerType.GetField("FirstName"), worker, "Ann");
            // The date travels as text. 2025-06-14 is one day short of ten years after it, a
            // boundary for the full-year count.
            marshal.SetField3(workerType.GetField("JobStart"), worker, "2015-06-15");
            object years = marshal.CallMethod3(workerType.GetMethod("GetFullYearsByDate"), worker, new object[] { "2025-06-14" });
            Console.WriteLine("CWorker: FirstName = " + Describe(marshal.GetField3(workerType.GetField("FirstName"), worker))
                + ", JobStart = " + Describe(marshal.GetField3(workerType.GetField("JobStart"), worker)) + ", full years on 2025-06-14 = " + years);

            Type allTypes = invoke.FindType("UserClassLib.AllTypes");
            object all = marshal.CallConstructor3(allTypes.GetConstructor(Type.EmptyTypes), new object[0]);
            // The char array comes back as object[], and alpha[25] needs at least 26 elements.
            object[] alpha = (object[])marshal.GetField3(allTypes.GetField("fldCharArr_EnglishAlpha"), ((ObjectWrapper3)all).GetSource());
            Console.WriteLine("AllTypes.fldCharArr_EnglishAlpha: " + alpha.Length + " elements, " + alpha[0] + ".." + alpha[25]);
            marshal.SetField3(allTypes.GetField("fldStringArr"), ((ObjectWrapper3)all).GetSource(), new object[] { "one", "two" });
            object[] strings = (object[])marshal.GetField3(allTypes.GetField("fldStringArr"), ((ObjectWrapper3)all).GetSource());
            Console.WriteLine("AllTypes.fldStringArr set from object[]: " + Describe(strings[0]) + ", " + Describe(strings[1]));
        }

        static string Describe(object value)
        {
            ObjectWrapper3 wrapper = value as ObjectWrapper3;
            // Convert.ToString turns null into an empty string.
            return wrapper != null ? "ObjectWrapper3(" + wrapper.GetSource() + ")" : Convert.ToString(value);
        }
    }
}
