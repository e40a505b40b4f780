namespace FensaRex.TestComplete5.Hook {

  using System;
  using System.Windows;
  using System.Windows.Media;
  using System.Windows.Threading;
  using System.Runtime.InteropServices;
  using System.Security;

  /// <summary>
  /// AutoDual exposes a dual interface whose layout follows the order of the public members. Adding
  /// or reordering public methods changes that layout for early-bound COM clients.
  /// </summary>
  [Guid("4D682FAE-3A89-46f6-95B5-4BC4B9F0C77E"), ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), SuppressUnmanagedCodeSecurity]
  public class WPFServices {

    /// <summary>
    /// All real work lives in this object. The public methods only choose the thread on which it
    /// runs.
    /// </summary>
    private WPFServices_Internal _services;

    #region Callbacks declarations

    private delegate object[] GetChildren_Delegate(DependencyObject obj);

    private delegate DependencyObject GetParent_Delegate(DependencyObject obj);

    private delegate string GetTCNodeCaption_Delegate(DependencyObject obj);

    private delegate int GetTCNodeIndex_Delegate(DependencyObject obj);

    private delegate string GetTCNodeName_Delegate(DependencyObject obj);

    private delegate DependencyObject GetTemplatedParent_Delegate(FrameworkElement obj);

    private delegate bool IsAncestor_Delegate(DependencyObject obj, DependencyObject ancestorPretender);

    private delegate bool IsTCTreeNode_Delegate(DependencyObject obj);

    private delegate bool IsVisualRoot_Delegate(Visual obj);

    private delegate Visual ObjectToVisualTCNode_Delegate(DependencyObject obj);

    private delegate Visual VisualToTCNode_Delegate(Visual obj);

    #endregion Callbacks declarations

    //
    // Callbacks, all local variables here are just delegates for _services.methods
    // For do not take into account all weirdness with public methods determination
    // inside of COM assembled with .Net.
    //
    private Delegate _getParent_Delegate, _getChildren_Delegate, _areDescendantAndAncestor_Delegate,
                     _isTCTreeNode_Delegate, _isVisualRoot_Delegate, _visualToTCNode_Delegate,
                     _objectToVisualTCNode_Delegate, _getTCNodeName_Delegate, _getTCNodeCaption_Delegate,
                     _getTCNodeIndex_Delegate, _getTemplatedParent_Delegate, _convertControlToWindow_Delegate;

    //
    // Constructor of WPF services exposed
    //
    public WPFServices() {

      //
      // Initialzize callback variables
      //
      this._services = new WPFServices_Internal();

      //
      // Allocate delegates according to callback functions listed above
      //
      this._getParent_Delegate
          = Delegate.CreateDelegate(typeof(GetParent_Delegate),
                                    this._services, "GetParent");

      // Each delegate type must match the matching WPFServices_Internal method exactly, including
      // return type, or CreateDelegate throws.
      this._getChildren_Delegate
          = Delegate.CreateDelegate(typeof(GetChildren_Delegate),
                                    this._services, "GetChildren");

      this._isTCTreeNode_Delegate
          = Delegate.CreateDelegate(typeof(IsTCTreeNode_Delegate),
                                    this._services, "IsTCTreeNode");

      this._isVisualRoot_Delegate
          = Delegate.CreateDelegate(typeof(IsVisualRoot_Delegate),
                                    this._services, "IsVisualRoot");

      this._visualToTCNode_Delegate
          = Delegate.CreateDelegate(typeof(VisualToTCNode_Delegate),
                                    this._services, "VisualToTCNode");

      this._objectToVisualTCNode_Delegate
          = Delegate.CreateDelegate(typeof(ObjectToVisualTCNode_Delegate),
                                    this._services, "ObjectToVisualTCNode");

      this._getTCNodeName_Delegate
          = Delegate.CreateDelegate(typeof(GetTCNodeName_Delegate),
                                    this._services, "GetTCNodeName");

      this._getTCNodeCaption_Delegate
          = Delegate.CreateDelegate(typeof(GetTCNodeCaption_Delegate),
                                    this._services, "GetTCNodeCaption");

      this._getTCNodeIndex_Delegate
          = Delegate.CreateDelegate(typeof(GetTCNodeIndex_Delegate),
                                    this._services, "GetTCNodeIndex");

      this._getTemplatedParent_Delegate
          = Delegate.CreateDelegate(typeof(GetTemplatedParent_Delegate),
                                    this._services, "GetTemplatedParent");
      this._areDescendantAndAncestor_Delegate
          = Delegate.CreateDelegate(typeof(IsAncestor_Delegate),
                                    this._services, "AreDescendantAndAncestor");

      // CreateDelegate looks the target up by name and signature when the constructor runs.
      // Renaming a method in WPFServices_Internal or changing its parameters makes construction
      // throw rather than fail later on a call.
      this._convertControlToWindow_Delegate
          = Delegate.CreateDelegate(typeof(ConvertControlToWindow_Delegate),
                                    this._services, "ConvertControlToWindow");
    }

    //
    // Just fix for smarttree installation
    //
    public void Initialize() {
      // Initialize is kept apart from the constructor, so the COM client decides when the internal
      // services are set up.
      this._services.Initialize();
    }

    //
    // COM By value callbacks
    //

    // Returns a flag whether this obj can be hooked with our hook
    // This function is called when automatically extending a tree
    public bool CanHookObjectBeCreated(
        [MarshalAs(UnmanagedType.Interface)] object obj) {
      // No dispatcher switch happens here, so the internal check runs on whatever thread the COM
      // client calls from.
      return this._services.CanHookObjectBeCreated(obj);
    }

    //
    // COM By reference callbacks
    //
    //
    // Gets logical children of the object
    // dependencyObject - object to obtain children, obvioushly dependency object
    // Returns array of objects (pretenders to be logical children of dependencyObject)
    [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UNKNOWN)]
    public object[] GetChildren(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {

      // A null argument fails here with NullReferenceException, and a non-DependencyObject with
      // InvalidCastException; both surface to the COM caller as a failed HRESULT.
      DependencyObject dobj = (DependencyObject)dependencyObject;
      // CheckAccess is true only on the thread that owns the object's Dispatcher. Calling the
      // internal service directly from any other thread would touch the element across threads,
      // which WPF rejects.
      if (dobj.CheckAccess())
        return this._services.GetChildren(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        // The delegate was bound once in the constructor, so each cross-thread call reuses it
        // instead of creating a new one through reflection.
        Delegate func = this._getChildren_Delegate;
        // SyncInvoke blocks the calling thread until the element's UI thread has run the delegate.
        // If that thread is itself waiting on this caller, the call never returns.
        return (object[])WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                               func, new object[] { dobj });
      }

    }

    //
    // Gets logical parent of the object
    // dependencyObject - object to search owner for
    // Returns found owner
    [return: MarshalAs(UnmanagedType.Interface)]
    public object GetParent(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {

      DependencyObject dobj = (DependencyObject)dependencyObject;
      if (dobj.CheckAccess())
        return this._services.GetParent(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._getParent_Delegate;
        return WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                     func, new object[] { dobj });
      }
    }

    //
    // Checks whether the object is decendant of ancestorPretender
    //
    // descendantPretender, ancestorPretender - intuitive arguments
    //
    // Returns true, if the first is in the second search staff
    public bool AreDescendantAndAncestor(
        [MarshalAs(UnmanagedType.Interface)] object descendantPretender,
        [MarshalAs(UnmanagedType.Interface)] object ancestorPretender) {

      // Only the descendant decides which thread runs the check. The ancestor is passed along as
      // is, so the ancestor is assumed to share that dispatcher.
      DependencyObject dobj = (DependencyObject)descendantPretender;
      if (dobj.CheckAccess())
        return this._services.AreDescendantAndAncestor(dobj,
               (DependencyObject)ancestorPretender);
      else {

        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._areDescendantAndAncestor_Delegate;
        // The unboxing cast requires the internal method to return bool; any other boxed type
        // throws InvalidCastException.
        return (bool)WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                           func, new object[] {
                                             dobj, (DependencyObject)ancestorPretender
                                           });
      }
    }

    //
    // Gets template parent of the object
    // frameworkElement - object to search his template parent
    //
    // Returns template parent of frameworkElement
    [return: MarshalAs(UnmanagedType.Interface)]
    public object GetTemplatedParent(
        [MarshalAs(UnmanagedType.Interface)] object frameworkElement) {

      // Unlike most methods here, this requires a FrameworkElement, so a plain Visual or
      // DependencyObject throws InvalidCastException.
      FrameworkElement fe = (FrameworkElement)frameworkElement;
      if (fe.CheckAccess())
        return this._services.GetTemplatedParent(fe);
      else {

        Dispatcher dispatcher = fe.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._getTemplatedParent_Delegate;
        return WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                     func, new object[] { fe });
      }
    }

    //
    // Cheks whether the object is participant of TC tree or not
    // dependencyObject - object to check
    //
    // Returns true ,if dependencyObject is tree node, false otherwise
    public bool IsTCTreeNode(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {

      DependencyObject dobj = (DependencyObject)dependencyObject;
      if (dobj.CheckAccess())
        return this._services.IsTCTreeNode(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._isTCTreeNode_Delegate;
        return (bool)WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                           func, new object[] { dobj });
      }
    }

    //
    // Cheks whether the object is visual root or not
    // visual - object to check
    //
    // Returns true ,if visual is visual root, false otherwise
    public bool IsVisualRoot([MarshalAs(UnmanagedType.Interface)] object visual) {

      // Visual is cast rather than DependencyObject because the internal method and its delegate
      // take a Visual.
      Visual vi = (Visual)visual;
      if (vi.CheckAccess())
        return this._services.IsVisualRoot(vi);
      else {
        Dispatcher dispatcher = vi.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._isVisualRoot_Delegate;
        return (bool)WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                           func, new object[] { vi });
      }
    }

    //
    // visual - object to check
    //
    // Creates TC tree node from visual tree node
    // Returns TCTreeNode object if visual is visual tree node, null otherwise
    [return: MarshalAs(UnmanagedType.Interface)]
    public object VisualToTCNode(
        [MarshalAs(UnmanagedType.Interface)] object visual) {

      Visual vi = (Visual)visual;
      if (vi.CheckAccess())
        return this._services.VisualToTCNode(vi);
      else {
        Dispatcher dispatcher = vi.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._visualToTCNode_Delegate;
        return WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                     func, new object[] { vi });
      }
    }

    //
    // Checks whether dependencyObject is participant of TC tree,
    // if it is, creates TCTreeNode object from dependencyObject
    //
    // dependencyObject - object to check
    // Returns TCTreeNode object if dependencyObject is tree node, null otherwise
    [return: MarshalAs(UnmanagedType.Interface)]
    public object ObjectToVisualTCNode(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {

      DependencyObject dobj = (DependencyObject)dependencyObject;
      if (dobj.CheckAccess())
        return this._services.ObjectToVisualTCNode(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._objectToVisualTCNode_Delegate;
        return WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                     func, new object[] { dobj });
      }
    }

    //
    // Gets class name of the control from type string of type full name
    // dependencyObject - object to get name for
    //
    // Returns class name of dependencyObject
    public string GetTCNodeName(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {
      DependencyObject dobj = (DependencyObject)dependencyObject;
      if (dobj.CheckAccess())
        return this._services.GetTCNodeName(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._getTCNodeName_Delegate;
        return (string)WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                             func, new object[] { dobj });
      }
    }

    //
    // Gets caption of the control from type string of type full name
    //
    // dependencyObject - object to get name for
    //
    // Returns formatted class name of dependencyObject with TC hint
    public string GetTCNodeCaption(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {

      DependencyObject dobj = (DependencyObject)dependencyObject;
      if (dobj.CheckAccess())
        return this._services.GetTCNodeCaption(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._getTCNodeCaption_Delegate;
        return (string)WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                             func, new object[] { dobj });
      }
    }

    //
    // Gets the index of the control in the TC tree
    //
    // dependencyObject - object to get index for
    //
    // Returns index of dependencyObject
    public int GetTCNodeIndex(
        [MarshalAs(UnmanagedType.Interface)] object dependencyObject) {
      DependencyObject dobj = (DependencyObject)dependencyObject;
      if (dobj.CheckAccess())
        return this._services.GetTCNodeIndex(dobj);
      else {
        Dispatcher dispatcher = dobj.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._getTCNodeIndex_Delegate;
        // The unboxing cast to int matches the int return type of the internal GetTCNodeIndex.
        return (int)WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                                          func, new object[] { dobj });
      }
    }

    /// <summary>
    /// Declared here rather than in the callbacks region, but it is used the same way by the
    /// constructor.
    /// </summary>
    private delegate void ConvertControlToWindow_Delegate(FrameworkElement fe, double[] points);

    public void ConvertControlToWindow(
        [MarshalAs(UnmanagedType.Interface)] object frameworkElement,
        ref double[] points) {
      // The points array is filled in place by the internal method. The same array reference is
      // passed to the UI thread, so the caller's ref array holds the converted values once
      // SyncInvoke returns.
      FrameworkElement fe = (FrameworkElement)frameworkElement;
      if (fe.CheckAccess())
        this._services.ConvertControlToWindow(fe, points);
      else {
        Dispatcher dispatcher = fe.Dispatcher;
        DispatcherPriority dispPriority
            = WPFServices_Internal._dispatcherPriority;
        Delegate func = this._convertControlToWindow_Delegate;
        // The return value is discarded, because the result travels back only through the points
        // array.
        WPFInvoker.SyncInvoke(dispatcher, dispPriority,
                              func, new object[] { fe, points });
      }
    }

    }
}
