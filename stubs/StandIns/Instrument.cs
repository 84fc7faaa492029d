// Stand-in for the lab instruments (devices) that the evdeNex drivers talk to over VISA.
// It listens on a loopback TCP port, logs each command line it gets, splits a line at ';' and
// answers each command that has an entry in the reply table that its caller gives it, using a
// command's replies in turn (the last one again once they run out). A command with no entry gets
// no reply, so the driver sees VISA's timeout.
// Run by itself: StandIns.exe [port] ["COMMAND=reply text" ...] (port 5025 by default).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class Instrument : IDisposable
    {
        readonly TcpListener listener;
        readonly List<string> log = new List<string>();
        readonly Dictionary<string, Queue<byte[]>> replies = new Dictionary<string, Queue<byte[]>>(StringComparer.OrdinalIgnoreCase);
        readonly List<TcpClient> clients = new List<TcpClient>();

        public Instrument(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public string Resource { get { return "TCPIP0::127.0.0.1::" + Port + "::SOCKET"; } }

        public event Action<string> LineReceived;

        public string[] Log
        {
            get { lock (log) return log.ToArray(); }
        }

        // A text reply; the line end is added.
        public void Reply(string command, string text)
        {
            Add(command, Encoding.ASCII.GetBytes(text + "\n"));
        }

        // Float32 values, little-endian, as an IEEE 488.2 definite-length block.
        public void ReplyFloats(string command, params float[] values)
        {
            ReplyBlock(command, values.SelectMany(BitConverter.GetBytes).ToArray());
        }

        // A file's bytes as an IEEE 488.2 definite-length block: "#", the digit count, the byte
        // count, the bytes and a line end.
        public void ReplyBlock(string command, byte[] data)
        {
            string count = data.Length.ToString();
            byte[] head = Encoding.ASCII.GetBytes("#" + count.Length + count);
            Add(command, head.Concat(data).Concat(new byte[] { (byte)'\n' }).ToArray());
        }

        // Bytes sent as they are.
        public void ReplyRaw(string command, byte[] data)
        {
            Add(command, data);
        }

        void Add(string command, byte[] reply)
        {
            lock (replies)
            {
                if (!replies.ContainsKey(command))
                    replies[command] = new Queue<byte[]>();
                replies[command].Enqueue(reply);
            }
        }

        byte[] Answer(string command)
        {
            lock (replies)
            {
                Queue<byte[]> queue;
                if (!replies.TryGetValue(command, out queue))
                    return null;
                return queue.Count > 1 ? queue.Dequeue() : queue.Peek();
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string line;
                while ((line = ReadLine(stream)) != null)
                {
                    lock (log)
                        log.Add(line);
                    if (LineReceived != null)
                        LineReceived(line);
                    foreach (string command in line.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0))
                    {
                        byte[] reply = Answer(command);
                        if (reply != null)
                            stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                client.Close();
            }
        }

        // One line up to '\n'; a definite-length block inside it ("#", n digits, that many
        // bytes) is taken whole, line ends included. Bytes become chars one to one.
        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                    return line.ToString();
                line.Append((char)b);
                if (b != '#')
                    continue;
                int digits = stream.ReadByte();
                if (digits < 0)
                    break;
                line.Append((char)digits);
                if (digits < '1' || digits > '9')
                    continue;
                string count = string.Empty;
                for (int i = 0; i < digits - '0' && (b = stream.ReadByte()) >= 0; i++)
                    count += (char)b;
                line.Append(count);
                int length;
                if (!Int32.TryParse(count, out length))
                    continue;
                for (int i = 0; i < length && (b = stream.ReadByte()) >= 0; i++)
                    line.Append((char)b);
            }
            return line.Length > 0 ? line.ToString() : null;
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                clients.ForEach(c => c.Close());
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 && !args[0].Contains("=") ? Int32.Parse(args[0]) : 5025;
            Instrument instrument = new Instrument(port);
            foreach (string arg in args.Where(a => a.Contains("=")))
            {
                int eq = arg.IndexOf('=');
                instrument.Reply(arg.Substring(0, eq), arg.Substring(eq + 1));
            }
            instrument.LineReceived += line => Console.WriteLine("> " + line);
            Console.WriteLine("Stand-in instrument on " + instrument.Resource);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
