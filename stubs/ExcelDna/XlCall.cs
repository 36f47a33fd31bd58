// Stand-in for Excel-DNA's XlCall.RTD and for Excel's RTD engine behind it. There is no COM here:
// the server is the class, among the loaded assemblies, whose full name is the ProgID.
using ExcelDna.Integration.Rtd;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ExcelDna.Integration.Rtd
{
    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
    }

    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int topicId, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int topicCount);
        void DisconnectData(int topicId);
        int Heartbeat();
        void ServerTerminate();
    }
}

namespace ExcelDna.Integration
{
    public static class XlCall
    {
        /// <summary>
        /// Stands for Excel's one calculation thread: every call into a server holds it.
        /// </summary>
        internal static readonly object Calculation = new object();
        static readonly Dictionary<string, RtdServerHost> _servers = new Dictionary<string, RtdServerHost>();

        /// <summary>
        /// The cell being calculated; a host sets it so that a refresh can name the cells whose
        /// topics changed.
        /// </summary>
        public static object Caller { get; set; }

        /// <summary>
        /// Raised after each refresh with the callers of the topics that it changed.
        /// </summary>
        public static event Action<ICollection<object>> Refreshed;

        public static object RTD(string progId, string server, params string[] topics)
        {
            lock (Calculation)
            {
                RtdServerHost host;
                if (!_servers.TryGetValue(progId, out host))
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(progId)).First(t => t != null);
                    host = new RtdServerHost((IRtdServer)Activator.CreateInstance(type));
                    _servers.Add(progId, host);
                    host.Server.ServerStart(host);
                }
                return host.Connect(topics, Caller);
            }
        }

        /// <summary>
        /// As Excel does when the workbook closes: each server's topics are disconnected and the
        /// server terminated; a later RTD call starts a new one.
        /// </summary>
        public static void CloseRtdServers()
        {
            lock (Calculation)
            {
                foreach (RtdServerHost host in _servers.Values)
                {
                    host.Close();
                }
                _servers.Clear();
            }
        }

        internal static void OnRefreshed(ICollection<object> callers)
        {
            Refreshed?.Invoke(callers);
        }
    }

    /// <summary>
    /// One running RTD server with its topics and their latest values, as Excel keeps them.
    /// </summary>
    class RtdServerHost : IRTDUpdateEvent
    {
        class Topic
        {
            public string Key;
            public int Id;
            public object Value;
            public readonly HashSet<object> Callers = new HashSet<object>();
        }

        internal readonly IRtdServer Server;
        readonly List<Topic> _topics = new List<Topic>();
        readonly Timer _refreshTimer;
        DateTime _lastRefresh = DateTime.MinValue;
        bool _closed;

        public RtdServerHost(IRtdServer server)
        {
            Server = server;
            _refreshTimer = new Timer(delegate { Refresh(); });
        }

        public object Connect(string[] strings, object caller)
        {
            string key = string.Join("\n", strings);
            Topic topic = _topics.Find(t => t.Key == key);
            if (topic == null)
            {
                topic = new Topic { Key = key, Id = _topics.Count };
                _topics.Add(topic);
                Array array = strings;
                bool getNewValues = true;
                topic.Value = Server.ConnectData(topic.Id, ref array, ref getNewValues);
            }
            if (caller != null)
            {
                topic.Callers.Add(caller);
            }
            return topic.Value;
        }

        /// <summary>
        /// Comes from the server's own thread: the refresh is only scheduled, no sooner than
        /// ThrottleInterval after the previous one.
        /// </summary>
        public void UpdateNotify()
        {
            int throttle = ((ExcelApplication)ExcelDnaUtil.Application).RTD.ThrottleInterval;
            double wait = (_lastRefresh.AddMilliseconds(throttle) - DateTime.UtcNow).TotalMilliseconds;
            _refreshTimer.Change((long)Math.Max(0, wait), Timeout.Infinite);
        }

        void Refresh()
        {
            HashSet<object> callers = new HashSet<object>();
            lock (XlCall.Calculation)
            {
                if (_closed)
                {
                    return;
                }
                _lastRefresh = DateTime.UtcNow;
                int count = 0;
                Array values = Server.RefreshData(ref count);
                for (int i = 0; i < count; i++)
                {
                    Topic topic = _topics.Find(t => t.Id == (int)values.GetValue(0, i));
                    topic.Value = values.GetValue(1, i);
                    callers.UnionWith(topic.Callers);
                }
            }
            // Raised outside the lock, so that a host recalculating its cells under a lock of its
            // own takes the two in one order.
            XlCall.OnRefreshed(callers);
        }

        public void Close()
        {
            _closed = true;
            _refreshTimer.Dispose();
            foreach (Topic topic in _topics)
            {
                Server.DisconnectData(topic.Id);
            }
            Server.ServerTerminate();
        }
    }
}
