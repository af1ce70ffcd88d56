/*
 * Runs queued arguments one at a time on a single background thread. Enqueue adds an argument,
 * with an optional Notification, under the queue's lock and pulses the waiting thread. Run waits
 * for work, takes one item and calls the ExecuteTask handlers with it outside the lock, then sets
 * that item's Notification. Arguments queued before Start wait until the thread exists. Stop makes
 * Run return at its next check, which leaves any items still queued unrun and their Notifications
 * unset.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace com.branovik.agent.framework.util
{
    /// <summary>
    /// A named background thread that runs ExecuteTask for each queued argument in order. Arguments
    /// queued while MaxQueueSize are already waiting are dropped.
    /// </summary>
    public class TriggeredThreadUsingDelegates
    {
        private string name;
        private Queue<KeyValuePair<object, Notification>> queue = new Queue<KeyValuePair<object, Notification>>();
        private Thread thread;
        private bool running;

        public TriggeredThreadUsingDelegates(string name)
        {
            this.name = name;
            // The default puts no practical cap on the queue. Only waiting items count, so with
            // MaxQueueSize 1 one item can wait while another runs.
            MaxQueueSize = Int32.MaxValue;
        }

        public int MaxQueueSize { get; set; }
        public AgentLog Logger { get; set; }
        public event Action<object> ExecuteTask;

        public void Start()
        {
            lock (queue)
            {
                running = true;
            }
            thread = new Thread(Run);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        public void Enqueue(object arg)
        {
            Enqueue(arg, null);
        }

        public void Enqueue(object arg, Notification notification)
        {
            lock (queue)
            {
                // The item being run has already been dequeued, so it doesn't count toward this
                // limit.
                if (queue.Count >= MaxQueueSize)
                {
                    if (Logger != null && Logger.IsWarnEnabled) Logger.WarnFormat("{0}: queue is full, task dropped.", name);
                    return;
                }
                queue.Enqueue(new KeyValuePair<object, Notification>(arg, notification));
                Monitor.Pulse(queue);
            }
        }

        public void Stop()
        {
            lock (queue)
            {
                running = false;
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                KeyValuePair<object, Notification> task;
                lock (queue)
                {
                    // Checked again after each wake, because the pulse may come from Stop rather
                    // than from Enqueue.
                    while (running && queue.Count == 0)
                    {
                        Monitor.Wait(queue);
                    }
                    // Stop wins even when items are waiting; they stay in the queue and are never
                    // run.
                    if (!running)
                    {
                        return;
                    }
                    task = queue.Dequeue();
                }
                try
                {
                    // Called outside the lock, so Enqueue and Stop don't block while a task runs.
                    ExecuteTask?.Invoke(task.Key);
                }
                catch (Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled) Logger.Error(name + ": task failed.", e);
                }
                // Reached after success and after a logged failure alike, so whoever waits on the
                // Notification is released in both cases.
                task.Value?.Set();
            }
        }
    }
}
