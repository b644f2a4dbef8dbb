using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Sellevan.UiDynamic.Engine.Activity
{
    /// <summary>The most recent outbound and inbound activity, for the setup app to show.</summary>
    public class ActivityLog
    {
        /// <summary>How many entries are kept; older ones are dropped.</summary>
        public const int Capacity = 100;

        private readonly Queue<string> _entries = new Queue<string>();
        private readonly object _gate = new object();

        /// <summary>Records the message behind a UTC timestamp.</summary>
        public void Add(string message)
        {
            var entry = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message;
            lock (_gate)
            {
                _entries.Enqueue(entry);
                while (_entries.Count > Capacity) _entries.Dequeue();
            }
        }

        /// <summary>A copy of the entries, oldest first.</summary>
        public IList<string> Entries
        {
            get
            {
                lock (_gate)
                {
                    return _entries.ToList();
                }
            }
        }
    }
}
