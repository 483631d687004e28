using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EasyPDF.Helpers
{
    /// <summary>
    /// Runs queued actions on a fixed number of worker threads.
    /// </summary>
    public class MultiThreadQueue
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public MultiThreadQueue(int threads, ThreadPriority priority)
        {
            for (int i = 0; i < threads; i++)
                new Thread(Work) { IsBackground = true, Priority = priority }.Start();
        }

        public bool IsCompleted => _queue.IsCompleted;

        public void Enqueue(Action action) => _queue.Add(action);

        /// <summary>
        /// The workers finish what is queued and then end.
        /// </summary>
        public void Stop() => _queue.CompleteAdding();

        /// <summary>
        /// Drops what is still queued; the workers end after their current action.
        /// </summary>
        public void EmptyAndStop()
        {
            _queue.CompleteAdding();
            while (_queue.TryTake(out _)) { }
        }

        private void Work()
        {
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }
        }
    }
}
