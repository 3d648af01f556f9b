/*
 * Validates small pawn trace lists taken from frame dictionaries, stores them per player as JSON
 * files, and runs those writes on one background thread. Extract strips the diagnostic entries
 * from a frame, returns a trace at most once per 2000 units of elapsed, and checks it with Encode.
 * PawnTraceWriter keeps the latest JSON for up to 64 players in first-offered order and passes
 * each one to Save. Save checks the JSON again, writes it to a temp file and swaps that file into
 * place. Reply only pairs a status with a body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace SpectreEasy
{
    public static class PawnTraceDiagnostics
    {
        /// <summary>
        /// Accepts only a list of at most 28 entries whose JSON is at most 8192 UTF-8 bytes. Each
        /// entry must be a string-keyed dictionary where "ago" holds a number and every other key
        /// is one of "k", "n", "c", "d" or "s" with a string value. Anything else, including null
        /// or a thrown exception, gives null; otherwise the serialized text is returned.
        /// </summary>
        public static string Encode(object value)
        {
            try
            {
                IList entries = value as IList;
                if (entries == null || entries.Count > 28)
                {
                    return null;
                }
                string text = Transport.Json(value);
                if (Encoding.UTF8.GetByteCount(text) > 8192)
                {
                    return null;
                }
                foreach (object item in entries)
                {
                    Dictionary<string, object> entry = item as Dictionary<string, object>;
                    if (entry == null)
                    {
                        return null;
                    }
                    foreach (KeyValuePair<string, object> kv in entry)
                    {
                        if (kv.Key == "ago")
                        {
                            if (!(kv.Value is int) && !(kv.Value is long) && !(kv.Value is decimal) && !(kv.Value is double))
                            {
                                return null;
                            }
                            continue;
                        }
                        if ((kv.Key != "k" && kv.Key != "n" && kv.Key != "c" && kv.Key != "d" && kv.Key != "s") || !(kv.Value is string))
                        {
                            return null;
                        }
                    }
                }
                return text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Both diagnostic keys are removed on every call, even when null is returned. The trace is
        /// returned only if at least 2000 has passed since last and Encode accepts it, and only
        /// then does last move. Example: with last=1000, elapsed=2500 gives null and leaves last at
        /// 1000, while elapsed=3000 returns the trace and sets last=3000.
        /// </summary>
        public static object Extract(Dictionary<string, object> frame, ref long last, long elapsed)
        {
            frame.TryGetValue("diagnostic", out object value);
            frame.Remove("diagnostic");
            frame.Remove("selectionDiagnostic");
            Dictionary<string, object> diagnostic = value as Dictionary<string, object>;
            object trace;
            if (diagnostic == null || !diagnostic.TryGetValue("pawnTrace", out trace) || elapsed - last < 2000L)
            {
                return null;
            }
            if (Encode(trace) == null)
            {
                return null;
            }
            last = elapsed;
            return trace;
        }

        /// <summary>
        /// Ids of 1 to 80 letters, digits, underscores or hyphens are used as they are. Any other
        /// id, including null (treated as ""), and device names such as CON or COM1 are replaced by
        /// "player-" plus Transport.Hash of their UTF-8 bytes.
        /// </summary>
        public static string FileName(string playerId)
        {
            string text = playerId ?? "";
            if (!Regex.IsMatch(text, "\\A[A-Za-z0-9_-]{1,80}\\z") || Regex.IsMatch(text, "\\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])\\z", RegexOptions.IgnoreCase))
            {
                text = "player-" + Transport.Hash(Encoding.UTF8.GetBytes(text));
            }
            return text + ".json";
        }

        public static bool Save(string directory, string playerId, string json)
        {
            string temp = null;
            try
            {
                // The text is parsed and run through Encode again, so a file is written only for
                // content that meets the same limits Extract applies.
                if (json == null || Encoding.UTF8.GetByteCount(json) > 8192 || Encode(new JavaScriptSerializer().DeserializeObject(json)) == null)
                {
                    return false;
                }
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, FileName(playerId));
                // A uniquely named temp file beside the target is fully written first and only
                // then replaces or becomes the target.
                temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                int retries = 0;
                while (true)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            File.Replace(temp, path, null);
                        }
                        else
                        {
                            File.Move(temp, path);
                        }
                        break;
                    }
                    catch (IOException ex)
                    {
                        // The low 16 bits hold the Win32 error code. Codes 32 and 33 (sharing and
                        // lock violations) are retried up to 5 times, 20 ms apart. Any other error
                        // goes to the outer catch, and Save returns false.
                        int errorCode = ex.HResult & 0xFFFF;
                        if (retries >= 5 || (errorCode != 32 && errorCode != 33))
                        {
                            throw;
                        }
                        Thread.Sleep(20);
                    }
                    retries++;
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Removes a temp file left behind by a failed swap; errors during cleanup are
                // ignored.
                try
                {
                    if (temp != null && File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
            }
        }
    }
    /// <summary>
    /// Offer starts one background worker on its first call. The gate object guards pending, order,
    /// stopped and worker.
    /// </summary>
    public sealed class PawnTraceWriter : IDisposable
    {
        private readonly Action<string, string> save;

        private Thread worker;

        private bool stopped;

        private readonly object gate = new object();

        /// <summary>
        /// Holds the latest JSON for each player not yet written.
        /// </summary>
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>();

        /// <summary>
        /// Holds each pending player once, in the order they were first offered.
        /// </summary>
        private readonly Queue<string> order = new Queue<string>();

        internal PawnTraceWriter(Action<string, string> sink)
        {
            save = sink;
        }

        public PawnTraceWriter(string directory) : this((playerId, json) => PawnTraceDiagnostics.Save(directory, playerId, json))
        {
        }

        /// <summary>
        /// Returns false after Dispose, when 64 other players are already pending, or when the
        /// worker cannot start; a failed start also drops everything queued. Offering again for a
        /// player who is still pending replaces the JSON but keeps that player's place in the
        /// queue.
        /// </summary>
        public bool Offer(string playerId, string json)
        {
            lock (gate)
            {
                if (stopped)
                {
                    return false;
                }
                if (!pending.ContainsKey(playerId))
                {
                    if (pending.Count >= 64)
                    {
                        return false;
                    }
                    order.Enqueue(playerId);
                }
                pending[playerId] = json;
                if (worker == null)
                {
                    try
                    {
                        worker = new Thread(Write);
                        worker.IsBackground = true;
                        worker.Name = "Spectre pawn trace writer";
                        worker.Start();
                    }
                    catch
                    {
                        worker = null;
                        pending.Clear();
                        order.Clear();
                        return false;
                    }
                }
                Monitor.Pulse(gate);
                return true;
            }
        }

        /// <summary>
        /// Takes one entry under the lock and calls save outside it, so Offer is not blocked during
        /// file I/O. Exceptions from save are swallowed to keep the loop running, and the loop
        /// exits once stopped is set.
        /// </summary>
        private void Write()
        {
            while (true)
            {
                string playerId;
                string json;
                lock (gate)
                {
                    while (!stopped && order.Count == 0)
                    {
                        Monitor.Wait(gate);
                    }
                    if (stopped)
                    {
                        break;
                    }
                    playerId = order.Dequeue();
                    json = pending[playerId];
                    pending.Remove(playerId);
                }

                try
                {
                    save(playerId, json);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Discards unsaved entries, wakes the worker and waits up to 2000 ms for it to finish its
        /// current save. It skips the wait when called on the worker itself. Because worker stays
        /// set, a later Offer never starts a new thread.
        /// </summary>
        public void Dispose()
        {
            Thread thread;
            lock (gate)
            {
                stopped = true;
                pending.Clear();
                order.Clear();
                thread = worker;
                Monitor.Pulse(gate);
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }
        }
    }

    /// <summary>
    /// Carries a status code and a body in public, mutable fields.
    /// </summary>
    public sealed class Reply
	{
		public int Status;

		public string Body;

		public Reply(int status, string body)
		{
			Status = status;
			Body = body;
		}
	}
}
