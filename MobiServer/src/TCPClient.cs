/*
 * A Windows Forms control that connects to a TCP server, receives data on a background thread and
 * passes it to registered read handlers. Received bytes are decoded as ASCII and cut into lines by
 * the line delimiter, then into items by the item delimiter. When binary mode is enabled, a line
 * whose first item matches the binary delimiter and whose second item is a positive length
 * switches the reader to collect that many raw bytes, which are then handed on as one block.
 * Outgoing string arrays are joined with the same delimiters and sent as UTF-16. Settings are
 * loaded from a text file at construction and written back on disposal.
 */
using System;
using System.Collections;
using System.ComponentModel; 
using System.Drawing;
using System.IO;  
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
#pragma warning disable 1591

namespace MobiServer
{
	/// <summary>
	/// クライアントからイベントを送るときに使用するデリゲート
	/// </summary>
	public delegate void ClientWriteHandler(object sender, ClientEventArgs e);
	/// <summary>
	/// クライアントがイベントを受取るときに呼び出すデリゲート
	/// </summary>
	public delegate void ClientReadHandler(object sender, ClientEventArgs e);

	/// <summary>
	/// TCPClient の概要の説明です。
	/// </summary>
	public class TCPClient : UserControl
	{
		/// <summary>
		/// Path relative to the application's startup folder; LoadSetting reads it and SaveSetting
		/// writes it.
		/// </summary>
		private const string SETTING_FILE = @"setting\setting_client.txt";

		private TcpClient client = null;
		private Thread clientThread = null;
		private Thread keepThread = null;

		/// <summary>
		/// Maps keys to read handlers; each read event is passed to every value held here.
		/// </summary>
		private Hashtable readHandlerHolder = null;
		/// <summary>
		/// Unescaped delimiters used by Parse, Split and Join; InitDelimiter sets them from the
		/// controls, and the binary one also follows the binary text box whenever it changes.
		/// </summary>
		public string DELIMITER_LINE = "";
		public string DELIMITER_ARGS = "";
		public string DELIMITER_BINARY = "";
		private const string DELIMITER_BINARY_DEFAULT = "----qwertyqwertyqwerty------";

		private enum BinaryModes { Off, Prepare, On };
		/// <summary>
		/// While On, Run reads raw bytes and ParseBytes copies them into binaryBytes at
		/// binaryPosition until binaryLength bytes have arrived.
		/// </summary>
		private BinaryModes binaryMode = BinaryModes.Off;
		private int binaryLength = 0;
		private int binaryPosition = 0;
		private byte[] binaryBytes = null;

		private const string LOCAL_IP = "127.0.0.1";
		/// <summary>
		/// Largest single read in text mode, and the upper bound on each read in binary mode.
		/// </summary>
		private const int SOCKET_BUFF_SIZE = 1024;

		public bool isOpen = false;
		/// <summary>
		/// Set by Disconnect so that Run's finally block leaves the control reset to
		/// DisconnectServer.
		/// </summary>
		private bool threadClosing = false;
		public bool threadWriting = false;

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.GroupBox groupBoxClient;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.NumericUpDown numericUpDownPort;
		private System.Windows.Forms.CheckBox checkBoxAutoStart;
		private System.Windows.Forms.GroupBox groupBoxDelimiter;
		private System.Windows.Forms.ComboBox comboBoxDelimiterItem;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox comboBoxDelimiterLine;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBoxIP;
		private System.Windows.Forms.CheckBox checkBoxLocalHost;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.Button buttonClientDisconnect;
		private System.Windows.Forms.Button buttonClientConnect;
		private System.Windows.Forms.GroupBox groupBoxSetting;

		/// <summary> メッセージ伝達用のデリゲート </summary>
		public event MessageHandler messageHandler = null;
		/// <summary> クライアントから状況を送るときに呼び出される </summary>
		public event ClientWriteHandler clientWriteHandler = null;

		private System.Windows.Forms.GroupBox groupBoxBinary;
		private System.Windows.Forms.TextBox textBoxBinary;
		private System.Windows.Forms.CheckBox checkBoxBinary;

		public TCPClient()
		{
			// InitDelimiter runs after LoadSetting so it reads the controls once the settings file
			// has filled them; the handler table is created before any connection can raise
			// events.
			InitializeComponent();
			textBoxBinary.Text = DELIMITER_BINARY_DEFAULT;
			LoadSetting();
			readHandlerHolder = new Hashtable();
			InitDelimiter();
		}

