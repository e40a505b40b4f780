// Stand-in for the test tool's callback objects handed to tcClrHookHelpers: makes the native COM
// objects of libtchost.so (tchost.c) and wraps them as the tool's COM would hand them in.
using System;
using System.Runtime.InteropServices;

namespace HookHost
{
    public delegate void NativeCall(long data);
    public delegate void AssemblyLoaded(IntPtr loadedAssembly);

    public static class ToolCallbacks
    {
        [DllImport("libtchost.so")]
        static extern IntPtr tc_new_winforms_invoke();
        [DllImport("libtchost.so")]
        static extern IntPtr tc_new_appdomain_events(AssemblyLoaded onLoad);

        static object Wrap(IntPtr unknown)
        {
            object wrapper = Marshal.GetObjectForIUnknown(unknown);
            Marshal.Release(unknown);
            return wrapper;
        }

        // An ItcWinFormsInvoke: DoCall(func, data) calls the native function pointer func with data.
        public static object NewWinFormsInvoke()
        {
            return Wrap(tc_new_winforms_invoke());
        }

        // An ItcClrAppDomainEvents that hands each loaded assembly to onLoad; the caller keeps
        // onLoad alive while the object is in use.
        public static object NewAppDomainEvents(AssemblyLoaded onLoad)
        {
            return Wrap(tc_new_appdomain_events(onLoad));
        }
    }
}
