// Stand-in for WPF's System.Windows.Application (PresentationFramework) and its Dispatcher
// (WindowsBase), which Mono lacks or leaves unimplemented. Only Current and Dispatcher, whose
// BeginInvoke runs the calls in order on one thread of its own, as WPF's UI thread would.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }

        public Application()
        {
            Current = this;
        }

        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> _calls = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            new Thread(() =>
            {
                foreach (Action call in _calls.GetConsumingEnumerable())
                    call();
            }) { IsBackground = true, Name = "Dispatcher" }.Start();
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            _calls.Add(() => method.DynamicInvoke(args));
        }
    }
}