		#region ボタンイベント

		/// <summary>
		/// The settings controls are locked while connected, so the address and delimiters cannot
		/// change during a session.
		/// </summary>
		private void ConnectServer()
		{
			this.buttonClientConnect.Enabled = false;

			if (this.Connect())
			{
				PrintMessage("サーバーに接続しました．(IP:{0}, Port:{1})",
					this.textBoxIP.Text, this.numericUpDownPort.Value);
				this.buttonClientConnect.Enabled = false;
				this.buttonClientDisconnect.Enabled = true;
				this.ChangeGUIEnabled(false);
			}
			else
			{
				PrintError("サーバーの接続に失敗しました．(IP:{0}, Port:{1})",
					textBoxIP.Text, numericUpDownPort.Value);
				this.buttonClientConnect.Enabled = true;
				this.buttonClientDisconnect.Enabled = false;
			}
		}

		private void DisconnectServer()
		{
			this.buttonClientDisconnect.Enabled = false;
			this.Disconnect();
			this.ChangeGUIEnabled(true);
			PrintMessage("サーバーから切断しました．(IP:{0}, Port:{1})",
				textBoxIP.Text, numericUpDownPort.Value);
			this.buttonClientConnect.Enabled = true;
		}

		private void ChangeGUIEnabled(bool flag)
		{
			this.comboBoxDelimiterItem.Enabled = flag;
			this.comboBoxDelimiterLine.Enabled = flag;

			this.textBoxIP.Enabled = flag;
			this.numericUpDownPort.Enabled = flag;
			this.checkBoxLocalHost.Enabled = flag;
			this.checkBoxAutoStart.Enabled = flag;

			this.checkBoxBinary.Enabled = flag;
			this.textBoxBinary.Enabled = flag;
		}

		#endregion ボタンイベント

		#region ソケット

		/// <summary>
		/// サーバーへ接続し，受取るための別スレッドを立ち上げます。
		/// </summary>
		private bool Connect()
		{
			// Returns true only when the socket reports connected. A SocketException closes and
			// drops the half-made client; any other exception is logged, and false is returned in
			// both cases.
			bool r = false;
			threadClosing = false;
			threadWriting = false;

			try
			{
				// The localhost option overwrites the IP box, so SaveSetting later stores the
				// loopback address.
				if (this.checkBoxLocalHost.Checked)
				{
					this.textBoxIP.Text = LOCAL_IP;
				}

				client = new TcpClient();
				client.Connect(this.textBoxIP.Text, (int)this.numericUpDownPort.Value);

				if (client.Connected)
				{
					// Handlers receive Connect before the reader thread starts, so it precedes any
					// data events.
					CreateReadEvent(ClientConnectStates.Connect);

					clientThread = new Thread(new ThreadStart(this.Run));
					clientThread.Start();
					
					isOpen = true;
					r = true;
				}
			}
			catch (SocketException)
			{
				client.Close();
				client = null;
			}
			catch (Exception e)
			{
				PrintError(e.ToString());
			}

			return r;
		}

		/// <summary>
		/// サーバーとクライアントの切断処理を行います。
		/// </summary>
		public void Disconnect()
		{
			try
			{
				// threadClosing is raised first so the reader's finally block skips its own
				// control reset; the socket is closed before the reader thread is aborted.
				isOpen = false;
				threadClosing = true;

				if(client != null)
				{
					client.Close();
					client = null;
				}
				if(clientThread != null)
				{
					clientThread.Abort();
					clientThread = null;
				}

				CreateReadEvent(ClientConnectStates.Disconnect);
			}
			catch (Exception e)
			{
				PrintError(e.ToString());
			}
		}

