using System;
using System.Collections.Generic;

namespace C1.LiveLinq.Threading
{
    /// <summary>
    /// Runs change handling of one thread without nesting: work posted while the trampoline runs is
    /// queued and runs after the current work, at the outermost level, instead of deep in the stack.
    /// </summary>
    internal class Trampoline
    {
        [ThreadStatic]
        private static Trampoline current;

        private readonly Queue<Action> posted = new Queue<Action>();
        private bool running;

        /// <summary>
        /// Gets the trampoline of the calling thread.
        /// </summary>
        public static Trampoline Current
        {
            get { return current ?? (current = new Trampoline()); }
        }

        /// <summary>
        /// Runs the action now. When the trampoline was not running, it runs while the action does,
        /// and afterwards the work posted meanwhile is executed.
        /// </summary>
        public void EnsureRunning(Action action)
        {
            EnsureRunning(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// Runs the function now and returns its result, as <see cref="EnsureRunning(Action)"/> does.
        /// </summary>
        public T EnsureRunning<T>(Func<T> function)
        {
            if (this.running)
            {
                return function();
            }

            this.running = true;
            try
            {
                var result = function();
                while (ExecutePostedTasks())
                {
                }
                return result;
            }
            finally
            {
                this.running = false;
            }
        }

        /// <summary>
        /// Queues the action when the trampoline is running; otherwise runs it now.
        /// </summary>
        public void Post(Action action)
        {
            if (this.running)
            {
                this.posted.Enqueue(action);
            }
            else
            {
                EnsureRunning(action);
            }
        }

        /// <summary>
        /// Wraps the action so that, wherever it is called, it is posted to this trampoline.
        /// </summary>
        public Action MakePosted(Action action)
        {
            return () => Post(action);
        }

        /// <summary>
        /// Runs the tasks posted so far (not those they post); returns whether there were any.
        /// </summary>
        public bool ExecutePostedTasks()
        {
            var count = this.posted.Count;

            // Dequeued one by one, so a task that throws leaves the ones after it queued.
            for (int i = 0; i < count; i++)
            {
                this.posted.Dequeue()();
            }
            return count > 0;
        }
    }
}
