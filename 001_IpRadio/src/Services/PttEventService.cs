/*
 * Declares a PTT key event source that callers can also raise through InvokeKeyEvent.
 */
using System;

namespace IpRadio.Services
{
    public interface IPttEventService
    {
        event EventHandler<PttEventArgs> OnKeyEvent;

        void Initialize();
        void InvokeKeyEvent(PttEventArgs Args);
    }
}
