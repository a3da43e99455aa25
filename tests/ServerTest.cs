using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MobiServer;
using NUnit.Framework;

namespace MultiCamClient.Tests
{
    /// <summary>
    /// The client box and capture on command, through MainForm and its TCPClient, with a
    /// TcpListener on 127.0.0.1 as the server.
    /// </summary>
    [TestFixture]
    public class ServerTest : FormTestBase
    {
        private TcpListener listener;
        private TcpClient station;
        private NetworkStream server;
        private List<ClientEventArgs> received = new List<ClientEventArgs>();

        [SetUp]
        public void StartListener()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            received.Clear();
        }

        [TearDown]
        public void StopListener()
        {
            if (station != null) station.Close();
            station = null;
            listener.Stop();
        }

        private int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary> Accepts the station and reads one UTF-16 line from it. </summary>
        private string AcceptAndReadLine()
        {
            station = listener.AcceptTcpClient();
            server = station.GetStream();
            server.ReadTimeout = 10000;
            return ReadLine();
        }

        private string ReadLine()
        {
            List<byte> line = new List<byte>();
            // The client writes UTF-16, two bytes a character, so bytes are taken in pairs;
            // "id,3\r\n" is 12 bytes.
            while (!Encoding.Unicode.GetString(line.ToArray()).EndsWith("\r\n"))
            {
                line.Add(ReadByte());
                line.Add(ReadByte());
            }
            return Encoding.Unicode.GetString(line.ToArray());
        }

        private byte ReadByte()
        {
            int b = server.ReadByte();
            // At end of stream ReadByte gives -1, and throwing keeps ReadLine from looping on it
            // forever.
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        /// <summary>
        /// Lines to the client go out as ASCII, one byte a character, unlike the UTF-16 it sends
        /// back.
        /// </summary>
        private void Send(string ascii)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(ascii);
            server.Write(bytes, 0, bytes.Length);
        }

        private MainForm OpenConnectedForm(int multiCamId)
        {
            MainForm form = OpenForm();
            Find<NumericUpDown>(form, "numericUpDownMultiCamID").Value = multiCamId;
            Find<TCPClient>(form, "clientControl").AddReadHandler(delegate(object sender, ClientEventArgs e)
            {
                // Events with neither Args nor Bytes are dropped, so the counts below cover only
                // lines and byte blocks.
                lock (received) { if (e.Args != null || e.Bytes != null) received.Add(e); }
            });
            ClickConnect(form, Port);
            return form;
        }

        /// <summary> Types 127.0.0.1 and the port into the client box and clicks 接続. </summary>
        private static void ClickConnect(MainForm form, int port)
        {
            Find<TextBox>(form, "textBoxIP").Text = "127.0.0.1";
            Find<NumericUpDown>(form, "numericUpDownPort").Value = port;
            Find<Button>(form, "buttonClientConnect").PerformClick();
        }

        private int ReceivedCount()
        {
            lock (received) return received.Count;
        }

        [Test]
        public void ConnectAnnouncesTheMultiCamId()
        {
            using (MainForm form = OpenConnectedForm(3))
            {
                Assert.AreEqual("id,3\r\n", AcceptAndReadLine());
                StringAssert.Contains("サーバーに接続しました．(IP:127.0.0.1, Port:" + Port + ")", Log(form));
                Assert.IsFalse(Find<Button>(form, "buttonClientConnect").Enabled);
            }
        }

        [Test]
        public void ClosedPortGivesTheFailureLine()
        {
            // The port is read while the listener runs. After Stop nothing listens on it, so the
            // connect is refused.
            int port = Port;
            listener.Stop();
            using (MainForm form = OpenForm())
            {
                ClickConnect(form, port);

                StringAssert.Contains("サーバーの接続に失敗しました．", Log(form));
                Assert.IsTrue(Find<Button>(form, "buttonClientConnect").Enabled);
            }
        }

        [Test]
        public void DisconnectEndsTheLink()
        {
            using (MainForm form = OpenConnectedForm(1))
            {
                AcceptAndReadLine();
                Find<Button>(form, "buttonClientDisconnect").PerformClick();

                Assert.AreEqual(-1, server.ReadByte());
                StringAssert.Contains("サーバーから切断しました．", Log(form));
                Assert.IsTrue(Find<Button>(form, "buttonClientConnect").Enabled);
            }
        }