		/// <summary>
		/// ソケットの処理
		/// </summary>
		private void Run()
		{
			// Loops until Read returns 0 or throws IOException. Text mode accumulates ASCII text
			// in message and parses complete lines; binary mode feeds bytes straight to
			// ParseBytes.
			NetworkStream nets = client.GetStream();

			try
			{
				byte[] rbuffer;
                string message="";
				int size;
				byte[] rdata;

				while (true)
				{
					size = 0;
					try
					{
						if (binaryMode == BinaryModes.On)
						{
							// Never reads past the announced block, so bytes after it stay in the
							// stream for text parsing; e.g. length 3000 with 2500 received asks
							// for at most 500.
							int readLength = Math.Min(
								binaryLength - binaryPosition, SOCKET_BUFF_SIZE);
							rbuffer = new byte[readLength + 1];
							size = nets.Read(rbuffer, 0, readLength);
						}
						else
						{
						    rbuffer = new byte[SOCKET_BUFF_SIZE + 1];
						    size = nets.Read(rbuffer, 0, SOCKET_BUFF_SIZE);
						}
                    }
                    catch (IOException)
					{
						break;
					}
					
					if (size == 0) break;

					if (binaryMode == BinaryModes.On)
					{
						rdata = new byte[size];
						Array.Copy(rbuffer, 0, rdata, 0, size);
						ParseBytes(rdata);
					}
					else
					{
						rdata = new byte[size];
						Array.Copy(rbuffer, 0, rdata, 0, size);
						message += Encoding.ASCII.GetString(rdata);
					    // Fires an event for each complete line and leaves the unfinished tail in
					    // message; it may also switch binaryMode to On.
					    Parse(ref message, DELIMITER_LINE);
						// 見出しと同じ読み込みで届いたバイナリは message の末尾に残るので，
						// 受信したバイト列から取り出して渡す
						while (binaryMode == BinaryModes.On && message != "")
						{
							// Leftover characters are taken as the last message.Length bytes of
							// this read's buffer, capped at the bytes still owed; e.g. size 100
							// with 30 characters left copies from index 70. Whatever remains goes
							// back to Parse as text.
							int length = Math.Min(message.Length, binaryLength - binaryPosition);
							rdata = new byte[length];
							Array.Copy(rbuffer, size - message.Length, rdata, 0, length);
							message = message.Substring(length);
							ParseBytes(rdata);
							Parse(ref message, DELIMITER_LINE);
						}
					}
				}
			}
			catch (SocketException)
			{
				this.ChangeGUIEnabled(true);
				PrintMessage("サーバーから切断しました．(IP:{0}, Port:{1})",
					textBoxIP.Text, numericUpDownPort.Value);
				this.buttonClientConnect.Enabled = true;
				this.buttonClientDisconnect.Enabled = false;
			}
			catch (ThreadAbortException)
			{
				// ResetAbort lets the finally block and the thread exit run normally after
				// Disconnect aborts the thread.
				Thread.ResetAbort();
			}
			catch (Exception e)
			{
				PrintError(e.Message);
			}
			finally
			{
				// Sends a single zero byte first if the connection is still up, then closes the
				// stream and client.
				byte[] clearData = new byte[1];
				this.WriteSocket(clearData);
				if (nets != null) nets.Close();
				if (client != null) client.Close();

				PrintDebug("サーバから切断しました．");
				// 部品は UI スレッドで戻す．利用者の切断では DisconnectServer が戻している
				if (!threadClosing) this.BeginInvoke(new MethodInvoker(delegate
				{
					this.buttonClientDisconnect.Enabled = false;
					this.buttonClientConnect.Enabled = true;
					this.ChangeGUIEnabled(true);
				}));
			}
		}

		/// <summary>
		/// サーバへ送信を行います．
		/// </summary>
		public void WriteSocket(string[] args)
		{
			// An empty result from Join sends nothing. The text is encoded with Encoding.Unicode,
			// at two bytes per character, and written under the same lock as the byte overload.
			string str = Join(args);
			if (str == "") return;
			byte[] mesages = Encoding.Unicode.GetBytes(str);
			lock (this)
			{
				if ((client != null) && client.Connected)
				{
					NetworkStream nets = client.GetStream();
					if (nets.CanWrite)
						nets.Write(mesages, 0, mesages.Length);
				}
			}
		}

		/// <summary>
		/// サーバへ送信を行います．
		/// </summary>
		public void WriteSocket(byte[] buffers)
		{
			// Locking this serialises writes from callers and from Run's finally block.
			lock (this)
			{
				if ((client != null) && client.Connected)
				{
					NetworkStream nets = client.GetStream();
					if (nets.CanWrite)
						nets.Write(buffers, 0, buffers.Length);
				}
			}
		}

		#endregion ソケット

		#region パース

