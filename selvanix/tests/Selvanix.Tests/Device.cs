using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Xunit;
using Zenvatix.SimplSharp.EmberPlus;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvanix.Tests
{
    /// <summary>
    /// The device stand-in (stubs/ember-device) at EMBER_DEVICE_HOST:EMBER_DEVICE_PORT, 127.0.0.1:9000
    /// by default. EmberManager is one per process and initialises once, so the first client does
    /// it here and waits for the master link. The backup's address starts with the master's, as
    /// 10.0.0.10 does with 10.0.0.1, and nothing answers there.
    /// </summary>
    internal static class Device
    {
        public static readonly string Host = Environment.GetEnvironmentVariable("EMBER_DEVICE_HOST") ?? "127.0.0.1";
        public static readonly ushort Port = ushort.Parse(Environment.GetEnvironmentVariable("EMBER_DEVICE_PORT") ?? "9000");
        public static readonly EmberPlusClient First = new EmberPlusClient();
        public static readonly BlockingCollection<string> Links = new BlockingCollection<string>();
        static readonly Dictionary<string, Probe> probes = new Dictionary<string, Probe>();

        static Device()
        {
            First.EmberClientConnectionUpdate = (master, backup) => Links.Add(master + "," + backup);
            First.Initialise(Host, Port, Host + "0", (ushort)(Port + 1), "", 1, 200);
            while (Links.TryTake(out string report, 5000) && !report.StartsWith("1,")) { }
        }

        /// <summary>
        /// The manager keeps the first handler of each path, so one client serves a path all run.
        /// </summary>
        public static Probe For(string path)
        {
            lock (probes)
            {
                if (!probes.TryGetValue(path, out Probe probe))
                    probes[path] = probe = new Probe();
                return probe;
            }
        }
    }

    internal sealed class Probe
    {
        public readonly EmberPlusClient Client = new EmberPlusClient();
        readonly BlockingCollection<ushort> integers = new BlockingCollection<ushort>();
        readonly BlockingCollection<string> strings = new BlockingCollection<string>();
        readonly BlockingCollection<ushort> sources = new BlockingCollection<ushort>();

        public Probe()
        {
            Client.EmberIntegerUpdate = value => integers.Add(value);
            Client.EmberStringUpdate = value => strings.Add(value.ToString());
            Client.EmberUpdateConnectionStates = source => sources.Add(source);
        }

        /// <summary>Forgets what has arrived so far, then runs the action.</summary>
        public Probe Do(Action<EmberPlusClient> action)
        {
            while (integers.TryTake(out _) || strings.TryTake(out _) || sources.TryTake(out _)) { }
            action(Client);
            return this;
        }

        public ushort Integer(Func<ushort, bool> match = null) => Next(integers, match);

        public string String(Func<string, bool> match = null) => Next(strings, match);

        public ushort Source(Func<ushort, bool> match = null) => Next(sources, match);

        /// <summary>The first report that matches, within five seconds.</summary>
        static T Next<T>(BlockingCollection<T> queue, Func<T, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (queue.TryTake(out T item, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match == null || match(item))
                    return item;
            }
            throw new TimeoutException("no matching report from the device");
        }
    }
}
