/*
 * Carries a session event type and its own CCallInfo. The CCallInfo is filled by CopyTo from the
 * given call info, or stays a fresh instance when that is null.
 */
using System;
using CyviLix;

namespace IpRadio.Dispatcher
{
  public class CSessionManagerArgs : EventArgs
  {
    public CSessionManager.EventType eventType;
    public CCallInfo callInfo = new CCallInfo();

    public CSessionManagerArgs(CSessionManager.EventType newEventType, CCallInfo newCallInfo)
    {
      eventType = newEventType;
      if (newCallInfo != null) {
        newCallInfo.CopyTo(callInfo);
      }
    }
  }
}