		private void Parse(
			ref string line, string delimiter)
		{
			// The delimiter is used as a regex pattern. Every piece but the last is a complete
			// line; the last is the unfinished remainder. E.g. "a,b" CR LF "c" gives an event for
			// "a,b" and leaves line as "c"; "a" CR LF gives pieces "a" and "" and leaves line
			// empty.
			string[] messages = Regex.Split(line, delimiter);

			for (int i = 0; i < messages.Length; i++)
			{
				#region バイナリモード
				// Only complete lines can start binary mode. On a header, the pieces after it are
				// rejoined into line unparsed, and Run then hands them to ParseBytes as block
				// data.
				if (checkBoxBinary.Checked && binaryMode == BinaryModes.Off && i < messages.Length - 1)
				{
					#region　バイナリモード切り替え
					string[] args = Split(messages[i]);
					if (CheckBinaryDelimiter(args))
					{
						if (i < messages.Length - 1)
						{
							line = String.Join(delimiter, messages, i+1, 
								messages.Length-(i+1));
						}
						else
						{
							line = "";
						}
						return;
					}
					#endregion
				}
				#endregion

				if (i < messages.Length - 1)
				{
					PrintDebug("{0}", messages[i]);
					CreateReadEvent(messages[i]);
				}
				else
				{
					// The last piece counts as complete only when the buffer ended with the
					// delimiter; an empty last piece fires no event.
					if (line.EndsWith(delimiter))
					{
						if (messages[i] != "")
						{
							PrintDebug("{0}", messages[i]);
							CreateReadEvent(messages[i]);
						}
						line = "";
					}
					else
					{
						line = messages[i];
					}
				}
			}		
		}

		private void ParseBytes(byte[] bytes)
		{
			// When the chunk reaches the end of the block, only the owed bytes are copied; e.g.
			// length 10, position 8 and 5 bytes copies 2. The full array then goes to handlers and
			// text mode resumes.
			if ((binaryPosition + bytes.Length) >= binaryLength)
			{
				int size = binaryLength - binaryPosition;
				Array.Copy(bytes, 0, binaryBytes, binaryPosition, size);
		
				CreateReadEvent(binaryBytes);
				binaryPosition = binaryLength;
				binaryMode = BinaryModes.Off;
			}
			else
			{
				Array.Copy(bytes, 0, binaryBytes, binaryPosition, bytes.Length);
				binaryPosition += bytes.Length;
			}
		}

