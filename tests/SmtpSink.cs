/*
 * Listens on the loopback address and answers a minimal SMTP exchange on a background thread,
 * keeping each message body it receives in Mails. Clients are served one after another on that
 * thread.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// An SMTP server on 127.0.0.1 that keeps the text of each mail it is sent.
    /// </summary>
    class SmtpSink
    {
        public readonly List<string> Mails = new List<string>();
        readonly TcpListener listener;

        public SmtpSink(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // A background thread, so the blocked accept does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            // Stopping the listener makes the waiting accept throw, which ends Serve through the
            // catches below.
            listener.Stop();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                    using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 sink");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Commands are compared in upper case, and any command other than DATA
                            // and QUIT is answered with 250.
                            string command = line.ToUpperInvariant();
                            // After DATA, the lines up to the lone "." line form the message,
                            // which is added under a lock on Mails.
                            if (command.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                var mail = new StringBuilder();
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    mail.AppendLine(line);
                                lock (Mails)
                                    Mails.Add(mail.ToString());
                                writer.WriteLine("250 kept");
                            }
                            else if (command.StartsWith("QUIT"))
                            {
                                // QUIT ends this client's session, and the outer loop then waits
                                // for the next client.
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else
                                writer.WriteLine("250 ok");
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }
}
