using C1.LiveLinq.Threading;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace C1.LiveLinq.Utils {
  /// <summary>
  /// Used internally in the compiled LiveLinq, documented for compatibility only.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class Disposable {
    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IDisposable Create(Action dispose) {
      return new ActionDisposable { onDispose = dispose };
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly IDisposable Empty = Create(() => { });

    class ActionDisposable : IDisposable {
      internal Action onDispose = null;
      public void Dispose() {
        // onDispose is cleared before it is invoked, so a second or re-entrant Dispose does
        // nothing.
        if (onDispose != null) {
          var dispose = onDispose;
          onDispose = null;
          dispose();
        }
      }
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static IDisposable Concat(IDisposable a, IDisposable b) {
      // If either side is null the other is returned, so two nulls give null; otherwise a is
      // disposed before b.
      if (a == null) return b;
      if (b == null) return a;
      return Create(() => {
        a.Dispose();
        b.Dispose();
      });
    }
  }
}

namespace C1.LiveLinq.Threading {
  /// <summary>
  /// Used internally in the compiled LiveLinq, documented for compatibility only.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public class Synced {
    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public TimeSpan BackgroundTaskDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// These are captured when the object is constructed, so later calls target the creating
    /// thread's context, not the caller's.
    /// </summary>
    SynchronizationContext syncContext = SynchronizationContext.Current;
    Trampoline trampoline = Trampoline.Current;
    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDisposable StartTimer(TimeSpan interval, Action action, bool once = false) {
      var stopped = false;
      Action stop = null;

      var origAction = action;
      action = () => {
        if (stopped)
          return;
        // On a one-shot timer, stop runs before the action, so a slow or throwing action cannot
        // let it fire again.
        if (once)
          stop();
        origAction();
      };

      // Dispatcher and WinForms timers tick on the UI thread, so the action runs there directly
      // without Post.
      if (syncContext is DispatcherSynchronizationContext) {
        var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
        stop = timer.Stop;
        timer.Interval = interval;
        timer.Tick += (s, e) => {
          action();
        };
        timer.Start();
      } else if (syncContext is System.Windows.Forms.WindowsFormsSynchronizationContext) {
        // The interval is truncated to whole milliseconds, with a minimum of 1; for example 2.9 ms becomes 2.
        var timer = new System.Windows.Forms.Timer {
          Interval = Math.Max(1, (int)interval.TotalMilliseconds)
        };
        stop = timer.Stop;
        timer.Tick += (s, e) => {
          action();
        };
        timer.Start();
      }

      // With no UI context, a thread-pool timer is used and each tick is marshalled through Post.
      if (stop == null) {
        System.Threading.Timer timer = null;
        timer = new System.Threading.Timer(state => {
          if (once)
            timer.Dispose();
          if (!stopped)
            Post(action);
        }, null, Timeout.Infinite, Timeout.Infinite);
        stop = timer.Dispose;
        timer.Change(interval, interval);
      }
      // This is appended last, so stopping also blocks ticks that were already queued or posted.
      stop += () => stopped = true;

      // Wrapping stop this way makes it run at most once, however often the result is disposed.
      return C1.LiveLinq.Utils.Disposable.Create(stop);
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void Post(Action action, bool backgroundTask = false) {
      // Every path runs the trampoline-wrapped action.
      action = trampoline.MakePosted(action);
      // Without a context, the action runs synchronously on the calling thread.
      if (syncContext == null) {
        action();
      } else if (!backgroundTask) {
        syncContext.Post(_ => action(), null);
      } else if (syncContext is DispatcherSynchronizationContext){ // WPF
        // Background priority runs only after higher-priority dispatcher work, such as input and
        // rendering.
        dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)action);
      } else {
        // Other contexts get a one-shot delay of BackgroundTaskDelay, 100 ms by default, before
        // the action is posted.
        StartTimer(BackgroundTaskDelay, () => syncContext.Post(_ => action(), null), true);
      }
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public IDisposable Post(Action action, TimeSpan dueTime) {
      // Disposing the result before dueTime cancels the call.
      return StartTimer(dueTime, action, true);
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public EventHandler MakeSynced(EventHandler handler) {
      // The captured sender and args are delivered later, and the raiser does not wait for the
      // handler.
      return (s, e) =>
        Post(() => handler(s, e));
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public Action MakeSynced(Action handler) {
      return () =>
        Post(handler);
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void PostToCurrent(Action action, bool backgroundTask = false) {
      // A fresh Synced binds to the current thread's context.
      new Synced().Post(action, backgroundTask);
    }

    /// <summary>
    /// Used internally in the compiled LiveLinq, documented for compatibility only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static void PostToCurrentSyncContextIfAny(Action action) {
      // Unlike Post, this has no trampoline wrapping and no background option.
      if (SynchronizationContext.Current == null) {
        action();
      } else {
        SynchronizationContext.Current.Post(_ => action(), null);
      }
    }
  }
}