		private bool CheckBinaryDelimiter(string[] args)
		{
			// args[0] is matched as a regex against the binary delimiter, and args[1] must parse
			// as a positive int. A missing or bad length returns false and leaves the mode
			// unchanged.
			Match bm = Regex.Match(args[0], DELIMITER_BINARY);
			try
			{
				if (bm.Success)
				{
					int length = int.Parse(args[1]);
					if (length <= 0) return false;
					binaryBytes = new byte[length];
					binaryLength = length;
					binaryPosition = 0;
					binaryMode = BinaryModes.On;
					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
		}

		#endregion パース

		#region イベント処理

		/// <summary>
		/// サーバがイベントを発生した時に呼び出されます
		/// </summary>
		public void AddReadHandler(ClientReadHandler readHandler)
		{
			// Each handler is stored under the count at insertion; Hashtable enumerates values in
			// no set order, so calls need not follow the order of adding.
			this.readHandlerHolder.Add(readHandlerHolder.Count, readHandler);
		}

		/// <summary>
		/// サーバに任意のデータを送信するときに呼び出されます
		/// </summary>
		public void OnServerWriteEvent(object sender, ClientEventArgs e)
		{
			try
			{
				// Sends the event's string items as one delimited line; write errors are logged
				// rather than thrown to the raiser.
				WriteSocket(e.Args);
			}
			catch (Exception ex)
			{
				this.PrintError(ex.Message);
			}
		}

		/// <summary>
		/// データを受け取った時サーバに呼び出させます
		/// </summary>
		public void CreateReadEvent(string data)
		{
            // Split returns null only after logging a failure; otherwise every handler gets the
            // items.
            string[] args = this.Split(data);
            if (args == null) return;
            ClientEventArgs e = new ClientEventArgs(args);
			
			foreach (ClientReadHandler r in this.readHandlerHolder.Values)
			{
				if (r != null)
				{
					r(this, e);
				}
			}
		}

		/// <summary>
		/// やり取りするオブジェクトを受け取った時にサーバに呼び出させます
		/// </summary>
		public void CreateReadEvent(byte[] bytes)
		{
			if (bytes == null) return;
			ClientEventArgs e = new ClientEventArgs(bytes);
			
			foreach (ClientReadHandler r in this.readHandlerHolder.Values)
			{
				if (r != null)
				{
					r(this, e);
				}
			}
		}

		/// <summary>
		/// クライアントの接続、切断が変化したときにサーバに呼び出させます
		/// </summary>
		public void CreateReadEvent(ClientConnectStates state)
		{
			ClientEventArgs e = new ClientEventArgs(state);
			
			foreach (ClientReadHandler r in this.readHandlerHolder.Values)
			{
				if (r != null)
				{
					r(this, e);
				}
			}
		}

		#endregion イベント処理

        #region ログ
        
		/// <summary>
		/// エラーメッセージをログに記載します．
		/// </summary>
		public void PrintError(string m, params object[] args)
		{
			// m is a composite format string, so literal braces in it must be doubled.
			MessageEventArgs r = new MessageEventArgs(
				string.Format(m, args), States.Error);
			if (this.messageHandler != null)
				this.messageHandler(this, r);
		}

		/// <summary>
		/// 基本的なメッセージをログに記載します．
		/// </summary>
		public void PrintMessage(string m, params object[] args)
		{
			MessageEventArgs r = new MessageEventArgs(
				string.Format(m, args));
			if (this.messageHandler != null)
				this.messageHandler(this, r);
		}

		/// <summary>
		/// デバッグ用メッセージをログに記載します．
		/// </summary>
		public void PrintDebug(string m, params object[] args)
		{
			MessageEventArgs r = new MessageEventArgs(
				string.Format(m, args), States.Debug);
			if (this.messageHandler != null)
				this.messageHandler(this, r);
		}

        #endregion ログ

		#region 保存、読み込み

		public void SaveSetting()
		{
			StreamWriter writer = null;
			// Writes four lines: IP, port, localhost and auto-start flags separated by tabs; the
			// item delimiter; the line delimiter; and the binary flag with the regex-escaped
			// binary delimiter. LoadSetting reads them back in this order.
			string filePath = Application.StartupPath + "\\" + SETTING_FILE;

			try
			{
				writer = new StreamWriter(filePath, false);
				writer.WriteLine("{0}\t{1}\t{2}\t{3}",
					this.textBoxIP.Text,
					this.numericUpDownPort.Value,
					this.checkBoxLocalHost.Checked,
					this.checkBoxAutoStart.Checked);
					
				try
				{
					// Falls back to the first list item if reading the selection throws.
					writer.WriteLine("{0}", comboBoxDelimiterItem.SelectedItem);
				}
				catch
				{
					writer.WriteLine("{0}", comboBoxDelimiterItem.Items[0]);
				}
				try
				{
					writer.WriteLine("{0}", comboBoxDelimiterLine.SelectedItem);
				}
				catch
				{
					writer.WriteLine("{0}", comboBoxDelimiterLine.Items[0]);
				}
				// Escaping lets the text box hold the delimiter as typed text, which TextChanged
				// unescapes back to the same value.
				writer.WriteLine("{0}\t{1}", checkBoxBinary.Checked, 
					Regex.Escape(DELIMITER_BINARY));
			}
			catch (Exception e)
			{
				PrintMessage(e.Message);
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
					writer = null;
				}
			}
		}

		public void LoadSetting()
		{
			StreamReader reader = null;
			string filePath = Application.StartupPath + "\\" + SETTING_FILE;
			string buffer = "";
			string[] temp = null;

			try
			{
				// A missing file keeps the designer defaults. A short or malformed line throws and
				// is logged, leaving the fields read before it already set.
				if (!File.Exists(filePath)) return;

				reader = new StreamReader(filePath);
				#region 基本設定
				buffer = reader.ReadLine();
				temp = buffer.Split("\t".ToCharArray());

				this.textBoxIP.Text = temp[0];
				this.numericUpDownPort.Value = int.Parse(temp[1]);
				this.checkBoxLocalHost.Checked = bool.Parse(temp[2]);
				this.checkBoxAutoStart.Checked = bool.Parse(temp[3]);
				#endregion

				#region デリミタ設定
				buffer = reader.ReadLine();
				comboBoxDelimiterItem.Text = buffer;
				buffer = reader.ReadLine();
				comboBoxDelimiterLine.Text = buffer;

				#endregion

				#region バイナリ設定
				buffer = reader.ReadLine();
				temp = buffer.Split("\t".ToCharArray());
				checkBoxBinary.Checked = bool.Parse(temp[0]);
				// Setting the text fires TextChanged, which updates DELIMITER_BINARY.
				textBoxBinary.Text = temp[1];
				#endregion

			}
			catch (Exception e)
			{
				PrintError(e.Message);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
					reader = null;
				}
			}
		}

