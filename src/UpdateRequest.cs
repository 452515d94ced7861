using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace HearthLayer.Setup
{
    /// <summary>An in-app update call: --update [--hidden] [--pid &lt;id&gt;] [--ready &lt;event name&gt;].</summary>
    internal sealed class UpdateRequest
    {
        /// <summary>No window is shown.</summary>
        public bool Hidden { get; private set; }

        /// <summary>The app's process, which must end before its files can be replaced.</summary>
        public int? Pid { get; private set; }

        /// <summary>The named event the app waits on before it quits.</summary>
        public string? ReadyEvent { get; private set; }

        public static bool IsUpdateCall(string[] args) => args.Contains("--update");

        /// <summary>A flag without its value, or a pid that isn't a number, throws.</summary>
        public static UpdateRequest Parse(string[] args)
        {
            var request = new UpdateRequest { Hidden = args.Contains("--hidden") };
            int pid = Array.IndexOf(args, "--pid");
            if (pid >= 0)
                request.Pid = int.Parse(Value(args, pid), NumberStyles.None, CultureInfo.InvariantCulture);
            int ready = Array.IndexOf(args, "--ready");
            if (ready >= 0)
                request.ReadyEvent = Value(args, ready);
            return request;
        }

        private static string Value(string[] args, int flag)
            => flag + 1 < args.Length && !args[flag + 1].StartsWith("--")
                ? args[flag + 1]
                : throw new ArgumentException(args[flag] + " needs a value");

        /// <summary>Tells the waiting app that Setup has taken over; nothing happens when no such event exists.</summary>
        public void SignalReady()
        {
            if (ReadyEvent != null && EventWaitHandle.TryOpenExisting(ReadyEvent, out var ready))
                using (ready)
                    ready.Set();
        }
    }
}
