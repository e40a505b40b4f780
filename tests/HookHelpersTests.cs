/*
 * Tests three hook helpers. DomainHelper reports each assembly loaded into an AppDomain to a
 * callback object until it is disposed. MarshalHelper creates objects and reads, writes and calls
 * members through reflection; its "3" variants also convert tool-side values (strings, numbers,
 * ObjectWrapper3, object arrays) into CLR types and convert results back. WinFormsInvoke runs a
 * native function pointer on a form's UI thread, either waiting with a timeout or without waiting.
 * Delegates passed as pointers are kept in static fields or by GC.KeepAlive, so they still exist
 * when native code calls them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FensaRex.TestComplete5.Hook;
using HookHost;
using UserApp;
using Xunit;

namespace Tests
{
    public class DomainHelperTests
    {
        static readonly List<string> reported = new List<string>();
        /// <summary>
        /// The callback gets an IUnknown pointer, turns it back into the Assembly and records its
        /// simple name.
        /// </summary>
        static readonly AssemblyLoaded onLoad = p => reported.Add(((Assembly)Marshal.GetObjectForIUnknown(p)).GetName().Name);

        [Fact]
        public void ReportsLoadedAssembliesUntilDisposed()
        {
            // Loading from bytes maps a new copy on each Assembly.Load, so each load raises the
            // load event even though UserClassLib is already loaded.
            byte[] image = File.ReadAllBytes(typeof(UserClassLib.CWorker).Assembly.Location);
            DomainHelper helper = new DomainHelper();
            helper.Initialize(AppDomain.CurrentDomain, ToolCallbacks.NewAppDomainEvents(onLoad));
            Assembly.Load(image);
            helper.Dispose();
            Assembly.Load(image);
            // Only the load before Dispose is reported; the second load after Dispose adds
            // nothing.
            Assert.Single(reported, "UserClassLib");
            // Initialize casts its second argument, so a plain object throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => new DomainHelper().Initialize(AppDomain.CurrentDomain, new object()));
        }
    }

    public class MarshalHelperTests
    {
        public enum Color { Red = 1, Green = 2 }
        [Flags] public enum Style { Bold = 1, Italic = 2 }

        /// <summary>
        /// Each property shape is one case for the property filter: an indexer, read-only, a
        /// private setter and write-only.
        /// </summary>
        public class Sample
        {
            public int Number;
            public Color Shade;
            public Color[] Shades;
            public int[,] Grid;
            public Sample Next;
            public Sample() { }
            public Sample(int number, Color shade) { Number = number; Shade = shade; }
            public string Describe(int times, Color shade) { return times + " x " + shade; }
            public int this[int i] { get { return i; } }
            public int ReadOnly { get { return 1; } }
            public int HalfPublic { get { return 1; } private set { } }
            public int WriteOnly { set { } }
            public override string ToString() { return "sample"; }
        }

        readonly MarshalHelper helper = new MarshalHelper();

        [Fact]
        public void CreatesCallsAndConvertsForTheTool()
        {
            object sample = helper.CreateInstance(typeof(Sample));
            helper.SetField(typeof(Sample).GetField("Number"), sample, helper.BoxInt32(7));
            Assert.Equal(7, helper.UnboxInt32(helper.GetField(typeof(Sample).GetField("Number"), sample)));
            Assert.Equal("3 x Green", helper.CallMethod(typeof(Sample).GetMethod("Describe"), sample, new object[] { 3, Color.Green }));
            Sample made = (Sample)helper.CallConstructor(typeof(Sample).GetConstructor(new[] { typeof(int), typeof(Color) }), new object[] { 2, Color.Red });
            Assert.Equal(2, made.Number);

            // CallMethod3 converts "4" to int and "green" to Color.Green ignoring case, writes the
            // converted values back into args, and wraps the string result in ObjectWrapper3.
            object[] args = { "4", "green" };
            ObjectWrapper3 text = (ObjectWrapper3)helper.CallMethod3(typeof(Sample).GetMethod("Describe"), sample, args);
            Assert.Equal("4 x Green", text.GetSource());
            Assert.Equal(new object[] { 4, Color.Green }, args);
            // The double 5.0 becomes the int 5 and "Red" is parsed by name before the constructor
            // runs.
            ObjectWrapper3 built = (ObjectWrapper3)helper.CallConstructor3(typeof(Sample).GetConstructor(new[] { typeof(int), typeof(Color) }), new object[] { 5.0, "Red" });
            Assert.Equal(5, ((Sample)built.GetSource()).Number);

            object array = helper.NewArray(typeof(string), 2);
            helper.SetArrayValue(array, "b", 1);
            Assert.Equal(2, helper.GetArrayLength(array));
            Assert.Equal("b", helper.GetArrayValue(array, 1));
            WeakReference weak = helper.CreateWeakReference(sample);
            Assert.Same(sample, helper.GetWeakReferenceTarget(weak));
            Assert.True(helper.IsReferenceEquals(sample, helper.GetWeakReferenceTarget(weak)));
            // A flags value is formatted as "Bold, Italic", and names are parsed ignoring case.
            Assert.Equal("Bold, Italic", helper.GetEnumString(typeof(Style), Style.Bold | Style.Italic));
            Assert.Equal(Style.Italic, helper.ParseEnumString(typeof(Style), "italic"));
            Assert.Equal(typeof(Sample), helper.GetTypeForObject(sample));

            Type returnType;
            Type[] paramTypes;
            helper.GetMethodInformation(typeof(Sample).GetMethod("Describe"), out returnType, out paramTypes);
            Assert.Equal(typeof(string), returnType);
            Assert.Equal(new[] { typeof(int), typeof(Color) }, paramTypes);
            // For a constructor, the declaring type is reported as the return type.
            helper.GetMethodInformation(typeof(Sample).GetConstructor(Type.EmptyTypes), out returnType, out paramTypes);
            Assert.Equal(typeof(Sample), returnType);
        }

        [Fact]
        public void ChangeType3ConvertsArraysEnumsAndHandles()
        {
            Sample sample = new Sample();
            // Enum fields accept a name in any case ("GREEN") or an integer value (1 gives Red).
            helper.SetField3(typeof(Sample).GetField("Shade"), sample, "GREEN");
            Assert.Equal(Color.Green, sample.Shade);
            helper.SetField3(typeof(Sample).GetField("Shade"), sample, 1);
            Assert.Equal(Color.Red, sample.Shade);
            // Each element is converted on its own: "red" by name, 2 by value, and the wrapper is
            // unwrapped to "Green" and then parsed.
            helper.SetField3(typeof(Sample).GetField("Shades"), sample, new object[] { "red", 2, new ObjectWrapper3("Green") });
            Assert.Equal(new[] { Color.Red, Color.Green, Color.Green }, sample.Shades);
            helper.SetField3(typeof(Sample).GetField("Shades"), sample, null);
            Assert.Null(sample.Shades);

            // A 2 by 3 array whose first dimension starts at 1. Element i goes to [1 + i % 2, i /
            // 2]: i = 5 gives [2,2] = "50", and i = 1 gives [2,0] = "10".
            Array grid = Array.CreateInstance(typeof(object), new[] { 2, 3 }, new[] { 1, 0 });
            for (int i = 0; i < 6; i++) grid.SetValue((i * 10).ToString(), 1 + i % 2, i / 2);
            helper.SetField3(typeof(Sample).GetField("Grid"), sample, grid);
            // The conversion keeps the lower bounds and parses each string into an int.
            Assert.Equal(1, sample.Grid.GetLowerBound(0));
            Assert.Equal(50, sample.Grid[2, 2]);
            Assert.Equal(10, sample.Grid[2, 0]);

            Sample next = new Sample();
            // A wrapper is unwrapped, so the field gets the same Sample, not a copy.
            helper.SetField3(typeof(Sample).GetField("Next"), sample, new ObjectWrapper3(next));
            Assert.Same(next, sample.Next);
            // A string that cannot be parsed lets the FormatException through.
            Assert.Throws<FormatException>(() => helper.SetField3(typeof(Sample).GetField("Number"), sample, "many"));
        }

        [Fact]
        public void ConvertResult3KeepsPrimitivesNamesEnumsAndWrapsTheRest()
        {
            Sample sample = new Sample(3, Color.Green);
            sample.Shades = new[] { Color.Red };
            sample.Next = null;
            // An int comes back as is, an enum as its name, an enum array as an object[] whose
            // elements stay enum values, and null as null.
            Assert.Equal(3, helper.GetField3(typeof(Sample).GetField("Number"), sample));
            Assert.Equal("Green", helper.GetField3(typeof(Sample).GetField("Shade"), sample));
            Assert.Equal(new object[] { Color.Red }, helper.GetField3(typeof(Sample).GetField("Shades"), sample));
            Assert.Null(helper.GetField3(typeof(Sample).GetField("Next"), sample));
            // The argument 1 is converted to Color.Red, and the string result comes back wrapped.
            Assert.Equal("4 x Red", ((ObjectWrapper3)helper.CallMethod3(typeof(Sample).GetMethod("Describe"), sample, new object[] { 4, 1 })).GetSource());
        }

        [Fact]
        public void PropertyAndMethodFilters()
        {
            bool isPublic;
            string name;
            MethodInfo getter, setter;
            // Indexers and write-only properties are rejected. A private setter is reported as a
            // null setter, and the property still counts as public.
            Assert.False(helper.GetPropertyInfomation3(typeof(Sample).GetProperty("Item"), out isPublic, out name, out getter, out setter));
            Assert.False(helper.GetPropertyInfomation3(typeof(Sample).GetProperty("WriteOnly"), out isPublic, out name, out getter, out setter));
            Assert.True(helper.GetPropertyInfomation3(typeof(Sample).GetProperty("ReadOnly"), out isPublic, out name, out getter, out setter));
            Assert.True(isPublic);
            Assert.Null(setter);
            Assert.True(helper.GetPropertyInfomation3(typeof(Sample).GetProperty("HalfPublic"), out isPublic, out name, out getter, out setter));
            Assert.Equal("HalfPublic", name);
            Assert.True(isPublic);
            Assert.Null(setter);

            MethodInfo[] methods;
            // Only methods Sample declares are listed, in the asserted order. Public accessors are
            // included, while the private set_HalfPublic and the ToString override are not.
            helper.GetMethodsDeclaredInType(BindingFlags.Public | BindingFlags.Instance, typeof(Sample), out methods);
            List<string> names = new List<string>();
            foreach (MethodInfo m in methods) names.Add(m.Name);
            Assert.Equal(new[] { "Describe", "get_Item", "get_ReadOnly", "get_HalfPublic", "set_WriteOnly" }, names);
        }
    }

    public class WinFormsInvokeTests
    {
        /// <summary>
        /// Kept static so its function pointer stays valid whenever native code calls it.
        /// </summary>
        static readonly NativeCall record = data => calls.Add((int)data);
        static readonly List<int> calls = new List<int>();

        /// <summary>
        /// The pointer does not keep the delegate alive; the caller has to.
        /// </summary>
        static long Pointer(NativeCall f) { return Marshal.GetFunctionPointerForDelegate(f).ToInt64(); }

        /// <summary>
        /// Runs the form's message loop on its own thread and returns only after Shown, so the form
        /// has a handle before any invoke.
        /// </summary>
        static frmDemo RunForm(out Thread ui)
        {
            frmDemo form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            ui = new Thread(() => { form = new frmDemo(); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
            ui.Start();
            shown.WaitOne();
            return form;
        }

        [Fact]
        public void SyncInvokeRunsOnTheUIThreadOrTimesOut()
        {
            Thread ui;
            frmDemo form = RunForm(out ui);
            WinFormsInvoke invoke = new WinFormsInvoke();
            int uiThread = 0;
            NativeCall onUi = data => { uiThread = Thread.CurrentThread.ManagedThreadId; calls.Add((int)data); };
            bool timeouted;
            // The pointer is called on the UI thread with data 1, which onUi records.
            invoke.SyncInvoke(form, ToolCallbacks.NewWinFormsInvoke(), Pointer(onUi), 1, out timeouted);
            Assert.False(timeouted);
            Assert.Equal(ui.ManagedThreadId, uiThread);

            ManualResetEvent release = new ManualResetEvent(false);
            // This blocks the UI thread until release is set, so the next synchronous call reports
            // a timeout.
            form.BeginInvoke(new MethodInvoker(() => release.WaitOne()));
            invoke.SyncInvoke(form, ToolCallbacks.NewWinFormsInvoke(), Pointer(record), 2, out timeouted);
            Assert.True(timeouted);
            release.Set();
            // The asynchronous call is queued after release; the Close queued behind it lets it
            // run before the loop ends.
            invoke.AsyncInvoke(form, ToolCallbacks.NewWinFormsInvoke(), Pointer(record), 3);
            form.Invoke(new MethodInvoker(form.Close));
            ui.Join();
            // Only 1 and 3 are recorded: the call that timed out (2) never runs, even after the UI
            // thread is freed.
            Assert.Equal(new[] { 1, 3 }, calls.ToArray());
            // Keeps onUi alive until after every call that might use its pointer.
            GC.KeepAlive(onUi);
        }

        [Fact]
        public void FindTypeAndIsValidObject()
        {
            WinFormsInvoke invoke = new WinFormsInvoke();
            // A full type name gives the type; an unknown name gives null.
            Assert.Equal(typeof(frmDemo), invoke.FindType("UserApp.frmDemo"));
            Assert.Null(invoke.FindType("No.Such.Type"));
            // Null and objects that are not controls count as valid. A plain Control counts as
            // valid as it is, but a Button does only once CreateControl has made its handle.
            Assert.True(invoke.IsValidObject(null));
            Assert.True(invoke.IsValidObject("not a control"));
            Assert.True(invoke.IsValidObject(new Control()));
            using (Control control = new Button())
            {
                Assert.False(invoke.IsValidObject(control));
                control.CreateControl();
                Assert.True(invoke.IsValidObject(control));
            }
        }
    }
}