		#endregion 保存、読み込み

		#region String処理

		private void InitDelimiter()
		{
			try
			{
				// A null SelectedItem throws on ToString and falls back to the first item.
				// Regex.Unescape turns list text such as backslash-r backslash-n into real CR LF
				// characters.
				this.DELIMITER_ARGS = 
					Regex.Unescape(comboBoxDelimiterItem.SelectedItem.ToString());
			}
			catch
			{
				this.DELIMITER_ARGS = 
					Regex.Unescape(comboBoxDelimiterItem.Items[0].ToString());
			}
			try
			{
				this.DELIMITER_LINE = 
					Regex.Unescape(comboBoxDelimiterLine.SelectedItem.ToString());
			}
			catch
			{
				this.DELIMITER_LINE = 
					Regex.Unescape(comboBoxDelimiterLine.Items[0].ToString());
			}
			this.DELIMITER_BINARY = 
				Regex.Unescape(textBoxBinary.Text);
		}

		private string Join(string[] args)
		{
			string str = "";
			try
			{
				// Items are joined by DELIMITER_ARGS and the line delimiter is appended, so each
				// call forms one full line. A null array throws inside String.Join, and the result
				// stays empty.
				str = String.Join(DELIMITER_ARGS, args);
				str += DELIMITER_LINE;
			}
			catch (Exception e)
			{
				PrintError(e.Message);
			}

			return str;
		}

		private string[] Split(string message)
		{
			string[] ret = null;
			
			try
			{
				// Each character of DELIMITER_ARGS separates items on its own, unlike Parse, which
				// matches the line delimiter as one pattern.
				ret = message.Split(this.DELIMITER_ARGS.ToCharArray());
			}
			catch (Exception e)
			{
				PrintError(e.Message);
			}

			return ret;
		}

		#endregion String処理
		#region Image操作

		public Image ByteArrayToImage(byte[] b)
		{
			// ImageConverter reads the bytes as an encoded image; ImageToByteArray is its reverse.
			ImageConverter convert = new ImageConverter();
			Image img = (Image)convert.ConvertFrom(b);
			
			return img;
		}

		public byte[] ImageToByteArray(Image img)
		{
			ImageConverter convert = new ImageConverter();
			byte[] b = 
				(byte[])convert.ConvertTo(img, typeof(byte[]));
			
			return b;
		}
		#endregion Image操作

		#region GUIイベント

		private void textBoxBinary_TextChanged(object sender, System.EventArgs e)
		{
			// Stored unescaped so the regex match in CheckBinaryDelimiter sees control characters
			// written as escapes.
			DELIMITER_BINARY = Regex.Unescape(textBoxBinary.Text);
		}

		private void TCPClient_Load(object sender, System.EventArgs e)
		{
			if (checkBoxAutoStart.Checked)
				ConnectServer();
		}

		private void buttonClientConnect_Click(object sender, System.EventArgs e)
		{
			ConnectServer();
		}

		private void buttonClientDisconnect_Click(object sender, System.EventArgs e)
		{
			DisconnectServer();
		}

		#endregion GUIイベント

