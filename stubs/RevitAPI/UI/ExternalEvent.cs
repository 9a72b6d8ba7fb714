// Stand-in for the Revit API, written from this project's calls (not Autodesk's code).
// Raise() queues the event; the host runs what is queued with ExternalEvent.RunPending.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending
    }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Queued = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            return new ExternalEvent(handler);
        }

        public bool IsPending
        {
            get { lock (Queued) return Queued.Contains(this); }
        }

        // A raised event that has not run yet is not queued a second time.
        public ExternalEventRequest Raise()
        {
            lock (Queued)
            {
                if (Queued.Contains(this))
                    return ExternalEventRequest.Pending;
                Queued.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        /// <summary>
        /// Stand-in only: the host runs the events raised so far, in order, each handler's Execute with app.
        /// Events raised while these run wait for the next call. Returns how many ran.
        /// </summary>
        public static int RunPending(UIApplication app)
        {
            List<ExternalEvent> batch;
            lock (Queued) batch = new List<ExternalEvent>(Queued);
            foreach (ExternalEvent e in batch)
            {
                lock (Queued) Queued.Remove(e);
                e._handler.Execute(app);
            }
            return batch.Count;
        }
    }
}
