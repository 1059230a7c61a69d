/*
 * Runs a loopback SMTP listener on a port the OS picks, for tests. Each connection is served on
 * its own task, and every message ended by a lone dot is recorded with the RCPT TO addresses
 * gathered before it. All connections share one message list, which is both their lock and the
 * monitor: Serve adds to it and pulses, while WaitFor sleeps on it. Attachment pulls a named
 * base64 part back out of a stored raw message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AutomatedTasks.Tests
{
    /// <summary>
    /// A mail server on 127.0.0.1 that speaks just enough SMTP to take messages and keeps each
    /// one's envelope recipients and raw text.
    /// </summary>
    internal sealed class SmtpReceiver : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, so Port must be read after Start to learn which
        /// one it chose.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<(string[] Recipients, string Raw)> m_messages = new List<(string[] Recipients, string Raw)>();

        public SmtpReceiver()
        {
            m_listener.Start();
            // Start has to come first, because accepting on a listener that has not been started
            // throws.
            Task.Run(Accept);
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        /// <summary>
        /// The messages received so far, once there are at least count of them or the timeout
        /// has passed
        /// </summary>
        public List<(string[] Recipients, string Raw)> WaitFor(int count, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (m_messages)
            {
                while (m_messages.Count < count && watch.Elapsed < timeout)
                {
                    // The 200 ms cap re-checks the timeout even when no pulse arrives; on timeout
                    // fewer than count messages are returned.
                    Monitor.Wait(m_messages, TimeSpan.FromMilliseconds(200));
                }

                // A copy is returned, so callers can read it while other connections keep adding.
                return m_messages.ToList();
            }
        }

        /// <summary>
        /// The text of the base64 attachment of that file name in a raw message
        /// </summary>
        public static string Attachment(string raw, string fileName)
        {
            Match name = Regex.Match(raw, "filename=\"?" + Regex.Escape(fileName) + "\"?\r\n");
            // The part's body begins after the blank line that ends its headers; the +4 skips that
            // CRLFCRLF.
            int start = raw.IndexOf("\r\n\r\n", name.Index, StringComparison.Ordinal) + 4;
            // The body runs up to the next boundary line, which starts with "--".
            string base64 = raw.Substring(start, raw.IndexOf("\r\n--", start, StringComparison.Ordinal) - start);
            // Line breaks inside the base64 text are removed before decoding, and the decoded
            // bytes are read as UTF-8.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.Replace("\r\n", "")));
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await m_listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // This is reached once Dispose stops the listener, which ends the loop.
                    return;
                }

                // Serve is not awaited, so one slow client does not hold up the next accept.
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                List<string> recipients = new List<string>();
                StringBuilder data = null;
                writer.WriteLine("220 127.0.0.1 ready");

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (data != null && line != ".")
                    {
                        // Undoes dot-stuffing, so "..x" becomes ".x". CRLF is appended again
                        // because ReadLine strips line endings.
                        data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    }
                    else if (data != null)
                    {
                        lock (m_messages)
                        {
                            // The recipients are copied to an array so that the Clear below leaves
                            // the stored entry untouched.
                            m_messages.Add((recipients.ToArray(), data.ToString()));
                            Monitor.PulseAll(m_messages);
                        }

                        // This resets the state so a further transaction on the same connection
                        // starts empty.
                        recipients.Clear();
                        data = null;
                        writer.WriteLine("250 OK");
                    }
                    else if (line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase))
                    {
                        // For "RCPT TO: <a@b>", skipping 8 characters and trimming spaces and
                        // angle brackets leaves "a@b".
                        recipients.Add(line.Substring(8).Trim().Trim('<', '>'));
                        writer.WriteLine("250 OK");
                    }
                    else if (line.Equals("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        data = new StringBuilder();
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    }
                    else if (line.Equals("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("221 Bye");
                        // Returning disposes the writer, the reader and the client.
                        return;
                    }
                    else
                    {
                        // EHLO, HELO, MAIL FROM and anything else
                        writer.WriteLine("250 OK");
                    }
                }
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }
}