        [Test]
        public void ServerClosingUpdatesTheFormOnTheUiThread()
        {
            using (MainForm form = OpenConnectedForm(1))
            {
                AcceptAndReadLine();
                Button connect = Find<Button>(form, "buttonClientConnect");
                List<Thread> changedOn = new List<Thread>();
                connect.EnabledChanged += delegate { changedOn.Add(Thread.CurrentThread); };
                Find<TextBox>(form, "textBoxMessage").TextChanged += delegate { changedOn.Add(Thread.CurrentThread); };

                station.Close();

                // A close from the server logs サーバから切断しました．, a different text from the サーバーから line
                // of a user disconnect.
                Assert.IsTrue(WaitFor(() => connect.Enabled && Log(form).Contains("サーバから切断しました．")));
                // At least the button and the log change, and each handler must have run on this
                // thread, the one that created the form.
                Assert.GreaterOrEqual(changedOn.Count, 2);
                foreach (Thread thread in changedOn) Assert.AreSame(Thread.CurrentThread, thread);
            }
        }

        [Test]
        public void CaptureCommandSendsTheStillBack()
        {
            using (MainForm form = OpenConnectedForm(2))
            {
                AcceptAndReadLine();
                Find<Button>(form, "buttonCameraOpen").PerformClick();
                string header = null;
                byte[] image = null;
                // ReadLine blocks, so the reply is read on another thread and the test thread
                // stays with the form while the capture runs.
                Thread reader = new Thread(delegate()
                {
                    header = ReadLine();
                    // The header is "<delimiter>,<length>\r\n". TrimEnd drops the line end before
                    // the length is parsed, and exactly that many raw bytes follow.
                    byte[] data = new byte[int.Parse(header.TrimEnd().Split(',')[1])];
                    for (int i = 0; i < data.Length; i++) data[i] = ReadByte();
                    image = data;
                });
                reader.Start();

                Send("capture," + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n");

                Assert.IsTrue(WaitFor(() => image != null), "no image came back");
                StringAssert.StartsWith("----qwertyqwertyqwerty------,", header);
                using (Image still = Image.FromStream(new MemoryStream(image)))
                {
                    Assert.AreEqual(new Size(640, 480), still.Size);
                }
            }
        }

        [Test]
        public void CaptureCommandWithNoCameraFreesTheButtonsOnTheUiThread()
        {
            using (MainForm form = OpenConnectedForm(2))
            {
                AcceptAndReadLine();
                Button capture = Find<Button>(form, "buttonCaptureStill");
                List<Thread> changedOn = new List<Thread>();
                capture.EnabledChanged += delegate { changedOn.Add(Thread.CurrentThread); };

                Send("capture," + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n");

                // Two changes are expected, off and then on again, both on this thread. The
                // buttons must not stay disabled when no camera is open.
                Assert.IsTrue(WaitFor(() => changedOn.Count == 2 && capture.Enabled), "the buttons stay disabled");
                StringAssert.Contains("カメラは開いていません．", Log(form));
                CollectionAssert.AreEqual(new Thread[] { Thread.CurrentThread, Thread.CurrentThread }, changedOn);
            }
        }

        [Test]
        public void LinesAreSplitAndJoinedIntoEvents()
        {
            using (MainForm form = OpenConnectedForm(1))
            {
                AcceptAndReadLine();
                // The first line is split across two writes 300 ms apart, and the client must join
                // "abc,1" and "23" into abc,123.
                Send("abc,1");
                Thread.Sleep(300);
                // Three lines in one write give three events, and "{z}", with no comma, gives a
                // single field.
                Send("23\r\nx,4\r\ny,5\r\n{z}\r\n");

                Assert.IsTrue(WaitFor(() => ReceivedCount() == 4));
                CollectionAssert.AreEqual(new string[] { "abc", "123" }, received[0].Args);
                CollectionAssert.AreEqual(new string[] { "x", "4" }, received[1].Args);
                CollectionAssert.AreEqual(new string[] { "y", "5" }, received[2].Args);
                CollectionAssert.AreEqual(new string[] { "{z}" }, received[3].Args);
            }
        }

        [Test]
        public void BinaryModeDeliversTheBytesAfterItsHeader()
        {
            using (MainForm form = OpenConnectedForm(1))
            {
                AcceptAndReadLine();
                Find<CheckBox>(form, "checkBoxBinary").Checked = true;
                Send("----qwertyqwertyqwerty------,5\r\n");
                Thread.Sleep(300);
                // The block holds 0 and 13, which must be read as data, not as text or a line end.
                server.Write(new byte[] { 1, 2, 0, 13, 255 }, 0, 5);
                Thread.Sleep(300);
                Send("z,9\r\n");
                Thread.Sleep(300);
                // The header, its bytes and the next line in one write.
                List<byte> oneWrite = new List<byte>(Encoding.ASCII.GetBytes("----qwertyqwertyqwerty------,3\r\n"));
                // 13,10 is CR LF inside the three counted bytes and must not end a line. The "w,8"
                // right after it must still be parsed as a line.
                oneWrite.AddRange(new byte[] { 200, 13, 10 });
                oneWrite.AddRange(Encoding.ASCII.GetBytes("w,8\r\n"));
                server.Write(oneWrite.ToArray(), 0, oneWrite.Count);
                Thread.Sleep(300);
                // A header split inside its length.
                Send("----qwertyqwertyqwerty------,1");
                Thread.Sleep(300);
                // The length arrives as "1" then "0", so the block is 10 bytes, exactly
                // "0123456789".
                Send("0\r\n0123456789");

                // Header lines are not delivered as Args. The three blocks and the lines z,9 and
                // w,8 make the 5 events.
                Assert.IsTrue(WaitFor(() => ReceivedCount() == 5));
                CollectionAssert.AreEqual(new byte[] { 1, 2, 0, 13, 255 }, received[0].Bytes);
                CollectionAssert.AreEqual(new string[] { "z", "9" }, received[1].Args);
                CollectionAssert.AreEqual(new byte[] { 200, 13, 10 }, received[2].Bytes);
                CollectionAssert.AreEqual(new string[] { "w", "8" }, received[3].Args);
                CollectionAssert.AreEqual(Encoding.ASCII.GetBytes("0123456789"), received[4].Bytes);
            }
        }

        [Test]
        public void SettingsComeBackAtTheNextStart()
        {
            using (MainForm form = OpenForm())
            {
                Find<NumericUpDown>(form, "numericUpDownCamera").Value = 3;
                Find<NumericUpDown>(form, "numericUpDownMultiCamID").Value = 5;
                Find<CheckBox>(form, "checkBoxCaptureImageVisible").Checked = true;
                Find<TextBox>(form, "textBoxIP").Text = "127.0.0.1";
                Find<NumericUpDown>(form, "numericUpDownPort").Value = 5000;
                Find<CheckBox>(form, "checkBoxLocalHost").Checked = true;
                Find<ComboBox>(form, "comboBoxDelimiterItem").SelectedIndex = 1;
                Find<ComboBox>(form, "comboBoxDelimiterLine").SelectedIndex = 2;
                Find<CheckBox>(form, "checkBoxBinary").Checked = true;
                Find<TextBox>(form, "textBoxBinary").Text = "--abc--";
            }
            using (MainForm form = OpenForm())
            {
                Assert.AreEqual(3m, Find<NumericUpDown>(form, "numericUpDownCamera").Value);
                Assert.IsFalse(Find<CheckBox>(form, "checkBoxAutoStart").Checked);
                Assert.AreEqual(5m, Find<NumericUpDown>(form, "numericUpDownMultiCamID").Value);
                Assert.IsTrue(Find<CheckBox>(form, "checkBoxCaptureImageVisible").Checked);
                Assert.AreEqual("127.0.0.1", Find<TextBox>(form, "textBoxIP").Text);
                Assert.AreEqual(5000m, Find<NumericUpDown>(form, "numericUpDownPort").Value);
                Assert.IsTrue(Find<CheckBox>(form, "checkBoxLocalHost").Checked);
                // Index 1 of the item list and index 2 of the line list show their escapes as
                // text: backslash-t and backslash-n.
                Assert.AreEqual("\\t", Find<ComboBox>(form, "comboBoxDelimiterItem").Text);
                Assert.AreEqual("\\n", Find<ComboBox>(form, "comboBoxDelimiterLine").Text);
                Assert.IsTrue(Find<CheckBox>(form, "checkBoxBinary").Checked);
                Assert.AreEqual("--abc--", Find<TextBox>(form, "textBoxBinary").Text);
            }
        }

        [Test]
        public void SavedAutoStartConnectsAndAnnounces()
        {
            // The second line of setting_form.txt gives the ID 4 that is announced. With the
            // client file, the form connects to this listener on load.
            File.WriteAllText(Path.Combine(SettingDirectory, "setting_form.txt"), "0\tFalse\r\n4\r\nFalse\r\n");
            File.WriteAllText(Path.Combine(SettingDirectory, "setting_client.txt"),
                "127.0.0.1\t" + Port + "\tFalse\tTrue\r\n,\r\n\\r\\n\r\nFalse\t----qwertyqwertyqwerty------\r\n");

            using (MainForm form = OpenForm())
            {
                Assert.AreEqual("id,4\r\n", AcceptAndReadLine());
                StringAssert.Contains("サーバーに接続しました．", Log(form));
            }
        }
    }
}
