/*
 * Adds Raise, which invokes each handler of an event in turn, so handlers owned by UI-style
 * objects run on their own thread.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Bratetor.Comms
{
    public static class EventExtensions
    {
        public static object Raise(this MulticastDelegate multicastDelegate, object sender, EventArgs e)
        {
            object objectRetVal = null;
            // The copy is read once and used for both the null check and the iteration.
            MulticastDelegate threadSafeMulticastDelegate = multicastDelegate;
            if (threadSafeMulticastDelegate != null)
            {
                foreach (Delegate d in threadSafeMulticastDelegate.GetInvocationList())
                {
                    var synch = d.Target as ISynchronizeInvoke;
                    if (synch != null)
                    {
                        // BeginInvoke queues the call and returns at once, so the value returned
                        // is an async result, not the handler's return value.
                        objectRetVal = synch.BeginInvoke(d, new object[] { sender, e });
                    }
                    else
                    {
                        try
                        {
                            objectRetVal = d.DynamicInvoke(new object[] { sender, e });
                        }
                        catch (TargetInvocationException ex)
                        {
                            // The reflection wrapper is removed and the handler's own exception is
                            // passed on as the inner exception. The remaining handlers are then
                            // not called.
                            throw new Exception("An error occured during an invocation", ex.InnerException);
                        }
                    }
                }
            }
            return objectRetVal;
        }
    }
}
