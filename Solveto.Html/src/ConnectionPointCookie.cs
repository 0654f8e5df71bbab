/*
 * Subscribes a sink object to a COM event source and later removes that subscription. The
 * constructor finds the connection point for the event interface's GUID and advises the sink,
 * keeping the returned cookie; Disconnect unadvises with that cookie and releases the connection
 * point, and the finalizer calls Disconnect if it was never called.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Solveto.Html
{
    public class ConnectionPointCookie
    {
        UCOMIConnectionPoint ConnectionPoint;
        int Cookie; 

        /// <summary>
        /// The cast throws if source is not a connection point container, so no object is created.
        /// </summary>
        public ConnectionPointCookie(Object source, Object sink, Type eventInterface)
        {
            UCOMIConnectionPointContainer connectionPointContainer = (UCOMIConnectionPointContainer)source;
            Guid g = eventInterface.GUID;
            connectionPointContainer.FindConnectionPoint(ref g, out ConnectionPoint);
            ConnectionPoint.Advise(sink, out Cookie);
        }

        public void Disconnect()
        {
            // A zero cookie or null connection point marks an already-finished disconnect, so
            // repeat calls do nothing.
            if (ConnectionPoint != null && Cookie != 0)
            {
                try
                {
                    ConnectionPoint.Unadvise(Cookie);
                }
                catch (System.Exception e)
                {
                    if (IsCriticalException(e))
                    {
                        throw;
                    }
                }
                finally
                {
                    // Clearing the cookie even when Unadvise fails prevents a second attempt.
                    Cookie = 0;
                }
                try
                {
                    Marshal.ReleaseComObject(ConnectionPoint);
                }
                catch (System.Exception e)
                {
                    if (IsCriticalException(e))
                    {
                        throw;
                    }
                }
                finally
                {
                    ConnectionPoint = null;
                }
                // After cleanup the finalizer has nothing left to do.
                GC.SuppressFinalize(this);
            }
        }
        ~ConnectionPointCookie()
        {
            Disconnect();
        }

        /// <summary>
        /// Only these exceptions are rethrown; all others are swallowed so cleanup continues.
        /// </summary>
        private bool IsCriticalException(Exception err)
        {
            return ((err is NullReferenceException) ||
                    (err is StackOverflowException) ||
                    (err is OutOfMemoryException) ||
                    (err is ThreadAbortException));
        }
    }
}
