/*
 * Static message texts, such as the text for a failed method call.
 */
using System;

namespace FensaRex.TestComplete5.Hook
{
  internal abstract class WPFHelpersMessages
  {
    protected WPFHelpersMessages()
    {
    }
    public static String sMethodCallFailed = "Method call has failed.";
  }
}
