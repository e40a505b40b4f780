/*
 * Exception with the shared call-failure message, thrown when dispatcher call retries run out.
 */
using System;

namespace FensaRex.TestComplete5.Hook
{
  class EMethodCallFailed : Exception
  {
    public EMethodCallFailed() : base(WPFHelpersMessages.sMethodCallFailed) { }
  }
}
