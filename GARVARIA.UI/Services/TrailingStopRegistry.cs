/*
 * Keeps a process-wide set of position tickets marked as armed and persists it as a JSON list in a
 * per-client file under the application-data folder. SetClientId clears memory and loads that
 * client's file. MarkArmed and Unmark change the set and, only when it actually changes, schedule
 * a save 500 ms later; further changes within that window push the save back. Ticket 0 is ignored
 * throughout. Until SetClientId receives a non-empty id, the file name has no client suffix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Services
{
    public static class TrailingStopRegistry
    {
        private const int MaxEntries = 512;

        /// <summary>
        /// Used as a set: only keys matter and every value is 0.
        /// </summary>
        private static readonly ConcurrentDictionary<ulong, byte> Armed = new();
        // FIFO of insertion order, used to evict the oldest tickets when the cap is hit.
        private static readonly ConcurrentQueue<ulong> Order = new();
        /// <summary>
        /// Loading and saving share this lock, so a save never runs while SetClientId is swapping
        /// clients and reloading; marking and unmarking do not take it.
        /// </summary>
        private static readonly object IoLock = new();
        private static string _clientId;
        private static Timer _saveTimer;

        private static string BaseDirectory
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, Brand.AppDataFolder);
            }
        }

        // Armed tickets are only meaningful under the same account, so the set is
        // partitioned by client id.
        private static string FilePath
        {
            get
            {
                string suffix = string.IsNullOrEmpty(_clientId)
                    ? "trailing-stops.json"
                    : $"trailing-stops.{_clientId}.json";
                return Path.Combine(BaseDirectory, suffix);
            }
        }

        public static void SetClientId(string clientId)
        {
            lock (IoLock)
            {
                _clientId = clientId;
                // Drop the previous account's tickets before loading the new ones.
                Armed.Clear();
                // The queue is emptied so that eviction order starts fresh for the new client.
                while (Order.TryDequeue(out _)) { }
                try
                {
                    string path = FilePath;
                    if (!File.Exists(path))
                        return;
                    List<ulong> list = JsonSerializer.Deserialize<List<ulong>>(File.ReadAllText(path));
                    if (list == null)
                        return;
                    foreach (ulong v in list)
                    {
                        // TryAdd skips duplicates in the file, so each ticket is queued once.
                        if (Armed.TryAdd(v, 0))
                            Order.Enqueue(v);
                    }
                }
                catch (Exception) { }
            }
        }

        public static void MarkArmed(ulong positionTicket)
        {
            if (positionTicket == 0)
                return;
            // Only a newly added ticket is queued and triggers a save; repeated marks do nothing.
            if (Armed.TryAdd(positionTicket, 0))
            {
                Order.Enqueue(positionTicket);
                // Evicts from the front until the count is back at 512, so the 513th distinct
                // ticket pushes out the earliest queued one. Unmarked tickets stay queued, so a
                // dequeue can hit a key already gone and remove nothing.
                while (Armed.Count > MaxEntries && Order.TryDequeue(out ulong oldest))
                    Armed.TryRemove(oldest, out _);
                ScheduleSave();
            }
        }

        public static void Unmark(ulong positionTicket)
        {
            if (positionTicket == 0)
                return;
            if (Armed.TryRemove(positionTicket, out _))
                ScheduleSave();
        }

        public static bool WasArmed(ulong positionTicket)
        {
            return positionTicket != 0 && Armed.ContainsKey(positionTicket);
        }

        /// <summary>
        /// The first call creates a one-shot timer due in 500 ms; later calls reset it to 500 ms
        /// from now.
        /// </summary>
        private static void ScheduleSave()
        {
            Timer t = _saveTimer;
            if (t == null)
            {
                var created = new Timer(_ => Save(), null, 500, Timeout.Infinite);
                // If another thread installed a timer first, this one is disposed and the
                // installed timer is restarted instead.
                if (Interlocked.CompareExchange(ref _saveTimer, created, null) != null)
                {
                    created.Dispose();
                    _saveTimer?.Change(500, Timeout.Infinite);
                }
            }
            else
            {
                t.Change(500, Timeout.Infinite);
            }
        }

        private static void Save()
        {
            lock (IoLock)
            {
                try
                {
                    // The folder is created on the first save, since loading only checks whether
                    // the file exists.
                    Directory.CreateDirectory(BaseDirectory);
                    string path = FilePath;
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(new List<ulong>(Armed.Keys)));
                    // Writing to a .tmp file and moving it over the target replaces the file whole
                    // rather than leaving it partly written.
                    File.Move(tmp, path, overwrite: true);
                }
                catch (Exception) { }
            }
        }
    }
}
