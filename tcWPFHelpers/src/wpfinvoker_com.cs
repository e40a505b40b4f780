namespace FensaRex.TestComplete5.Hook {

  using System;
  using System.Windows.Threading;

  ////////////////////////////////////////////////////////////////////////////////

  // Delegate declaration for any code, that should be invoked in UI thread synchronously
  public delegate void WPFInvokeDelegate(IntPtr data);

}
