// Stand-in for WindowsBase's Dispatcher: Mono's Dispatcher.Invoke is not implemented.
// Each thread has its own dispatcher; Run() executes the queued calls on it, highest priority first.
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace System.Windows.Threading
{
    public enum DispatcherPriority { Inactive, SystemIdle, ApplicationIdle, ContextIdle, Background, Input, Loaded, Render, DataBind, Normal, Send }

    public abstract class DispatcherObject
    {
        public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
    }

    public sealed class Dispatcher
    {
        private sealed class Operation
        {
            public DispatcherPriority Priority;
            public Delegate Method;
            public ManualResetEvent Done;
            public object Result;
            public Exception Error;
        }

        [ThreadStatic]
        private static Dispatcher current;

        private readonly Thread thread = Thread.CurrentThread;
        private readonly List<Operation> queue = new List<Operation>();

        public static Dispatcher CurrentDispatcher
        {
            get { return current ?? (current = new Dispatcher()); }
        }

        public static void Run()
        {
            CurrentDispatcher.Loop();
        }

        public void BeginInvoke(DispatcherPriority priority, Delegate method)
        {
            Enqueue(new Operation() { Priority = priority, Method = method });
        }

        public object Invoke(DispatcherPriority priority, Delegate method)
        {
            Operation operation = new Operation() { Priority = priority, Method = method, Done = new ManualResetEvent(false) };
            if (Thread.CurrentThread == thread)
                Execute(operation);
            else
            {
                Enqueue(operation);
                operation.Done.WaitOne();
            }
            if (operation.Error != null)
                throw operation.Error;
            return operation.Result;
        }

        private void Enqueue(Operation operation)
        {
            lock (queue)
            {
                int index = queue.FindIndex(queued => queued.Priority < operation.Priority);
                queue.Insert(index < 0 ? queue.Count : index, operation);
                Monitor.Pulse(queue);
            }
        }

        private void Loop()
        {
            while (true)
            {
                Operation operation;
                lock (queue)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(queue);
                    operation = queue[0];
                    queue.RemoveAt(0);
                }
                Execute(operation);
            }
        }

        private static void Execute(Operation operation)
        {
            if (operation.Done == null)
            {
                operation.Method.DynamicInvoke();
                return;
            }
            try
            {
                operation.Result = operation.Method.DynamicInvoke();
            }
            catch (TargetInvocationException exc)
            {
                operation.Error = exc.InnerException;
            }
            operation.Done.Set();
        }
    }
}
