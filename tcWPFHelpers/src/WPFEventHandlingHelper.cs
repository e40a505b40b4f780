/*
 * Forwards WPF routed events to a COM-side handler. Initialize stores that handler and binds one
 * RoutedEventHandler to EventHandlerProcedure, which passes each sender and its arguments on.
 * Subscribe and Unsubscribe read the RoutedEvent from a static field and add or remove that same
 * delegate, so Initialize must run before either. Dispose releases the COM handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Reflection;
using System.Diagnostics;

namespace FensaRex.TestComplete5.Hook
{
  /*
   WPFEventHandlingHelper manages event subscription logic for tcWPFHelpers
  */

  [Guid("8CF0389B-1BA2-44dd-8AF7-9810B93B0CE9"), ClassInterface(ClassInterfaceType.AutoDual), SuppressUnmanagedCodeSecurity, ComVisible(true)]
  public class WPFEventHandlingHelper
  {
    private ItcWPFRoutedEventHandler _TCRoutedEventHandler;
    private Delegate _delegate;

    public void Initialize(ItcWPFRoutedEventHandler TCRoutedEventHandler)
    {
      _TCRoutedEventHandler = TCRoutedEventHandler;
      // GetMethod finds EventHandlerProcedure only because it is public, and the delegate is bound
      // to this instance.
      _delegate = Delegate.CreateDelegate(typeof(RoutedEventHandler), this, GetType().GetMethod("EventHandlerProcedure"));
      Trace.Assert(_delegate != null);
    }
    public void Dispose()
    {
      if (_TCRoutedEventHandler != null)
      {
        // Setting the field to null afterwards stops a second Dispose from releasing the reference
        // again.
        Marshal.ReleaseComObject(_TCRoutedEventHandler);
        _TCRoutedEventHandler = null;
      }
    }
    public void EventHandlerProcedure(object sender, RoutedEventArgs args)
    {
      _TCRoutedEventHandler.OnRoutedEvent(sender, args);
    }
    public void SubscribeToRoutedEvent([MarshalAs(UnmanagedType.Interface)] object uiElement, FieldInfo eventField, bool handledEventsToo)
    {
      Trace.Assert(_delegate != null);
      Trace.Assert(uiElement is UIElement);
      ((UIElement)uiElement).AddHandler((RoutedEvent)eventField.GetValue(null), _delegate, handledEventsToo);
    }
    public void UnsubscribeFromRoutedEvent([MarshalAs(UnmanagedType.Interface)] object uiElement, FieldInfo eventField)
    {
      Trace.Assert(_delegate != null);
      Trace.Assert(uiElement is UIElement);
      ((UIElement)uiElement).RemoveHandler((RoutedEvent)eventField.GetValue(null), _delegate);
    }
    public bool AreEqualEvents(FieldInfo event1Field, [MarshalAs(UnmanagedType.Interface)] object event2)
    {
      // GetValue(null) reads a static field, and the result is compared to event2 by reference
      // only.
      return object.ReferenceEquals(event1Field.GetValue(null), event2);
    }
  }
}
