// Stand-in for the multi-camera server that MultiCam Client stations connect to. It speaks what
// the client's TCPClient control and MainForm speak:
// - from each station, UTF-16 text lines ended by \r\n, fields split by ','. "id,<n>" names the
//   station; "<binary delimiter>,<length>" is followed by <length> raw bytes, an image, which is
//   saved in the images folder beside this exe.
// - to every station, on "capture <seconds>" typed on standard input, the ASCII line
//   "capture,<local time now + seconds, yyyy/MM/dd HH:mm:ss>\r\n". "quit" ends the server.
// Usage: mono MultiCamServer.exe [port (4321)] [binary delimiter (----qwertyqwertyqwerty------)]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MultiCamServer
{
    public class Station
    {
        private const int BUFFER_SIZE = 4096;
        private static readonly byte[] LINE_END = Encoding.Unicode.GetBytes("\r\n");

        private readonly Server server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string endPoint;
        private string id = "?";

        public Station(Server server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            this.stream = client.GetStream();
            this.endPoint = client.Client.RemoteEndPoint.ToString();
        }

        public string Name
        {
            get { return "station " + this.id + " (" + this.endPoint + ")"; }
        }

        public void Send(byte[] data)
        {
            lock (this.stream)
            {
                this.stream.Write(data, 0, data.Length);
            }
        }

        public void Close()
        {
            this.client.Close();
        }

        /// <summary>
        /// Reads the station's text lines and images until it drops the link. What is left over
        /// then, such as the single zero byte a client sends as it goes, is ignored.
        /// </summary>
        public void Run()
        {
            List<byte> pending = new List<byte>();
            byte[] buffer = new byte[BUFFER_SIZE];
            int imageLength = -1;
            int size;

            try
            {
                while ((size = this.stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < size; i++) pending.Add(buffer[i]);

                    while (true)
                    {
                        if (imageLength >= 0)
                        {
                            if (pending.Count < imageLength) break;
                            this.SaveImage(pending.GetRange(0, imageLength).ToArray());
                            pending.RemoveRange(0, imageLength);
                            imageLength = -1;
                            continue;
                        }
                        int end = FindLineEnd(pending);
                        if (end < 0) break;
                        string line = Encoding.Unicode.GetString(pending.GetRange(0, end).ToArray());
                        pending.RemoveRange(0, end + LINE_END.Length);
                        imageLength = this.ReadLine(line);
                    }
                }
            }
            catch (IOException)
            {
            }
            this.server.Remove(this);
        }

        /// <summary> The byte offset of the first UTF-16 "\r\n", or -1. </summary>
        private static int FindLineEnd(List<byte> data)
        {
            for (int i = 0; i + LINE_END.Length <= data.Count; i += 2)
            {
                if (data[i] == LINE_END[0] && data[i + 1] == LINE_END[1]
                    && data[i + 2] == LINE_END[2] && data[i + 3] == LINE_END[3])
                    return i;
            }
            return -1;
        }

        /// <summary> Handles one text line; gives the length of the image that follows it, or -1. </summary>
        private int ReadLine(string line)
        {
            string[] args = line.Split(',');
            int length;
            if (args.Length == 2 && args[0] == "id")
            {
                this.id = args[1];
                this.server.Print("{0}: announced its ID", this.Name);
            }
            else if (args.Length == 2 && args[0] == this.server.BinaryDelimiter && int.TryParse(args[1], out length) && length > 0)
            {
                return length;
            }
            else
            {
                this.server.Print("{0}: {1}", this.Name, line);
            }
            return -1;
        }

        private void SaveImage(byte[] data)
        {
            string extension = ".bin";
            string description = "data that is not an image";
            try
            {
                using (Image image = Image.FromStream(new MemoryStream(data)))
                {
                    foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
                    {
                        if (codec.FormatID == image.RawFormat.Guid)
                            extension = codec.FilenameExtension.Split(';')[0].TrimStart('*').ToLowerInvariant();
                    }
                    description = string.Format("{0}x{1} image", image.Width, image.Height);
                }
            }
            catch (ArgumentException)
            {
            }

            string name = string.Format("station{0}_{1:yyyyMMdd_HHmmss_fff}{2}", this.id, DateTime.Now, extension);
            string path = Path.Combine(this.server.ImageDirectory, name);
            File.WriteAllBytes(path, data);
            this.server.Print("{0}: saved a {1}, {2} bytes, as {3}", this.Name, description, data.Length, path);
        }
    }

    public class Server
    {
        private readonly TcpListener listener;
        private readonly List<Station> stations = new List<Station>();

        public readonly string BinaryDelimiter;
        public readonly string ImageDirectory;

        public Server(int port, string binaryDelimiter)
        {
            this.BinaryDelimiter = binaryDelimiter;
            this.ImageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
            Directory.CreateDirectory(this.ImageDirectory);
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Print(string format, params object[] args)
        {
            lock (this)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + string.Format(format, args));
            }
        }

        public void Start()
        {
            this.listener.Start();
            this.Print("listening on {0}; type \"capture <seconds>\" or \"quit\"", this.listener.LocalEndpoint);
            Thread accept = new Thread(this.Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        private void Accept()
        {
            while (true)
            {
                Station station = new Station(this, this.listener.AcceptTcpClient());
                lock (this.stations) this.stations.Add(station);
                this.Print("{0}: connected", station.Name);
                Thread reader = new Thread(station.Run);
                reader.IsBackground = true;
                reader.Start();
            }
        }

        public void Remove(Station station)
        {
            lock (this.stations) this.stations.Remove(station);
            station.Close();
            this.Print("{0}: disconnected", station.Name);
        }

        /// <summary> Sends "capture,&lt;now + seconds&gt;" to every station. </summary>
        public void SendCapture(double seconds)
        {
            string time = DateTime.Now.AddSeconds(seconds).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
            byte[] command = Encoding.ASCII.GetBytes("capture," + time + "\r\n");
            Station[] targets;
            lock (this.stations) targets = this.stations.ToArray();
            foreach (Station station in targets)
            {
                try
                {
                    station.Send(command);
                    this.Print("{0}: sent capture,{1}", station.Name, time);
                }
                catch (IOException e)
                {
                    this.Print("{0}: could not send: {1}", station.Name, e.Message);
                }
            }
            if (targets.Length == 0) this.Print("no station is connected");
        }

        public static int Main(string[] args)
        {
            int port = (args.Length > 0) ? int.Parse(args[0]) : 4321;
            Server server = new Server(port, (args.Length > 1) ? args[1] : "----qwertyqwertyqwerty------");
            server.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double seconds;
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                if (words[0] == "capture" && words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    server.SendCapture(seconds);
                else
                    server.Print("commands: capture <seconds>, quit");
            }
            return 0;
        }
    }
}
