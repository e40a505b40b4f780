/*
 * Defines a COM callback interface exposed only through IUnknown, so callers reach its one method
 * by vtable slot rather than by IDispatch name lookup.
 */
namespace FensaRex.TestComplete5.Hook {

  using System;
  using System.Runtime.InteropServices;
  using System.Security;

  ////////////////////////////////////////////////////////////////////////////////

  // This interface declares method for handling of any routed events
  [ComVisible(true), SuppressUnmanagedCodeSecurity]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
  Guid("7D05D350-2967-47d4-9934-84EA82B45249")]
  public interface ItcWPFRoutedEventHandler {
    /// <summary>
    /// Both arguments are marshalled as COM interface pointers.
    /// </summary>
    void OnRoutedEvent([MarshalAs(UnmanagedType.Interface)] object Sender,
                       [MarshalAs(UnmanagedType.Interface)] object EventArgs);
  }

}