		#region コンポーネント

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Settings are saved and the connection closed while the controls still exist, before
			// components are disposed.
			SaveSetting();
			DisconnectServer();
			if( disposing && (components != null) ) components.Dispose();
			base.Dispose( disposing );
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.groupBoxClient = new System.Windows.Forms.GroupBox();
            this.groupBoxBinary = new System.Windows.Forms.GroupBox();
            this.checkBoxBinary = new System.Windows.Forms.CheckBox();
            this.textBoxBinary = new System.Windows.Forms.TextBox();
            this.groupBoxSetting = new System.Windows.Forms.GroupBox();
            this.checkBoxAutoStart = new System.Windows.Forms.CheckBox();
            this.checkBoxLocalHost = new System.Windows.Forms.CheckBox();
            this.label16 = new System.Windows.Forms.Label();
            this.numericUpDownPort = new System.Windows.Forms.NumericUpDown();
            this.groupBoxDelimiter = new System.Windows.Forms.GroupBox();
            this.comboBoxDelimiterItem = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.comboBoxDelimiterLine = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBoxIP = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.buttonClientDisconnect = new System.Windows.Forms.Button();
            this.buttonClientConnect = new System.Windows.Forms.Button();
            this.groupBoxClient.SuspendLayout();
            this.groupBoxBinary.SuspendLayout();
            this.groupBoxSetting.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).BeginInit();
            this.groupBoxDelimiter.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxClient
            // 
            this.groupBoxClient.Controls.Add(this.groupBoxBinary);
            this.groupBoxClient.Controls.Add(this.groupBoxSetting);
            this.groupBoxClient.Controls.Add(this.label16);
            this.groupBoxClient.Controls.Add(this.numericUpDownPort);
            this.groupBoxClient.Controls.Add(this.groupBoxDelimiter);
            this.groupBoxClient.Controls.Add(this.textBoxIP);
            this.groupBoxClient.Controls.Add(this.label13);
            this.groupBoxClient.Controls.Add(this.buttonClientDisconnect);
            this.groupBoxClient.Controls.Add(this.buttonClientConnect);
            this.groupBoxClient.Location = new System.Drawing.Point(3, 3);
            this.groupBoxClient.Name = "groupBoxClient";
            this.groupBoxClient.Size = new System.Drawing.Size(321, 137);
            this.groupBoxClient.TabIndex = 3;
            this.groupBoxClient.TabStop = false;
            this.groupBoxClient.Text = "クライアント";
            // 
            // groupBoxBinary
            // 
            this.groupBoxBinary.Controls.Add(this.checkBoxBinary);
            this.groupBoxBinary.Controls.Add(this.textBoxBinary);
            this.groupBoxBinary.Location = new System.Drawing.Point(133, 74);
            this.groupBoxBinary.Name = "groupBoxBinary";
            this.groupBoxBinary.Size = new System.Drawing.Size(175, 58);
            this.groupBoxBinary.TabIndex = 48;
            this.groupBoxBinary.TabStop = false;
            this.groupBoxBinary.Text = "バイナリモード";
            // 
            // checkBoxBinary
            // 
            this.checkBoxBinary.AutoSize = true;
            this.checkBoxBinary.Location = new System.Drawing.Point(6, 15);
            this.checkBoxBinary.Name = "checkBoxBinary";
            this.checkBoxBinary.Size = new System.Drawing.Size(143, 16);
            this.checkBoxBinary.TabIndex = 1;
            this.checkBoxBinary.Text = "以下のデリミタで移行する";
            this.checkBoxBinary.UseVisualStyleBackColor = true;
            // 
            // textBoxBinary
            // 
            this.textBoxBinary.Location = new System.Drawing.Point(15, 35);
            this.textBoxBinary.Name = "textBoxBinary";
            this.textBoxBinary.Size = new System.Drawing.Size(152, 19);
            this.textBoxBinary.TabIndex = 0;
            this.textBoxBinary.TextChanged += new System.EventHandler(this.textBoxBinary_TextChanged);
            // 
            // groupBoxSetting
            // 
            this.groupBoxSetting.Controls.Add(this.checkBoxAutoStart);
            this.groupBoxSetting.Controls.Add(this.checkBoxLocalHost);
            this.groupBoxSetting.Location = new System.Drawing.Point(6, 74);
            this.groupBoxSetting.Name = "groupBoxSetting";
            this.groupBoxSetting.Size = new System.Drawing.Size(121, 58);
            this.groupBoxSetting.TabIndex = 47;
            this.groupBoxSetting.TabStop = false;
            this.groupBoxSetting.Text = "設定";
            // 
            // checkBoxAutoStart
            // 
            this.checkBoxAutoStart.Location = new System.Drawing.Point(6, 35);
            this.checkBoxAutoStart.Name = "checkBoxAutoStart";
            this.checkBoxAutoStart.Size = new System.Drawing.Size(97, 18);
            this.checkBoxAutoStart.TabIndex = 46;
            this.checkBoxAutoStart.Text = "自動的に起動";
            // 
            // checkBoxLocalHost
            // 
            this.checkBoxLocalHost.Location = new System.Drawing.Point(6, 15);
            this.checkBoxLocalHost.Name = "checkBoxLocalHost";
            this.checkBoxLocalHost.Size = new System.Drawing.Size(105, 18);
            this.checkBoxLocalHost.TabIndex = 42;
            this.checkBoxLocalHost.Text = "localhostで利用";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(63, 26);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(24, 16);
            this.label16.TabIndex = 40;
            this.label16.Text = "IP:";
            // 
            // numericUpDownPort
            // 
            this.numericUpDownPort.Location = new System.Drawing.Point(102, 48);
            this.numericUpDownPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownPort.Name = "numericUpDownPort";
            this.numericUpDownPort.Size = new System.Drawing.Size(48, 19);
            this.numericUpDownPort.TabIndex = 4;
            this.numericUpDownPort.Value = new decimal(new int[] {
            4321,
            0,
            0,
            0});
            // 
            // groupBoxDelimiter
            // 
            this.groupBoxDelimiter.Controls.Add(this.comboBoxDelimiterItem);
            this.groupBoxDelimiter.Controls.Add(this.label1);
            this.groupBoxDelimiter.Controls.Add(this.comboBoxDelimiterLine);
            this.groupBoxDelimiter.Controls.Add(this.label2);
            this.groupBoxDelimiter.Location = new System.Drawing.Point(215, 11);
            this.groupBoxDelimiter.Name = "groupBoxDelimiter";
            this.groupBoxDelimiter.Size = new System.Drawing.Size(93, 60);
            this.groupBoxDelimiter.TabIndex = 46;
            this.groupBoxDelimiter.TabStop = false;
            this.groupBoxDelimiter.Text = "デリミタ";
            // 
            // comboBoxDelimiterItem
            // 
            this.comboBoxDelimiterItem.Items.AddRange(new object[] {
            ",",
            "\\t"});
            this.comboBoxDelimiterItem.Location = new System.Drawing.Point(43, 12);
            this.comboBoxDelimiterItem.Name = "comboBoxDelimiterItem";
            this.comboBoxDelimiterItem.Size = new System.Drawing.Size(42, 20);
            this.comboBoxDelimiterItem.TabIndex = 44;
            this.comboBoxDelimiterItem.Text = ",";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 41);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(25, 12);
            this.label1.TabIndex = 43;
            this.label1.Text = "(行)";
            // 
            // comboBoxDelimiterLine
            // 
            this.comboBoxDelimiterLine.Items.AddRange(new object[] {
            "\\r\\n",
            "\\r",
            "\\n",
            "\\0"});
            this.comboBoxDelimiterLine.Location = new System.Drawing.Point(38, 37);
            this.comboBoxDelimiterLine.Name = "comboBoxDelimiterLine";
            this.comboBoxDelimiterLine.Size = new System.Drawing.Size(48, 20);
            this.comboBoxDelimiterLine.TabIndex = 5;
            this.comboBoxDelimiterLine.Text = "\\r\\n";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(4, 17);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(37, 12);
            this.label2.TabIndex = 45;
            this.label2.Text = "(項目)";
            // 
            // textBoxIP
            // 
            this.textBoxIP.Location = new System.Drawing.Point(102, 23);
            this.textBoxIP.Name = "textBoxIP";
            this.textBoxIP.Size = new System.Drawing.Size(104, 19);
            this.textBoxIP.TabIndex = 3;
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(60, 50);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(40, 16);
            this.label13.TabIndex = 37;
            this.label13.Text = "ポート:";
            // 
            // buttonClientDisconnect
            // 
            this.buttonClientDisconnect.Enabled = false;
            this.buttonClientDisconnect.Location = new System.Drawing.Point(6, 47);
            this.buttonClientDisconnect.Name = "buttonClientDisconnect";
            this.buttonClientDisconnect.Size = new System.Drawing.Size(48, 24);
            this.buttonClientDisconnect.TabIndex = 2;
            this.buttonClientDisconnect.Text = "切断";
            this.buttonClientDisconnect.Click += new System.EventHandler(this.buttonClientDisconnect_Click);
            // 
            // buttonClientConnect
            // 
            this.buttonClientConnect.Location = new System.Drawing.Point(6, 18);
            this.buttonClientConnect.Name = "buttonClientConnect";
            this.buttonClientConnect.Size = new System.Drawing.Size(48, 23);
            this.buttonClientConnect.TabIndex = 1;
            this.buttonClientConnect.Text = "接続";
            this.buttonClientConnect.Click += new System.EventHandler(this.buttonClientConnect_Click);
            // 
            // TCPClient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.groupBoxClient);
            this.Name = "TCPClient";
            this.Size = new System.Drawing.Size(330, 143);
            this.Load += new System.EventHandler(this.TCPClient_Load);
            this.groupBoxClient.ResumeLayout(false);
            this.groupBoxClient.PerformLayout();
            this.groupBoxBinary.ResumeLayout(false);
            this.groupBoxBinary.PerformLayout();
            this.groupBoxSetting.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).EndInit();
            this.groupBoxDelimiter.ResumeLayout(false);
            this.groupBoxDelimiter.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

	}
}
