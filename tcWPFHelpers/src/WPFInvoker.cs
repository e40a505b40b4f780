using System;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;

namespace FensaRex.TestComplete5.Hook
{
  /*
   WPFInvoker provides Syncronous calling method for objects inheriting from DispatcherObject (Invoke for WindowsForms)
   CallMethod - accepts object instance, method to be called, its parameters and the priority on wich delegate is to be executed, calls the method in the context of the object Dispatcher
   CallStaticMethod - analogous for calling static methods
*/

  [Guid("195E0657-FA8F-4df4-B8AA-1E9E5D4DB53B")]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  [SuppressUnmanagedCodeSecurity]
  [ComVisible(true)]
  public class WPFInvoker
  {
    //MethodCallRetries
    static private int _attemptCount = 4;//each attempt is of _waitInterval length, if the method call has failed this number of times - throws exception

    /// <summary>
    /// Each attempt waits up to 30 seconds, so with four attempts a call that never runs gives up
    /// after about two minutes.
    /// </summary>
    static private TimeSpan _waitInterval = new TimeSpan(0, 0, 30);//30 seconds

    /// <summary>
    /// Carries one call across the thread hop; a new instance is built per attempt so a late run of
    /// an aborted attempt cannot overwrite a later one.
    /// </summary>
    private class AuxiliaryStruct
    {
      public System.Delegate _delegate;
      public ManualResetEvent _event;
      public object[] _parameters;
      public object _result;

    }
    //This method is passed to the dispatchers BeginInvoke method
    private static void InvokeDelegate(AuxiliaryStruct auxStruct)
    {
      // Stores the return value before signalling, so a thread woken by the event always sees the
      // result; the event is set even when the call throws, so a waiting caller is not left blocked.
      try
      {
        auxStruct._result = auxStruct._delegate.DynamicInvoke(auxStruct._parameters);
      }
      finally
      {
        auxStruct._event.Set();
      }
    }
    private delegate void InvokeDelegate_Delegate(AuxiliaryStruct auxStruct);
    /// <summary>
    /// Built once so every BeginInvoke passes the same delegate, which takes the AuxiliaryStruct as
    /// its only argument.
    /// </summary>
    static private System.Delegate _invokeDelegate = System.Delegate.CreateDelegate(typeof(InvokeDelegate_Delegate), typeof(WPFInvoker), "InvokeDelegate");

    /// <summary>
    /// call method in a specified dispatcher for COM clients, parameters - dispatcher, delegate instance and a single pointer parameter
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    public object SyncInvoke([MarshalAs(UnmanagedType.Interface)] object dispatcher, int priority, [MarshalAs(UnmanagedType.Interface)] object delegat, IntPtr param)
    {
      // The COM entry point always wraps the pointer as the single argument, so the target
      // delegate must take exactly one IntPtr.
      return SyncInvoke((Dispatcher)dispatcher, (DispatcherPriority)priority, (System.Delegate)delegat, new object[] { param });
    }

    /// <summary>
    /// call method in a specified dispatcher, parameters - dispatcher, delegate instance and its parameters, static
    /// </summary>
    [ComVisible(false)]
    public static object SyncInvoke(Dispatcher dispatcher, DispatcherPriority priority, System.Delegate delegat, object[] parameters)
    {
      for (int i = 0; i < _attemptCount; ++i)
      {
        AuxiliaryStruct auxStruct = new AuxiliaryStruct();
        auxStruct._delegate = delegat;
        using (auxStruct._event = new ManualResetEvent(false))
        {
          auxStruct._parameters = parameters;
          // Queued at the given priority; a low priority can stay pending while the UI thread is
          // busy, which is what the retries cover.
          DispatcherOperation dispatcherOperation = dispatcher.BeginInvoke(priority, _invokeDelegate, auxStruct);
          DispatcherOperationStatus operationStatus = dispatcherOperation.Wait(_waitInterval);

          switch (operationStatus)
          {
            case DispatcherOperationStatus.Completed:
              return auxStruct._result;
            case DispatcherOperationStatus.Pending:
              // If Abort fails the operation has started or finished in the meantime, so the result
              // is waited for instead of queuing a second call.
              if (!dispatcherOperation.Abort())
              {
                auxStruct._event.WaitOne();//wait till it completes
                return auxStruct._result;
              }
              // Only a successfully aborted call is retried, so the delegate never runs twice.
              break; //continue retrying
            case DispatcherOperationStatus.Executing:
              // Once the call is running it cannot be aborted, so this waits with no timeout; a call
              // that never returns blocks the caller.
              auxStruct._event.WaitOne();//wait till done
              return auxStruct._result;
          }
        }
      }
      // Reached only when every attempt stayed pending and was aborted.
      throw new EMethodCallFailed();//e.g. Window is modal and no modal window closes
    }

    #region used for the instance/class method calls
    private delegate object CallMethodImmediately_Delegate(object instance, string methodName, object[] parameters);
    static private System.Delegate _callMethodImmediately_Delegate = System.Delegate.CreateDelegate(typeof(CallMethodImmediately_Delegate), typeof(WPFInvoker), "CallMethodImmediately");

    [ComVisible(false)]
    public static object CallMethod(DispatcherObject instance, string methodName, object[] parameters, DispatcherPriority priority)
    {
      // On the owning thread the call is made directly; queuing it and waiting would deadlock.
      if (instance.CheckAccess())
        return CallMethodImmediately(instance, methodName, parameters);
      else
        return SyncInvoke(instance.Dispatcher, priority, _callMethodImmediately_Delegate, new object[] { instance, methodName, parameters });
    }

    private static object CallMethodImmediately(object instance, string methodName, object[] parameters)
    {
      // Only public instance methods are found; parameters must match one overload or InvokeMember
      // throws.
      return instance.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, instance, parameters);
    }
    #endregion

    #region for static methods
    private delegate object CallStaticMethodImmediately_Delegate(Type type, string methodName, object[] parameters);
    static private System.Delegate _callStaticMethodImmediately_Delegate = System.Delegate.CreateDelegate(typeof(CallStaticMethodImmediately_Delegate), typeof(WPFInvoker), "CallStaticMethodImmediately");

    [ComVisible(false)]
    public static object CallStaticMethod(Type type, string methodName, object[] parameters, DispatcherObject syncObject, DispatcherPriority priority)
    {
      // syncObject only chooses the thread; the static method itself does not receive it.
      Dispatcher dispatcher = syncObject.Dispatcher;
      if (syncObject.CheckAccess())
        return CallStaticMethodImmediately(type, methodName, parameters);
      else
        return SyncInvoke(dispatcher, priority, _callStaticMethodImmediately_Delegate, new object[] { type, methodName, parameters });
    }

    private static object CallStaticMethodImmediately(Type type, string methodName, object[] parameters)
    {
      // Only public static methods are found, and no target object is passed.
      return type.InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, parameters);
    }
    #endregion
  }
}
