// Stand-in for Android.OS's message loop: Looper, Handler, Message and Messenger, run on managed
// threads, with a SynchronizationContext that posts to the loop as Android's UI thread does.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// A thread's message loop: runs queued actions in time order.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        [ThreadStatic]
        static Looper __current;
        static Looper __main;

        readonly object _lock = new object();
        readonly List<KeyValuePair<DateTime, Action>> _queue = new List<KeyValuePair<DateTime, Action>>();
        Thread _thread;
        bool _quit;
        int _running;

        Looper()
        {
        }

        public static Looper MainLooper
        {
            get { return __main; }
        }

        public static Looper MyLooper()
        {
            return __current;
        }

        public static void Prepare()
        {
            if (__current != null)
            {
                throw new Java.Lang.RuntimeException("Only one Looper may be created per thread");
            }
            __current = new Looper();
            __current._thread = Thread.CurrentThread;
        }

        /// <summary>
        /// Makes the calling thread's looper the main one, with a synchronization context that
        /// posts to it.
        /// </summary>
        public static void PrepareMainLooper()
        {
            Prepare();
            __main = __current;
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(__main));
        }

        public bool IsCurrentThread
        {
            get { return Thread.CurrentThread == _thread; }
        }

        /// <summary>
        /// Runs the calling thread's loop until Quit.
        /// </summary>
        public static void Loop()
        {
            // With no Prepare on this thread this throws NullReferenceException, unlike Android,
            // whose Looper.loop throws a RuntimeException saying no Looper was prepared.
            __current.Run();
        }

        void Run()
        {
            while (true)
            {
                Action next = null;
                lock (_lock)
                {
                    while (next == null)
                    {
                        if (_quit)
                        {
                            return;
                        }
                        var now = DateTime.UtcNow;
                        if (_queue.Count > 0 && _queue[0].Key <= now)
                        {
                            next = _queue[0].Value;
                            _queue.RemoveAt(0);
                            _running++;
                        }
                        else
                        {
                            Monitor.PulseAll(_lock);
                            var wait = _queue.Count > 0 ? _queue[0].Key - now : TimeSpan.FromMilliseconds(-1);
                            Monitor.Wait(_lock, wait);
                        }
                    }
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    // An exception from a queued action goes to ReportCrash and, once that
                    // returns, the loop takes the next action, unlike Android, where an uncaught
                    // exception ends the looper's thread.
                    Android.Device.Device.ReportCrash(e);
                }
                finally
                {
                    lock (_lock)
                    {
                        _running--;
                        Monitor.PulseAll(_lock);
                    }
                }
            }
        }

        public void Quit()
        {
            lock (_lock)
            {
                _quit = true;
                Monitor.PulseAll(_lock);
            }
        }

        internal void Post(Action action, long delayMillis = 0)
        {
            lock (_lock)
            {
                var at = DateTime.UtcNow.AddMilliseconds(Math.Max(0, delayMillis));
                var index = _queue.FindIndex(item => item.Key > at);
                _queue.Insert(index < 0 ? _queue.Count : index, new KeyValuePair<DateTime, Action>(at, action));
                Monitor.PulseAll(_lock);
            }
        }

        internal void Remove(Action action)
        {
            lock (_lock)
            {
                _queue.RemoveAll(item => item.Value == action);
            }
        }

        /// <summary>
        /// Waits until nothing is due or running on this loop (delayed items later than now don't
        /// count). Returns false on timeout.
        /// </summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            lock (_lock)
            {
                while (_running > 0 || (_queue.Count > 0 && _queue[0].Key <= DateTime.UtcNow))
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return false;
                    }
                    Monitor.Wait(_lock, TimeSpan.FromMilliseconds(Math.Min(50, left.TotalMilliseconds)));
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the action on this loop and waits for it; inline when already on it.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrentThread)
            {
                return func();
            }
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        result = func();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        public void Invoke(Action action)
        {
            Invoke<object>(() =>
            {
                action();
                return null;
            });
        }
    }

    /// <summary>
    /// Posts continuations to a looper, so await and FromCurrentSynchronizationContext come back to
    /// the UI thread.
    /// </summary>
    public sealed class LooperSynchronizationContext : SynchronizationContext
    {
        readonly Looper _looper;

        public LooperSynchronizationContext(Looper looper)
        {
            _looper = looper;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _looper.Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            _looper.Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    /// <summary>
    /// Queues work and messages on the looper of the thread that made it.
    /// </summary>
    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;

        public Handler() : this(Looper.MyLooper())
        {
        }

        public Handler(Looper looper)
        {
            if (looper == null)
            {
                throw new Java.Lang.RuntimeException("Can't create handler inside thread that has not called Looper.prepare()");
            }
            _looper = looper;
        }

        public virtual void HandleMessage(Message msg)
        {
        }

        /// <summary>
        /// Returns true even after Quit, unlike Android, whose post returns false once the looper
        /// is quitting; here the action is still queued and the ended loop never runs it.
        /// </summary>
        public bool Post(Action action)
        {
            _looper.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            _looper.Post(action, delayMillis);
            return true;
        }

        public bool SendMessage(Message msg)
        {
            return SendMessageDelayed(msg, 0);
        }

        public bool SendMessageDelayed(Message msg, long delayMillis)
        {
            msg.Target = this;
            _looper.Post(() => HandleMessage(msg), delayMillis);
            return true;
        }
    }

    /// <summary>
    /// A message for a handler.
    /// </summary>
    public sealed class Message : Java.Lang.Object
    {
        Bundle _data;

        public Message()
        {
        }

        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public Messenger ReplyTo { get; set; }
        public Handler Target { get; set; }

        public Bundle Data
        {
            get { return _data ?? (_data = new Bundle()); }
            set { _data = value; }
        }

        public Bundle PeekData()
        {
            return _data;
        }

        public static Message Obtain(Handler handler, int what)
        {
            return new Message { Target = handler, What = what };
        }
    }

    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    /// <summary>
    /// A reference to a handler that others can send to; one made from a binder of another process
    /// writes each message's data to a parcel and reads it back, as Android does.
    /// </summary>
    public sealed class Messenger : Java.Lang.Object
    {
        internal sealed class MessengerBinder : Binder
        {
            public Handler Handler;
            public bool Remote;
        }

        readonly MessengerBinder _binder;

        public Messenger(Handler target)
        {
            _binder = new MessengerBinder { Handler = target };
        }

        public Messenger(IBinder target)
        {
            // Any binder not made by a Messenger here throws ArgumentException, while Android
            // builds the messenger from any binder and fails only when sending.
            _binder = target as MessengerBinder;
            if (_binder == null)
            {
                throw new ArgumentException("Not a messenger's binder", "target");
            }
        }

        public IBinder Binder
        {
            get { return _binder; }
        }

        /// <summary>
        /// A binder for the same handler that crosses a process boundary.
        /// </summary>
        internal static IBinder AsRemote(IBinder binder)
        {
            var local = binder as MessengerBinder;
            return local == null ? binder : new MessengerBinder { Handler = local.Handler, Remote = true };
        }

        public void Send(Message message)
        {
            if (_binder.Remote)
            {
                var copy = new Message { What = message.What, Arg1 = message.Arg1, Arg2 = message.Arg2 };
                if (message.PeekData() != null)
                {
                    copy.Data = message.PeekData().Marshal();
                }
                if (message.ReplyTo != null)
                {
                    copy.ReplyTo = new Messenger(AsRemote(message.ReplyTo.Binder));
                }
                message = copy;
            }
            _binder.Handler.SendMessage(message);
        }
    }
}
