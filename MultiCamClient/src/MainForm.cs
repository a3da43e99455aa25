#region using
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using DirectShowLib;
using MobiServer;
#endregion

namespace MultiCamClient
{
    public class MainForm : System.Windows.Forms.Form
    {
        #region definitions

        //files
        private const string SETTING_FILE = @"setting\setting_form.txt";

        private const int TEXTBOX_CNT_MAX = 5000;
        private enum CaptureStates
        {
            Default,
            Disabled,
            Still
        }

        private const string CAPTURE_DIRECTORY = "capture";

        private const string DUMMY_FILE = @"dummy.jpg";

        //コールバック用メッセージ
        private const int WM_APP = 0x8000;
        /// <summary>
        /// 0x8000 + 4 = 0x8004, a message number in the application-defined range.
        /// </summary>
        public const int WM_GRAPHNOTIFY_STILL = WM_APP + 4;
        //容量オーバーの警告を表示する空き容量
        private const long FILE_SPACE_MIN = 100000000;//100M bytes
        //ビデオモードでの動画保存間隔（ms）
        private const int CAPTURE_INTERVAL = 10000;
        #endregion

        #region UI elements
        /// <summary> 必要なデザイナ変数です。 </summary>
        private System.ComponentModel.IContainer components = null;

        System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Panel panelPerview;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.PictureBox pictureBoxCapture;
        private System.Windows.Forms.Button buttonOpenStill;
        private System.Windows.Forms.Button buttonCaptureStill;

        // TCP/IP 通信コントロール	
        private MobiServer.Message messageControl;
        private MobiServer.TCPClient clientControl;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
        private System.Windows.Forms.GroupBox groupBoxCamera;
        private System.Windows.Forms.Button buttonCameraClose;
        private System.Windows.Forms.Button buttonCameraOpen;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDownCamera;
        private System.Windows.Forms.Button buttonSetting;
        private System.Windows.Forms.CheckBox checkBoxAutoStart;
        private System.Windows.Forms.NumericUpDown numericUpDownMultiCamID;
        private System.Windows.Forms.GroupBox groupBoxMultiCam;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox checkBoxCaptureImageVisible;
        #endregion

        #region variables

        //キャプチャ関係
        private CaptureStates captureState = CaptureStates.Default;
        private string captureDirectory = "";//静止画保存フォルダ名
        private DSCapture dsCapture1;
        private bool initialized = false;
        private string currentFile = "";//現在選ばれている画像のファイル名
        private bool fileFulled = false;
        #endregion variables

        #region handlers
        // ハンドラ
        private MobiServer.MessageHandler messageHandlerDelegate;
        /// <summary>
        /// Locking keeps concurrent add and remove calls from losing handlers, because the delegate
        /// is reassigned on each call.
        /// </summary>
        private event MobiServer.MessageHandler messageHandler
        {
            add
            {
                lock (this) { messageHandlerDelegate += value; }
            }
            remove
            {
                lock (this) { messageHandlerDelegate -= value; }
            }
        }

        private MobiServer.ClientReadHandler clientReadHandler;

        private MobiServer.ClientWriteHandler clientWriteHandler;
        #endregion variables


        #region form
        public MainForm()
        {

            // Leaves cross-thread control access unchecked. CaptureWorker, which runs on its own
            // thread, changes the controls through Invoke.
            Control.CheckForIllegalCrossThreadCalls = false;

            //Windowsフォーム デザイナでサポートするのに必要です。
            InitializeComponent();

            //設定ファイルの読み込み
            LoadSetting();

            //個々のアプリケーション毎の動作可能なカレントフォルダの設定
            captureDirectory = Path.Combine(Application.StartupPath, CAPTURE_DIRECTORY);

            //イベントハンドラの初期化
            messageHandler += new MessageHandler(this.messageControl.OnMessageEvent);
            clientControl.messageHandler += new MessageHandler(this.messageControl.OnMessageEvent);
            clientWriteHandler = new MobiServer.ClientWriteHandler(this.clientControl.OnServerWriteEvent);
            clientControl.AddReadHandler(new MobiServer.ClientReadHandler(OnServerReadEvent));

            //gui表示初期化
            captureState = CaptureStates.Default;
            ChangeGuiState();
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.panelPerview = new System.Windows.Forms.Panel();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.buttonCaptureStill = new System.Windows.Forms.Button();
            this.buttonOpenStill = new System.Windows.Forms.Button();
            this.checkBoxCaptureImageVisible = new System.Windows.Forms.CheckBox();
            this.pictureBoxCapture = new System.Windows.Forms.PictureBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.groupBoxCamera = new System.Windows.Forms.GroupBox();
            this.checkBoxAutoStart = new System.Windows.Forms.CheckBox();
            this.buttonSetting = new System.Windows.Forms.Button();
            this.numericUpDownCamera = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonCameraClose = new System.Windows.Forms.Button();
            this.buttonCameraOpen = new System.Windows.Forms.Button();
            this.messageControl = new MobiServer.Message();
            this.numericUpDownMultiCamID = new System.Windows.Forms.NumericUpDown();
            this.groupBoxMultiCam = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.clientControl = new MobiServer.TCPClient();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxCapture)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.groupBoxCamera.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownCamera)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMultiCamID)).BeginInit();
            this.groupBoxMultiCam.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.panelPerview);
            this.groupBox3.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.groupBox3.Location = new System.Drawing.Point(38, 274);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(263, 213);
            this.groupBox3.TabIndex = 8;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "プレビュー";
            // 
            // panelPerview
            // 
            this.panelPerview.BackColor = System.Drawing.Color.White;
            this.panelPerview.Location = new System.Drawing.Point(11, 24);
            this.panelPerview.Name = "panelPerview";
            this.panelPerview.Size = new System.Drawing.Size(240, 180);
            this.panelPerview.TabIndex = 0;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.buttonCaptureStill);
            this.groupBox4.Controls.Add(this.buttonOpenStill);
            this.groupBox4.Controls.Add(this.checkBoxCaptureImageVisible);
            this.groupBox4.Controls.Add(this.pictureBoxCapture);
            this.groupBox4.Font = new System.Drawing.Font("MS UI Gothic", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.groupBox4.Location = new System.Drawing.Point(349, 252);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(283, 238);
            this.groupBox4.TabIndex = 9;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "撮影画像";
            // 
            // buttonCaptureStill
            // 
            this.buttonCaptureStill.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonCaptureStill.Location = new System.Drawing.Point(155, 19);
            this.buttonCaptureStill.Name = "buttonCaptureStill";
            this.buttonCaptureStill.Size = new System.Drawing.Size(50, 22);
            this.buttonCaptureStill.TabIndex = 10;
            this.buttonCaptureStill.Text = "撮影";
            this.buttonCaptureStill.Click += new System.EventHandler(this.buttonCaptureStill_Click);
            // 
            // buttonOpenStill
            // 
            this.buttonOpenStill.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.buttonOpenStill.Location = new System.Drawing.Point(211, 19);
            this.buttonOpenStill.Name = "buttonOpenStill";
            this.buttonOpenStill.Size = new System.Drawing.Size(51, 22);
            this.buttonOpenStill.TabIndex = 12;
            this.buttonOpenStill.Text = "開く";
            this.buttonOpenStill.Click += new System.EventHandler(this.buttonOpenStill_Click);
            // 
            // checkBoxCaptureImageVisible
            // 
            this.checkBoxCaptureImageVisible.AutoSize = true;
            this.checkBoxCaptureImageVisible.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.checkBoxCaptureImageVisible.Location = new System.Drawing.Point(22, 23);
            this.checkBoxCaptureImageVisible.Name = "checkBoxCaptureImageVisible";
            this.checkBoxCaptureImageVisible.Size = new System.Drawing.Size(125, 16);
            this.checkBoxCaptureImageVisible.TabIndex = 2;
            this.checkBoxCaptureImageVisible.Text = "キャプチャ画像を表示";
            this.checkBoxCaptureImageVisible.UseVisualStyleBackColor = true;
            // 
            // pictureBoxCapture
            // 
            this.pictureBoxCapture.Location = new System.Drawing.Point(22, 47);
            this.pictureBoxCapture.Name = "pictureBoxCapture";
            this.pictureBoxCapture.Size = new System.Drawing.Size(240, 180);
            this.pictureBoxCapture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxCapture.TabIndex = 1;
            this.pictureBoxCapture.TabStop = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripProgressBar1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 509);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(666, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 16;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 16);
            // 
            // groupBoxCamera
            // 
            this.groupBoxCamera.Controls.Add(this.checkBoxAutoStart);
            this.groupBoxCamera.Controls.Add(this.buttonSetting);
            this.groupBoxCamera.Controls.Add(this.numericUpDownCamera);
            this.groupBoxCamera.Controls.Add(this.label1);
            this.groupBoxCamera.Controls.Add(this.buttonCameraClose);
            this.groupBoxCamera.Controls.Add(this.buttonCameraOpen);
            this.groupBoxCamera.Location = new System.Drawing.Point(116, 161);
            this.groupBoxCamera.Name = "groupBoxCamera";
            this.groupBoxCamera.Size = new System.Drawing.Size(226, 79);
            this.groupBoxCamera.TabIndex = 17;
            this.groupBoxCamera.TabStop = false;
            this.groupBoxCamera.Text = "カメラ";
            // 
            // checkBoxAutoStart
            // 
            this.checkBoxAutoStart.AutoSize = true;
            this.checkBoxAutoStart.Location = new System.Drawing.Point(11, 54);
            this.checkBoxAutoStart.Name = "checkBoxAutoStart";
            this.checkBoxAutoStart.Size = new System.Drawing.Size(93, 16);
            this.checkBoxAutoStart.TabIndex = 20;
            this.checkBoxAutoStart.Text = "自動的に起動";
            this.checkBoxAutoStart.UseVisualStyleBackColor = true;
            // 
            // buttonSetting
            // 
            this.buttonSetting.Location = new System.Drawing.Point(155, 47);
            this.buttonSetting.Name = "buttonSetting";
            this.buttonSetting.Size = new System.Drawing.Size(50, 23);
            this.buttonSetting.TabIndex = 19;
            this.buttonSetting.Text = "設定";
            this.buttonSetting.Click += new System.EventHandler(this.buttonSetting_Click);
            // 
            // numericUpDownCamera
            // 
            this.numericUpDownCamera.Location = new System.Drawing.Point(157, 21);
            this.numericUpDownCamera.Maximum = new decimal(new int[] {
            20,
            0,
            0,
            0});
            this.numericUpDownCamera.Name = "numericUpDownCamera";
            this.numericUpDownCamera.Size = new System.Drawing.Size(56, 19);
            this.numericUpDownCamera.TabIndex = 18;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(134, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(18, 12);
            this.label1.TabIndex = 18;
            this.label1.Text = "ID:";
            // 
            // buttonCameraClose
            // 
            this.buttonCameraClose.Enabled = false;
            this.buttonCameraClose.Location = new System.Drawing.Point(67, 18);
            this.buttonCameraClose.Name = "buttonCameraClose";
            this.buttonCameraClose.Size = new System.Drawing.Size(50, 23);
            this.buttonCameraClose.TabIndex = 13;
            this.buttonCameraClose.Text = "閉じる";
            this.buttonCameraClose.Click += new System.EventHandler(this.buttonCameraClose_Click);
            // 
            // buttonCameraOpen
            // 
            this.buttonCameraOpen.Location = new System.Drawing.Point(6, 18);
            this.buttonCameraOpen.Name = "buttonCameraOpen";
            this.buttonCameraOpen.Size = new System.Drawing.Size(50, 23);
            this.buttonCameraOpen.TabIndex = 12;
            this.buttonCameraOpen.Text = "開く";
            this.buttonCameraOpen.Click += new System.EventHandler(this.buttonCameraOpen_Click);
            // 
            // messageControl
            // 
            this.messageControl.Location = new System.Drawing.Point(348, 12);
            this.messageControl.Name = "messageControl";
            this.messageControl.Size = new System.Drawing.Size(312, 110);
            this.messageControl.TabIndex = 14;
            // 
            // numericUpDownMultiCamID
            // 
            this.numericUpDownMultiCamID.Location = new System.Drawing.Point(32, 21);
            this.numericUpDownMultiCamID.Maximum = new decimal(new int[] {
            30,
            0,
            0,
            0});
            this.numericUpDownMultiCamID.Name = "numericUpDownMultiCamID";
            this.numericUpDownMultiCamID.Size = new System.Drawing.Size(56, 19);
            this.numericUpDownMultiCamID.TabIndex = 22;
            // 
            // groupBoxMultiCam
            // 
            this.groupBoxMultiCam.Controls.Add(this.label3);
            this.groupBoxMultiCam.Controls.Add(this.numericUpDownMultiCamID);
            this.groupBoxMultiCam.Location = new System.Drawing.Point(12, 161);
            this.groupBoxMultiCam.Name = "groupBoxMultiCam";
            this.groupBoxMultiCam.Size = new System.Drawing.Size(96, 79);
            this.groupBoxMultiCam.TabIndex = 23;
            this.groupBoxMultiCam.TabStop = false;
            this.groupBoxMultiCam.Text = "マルチカム";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(9, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(18, 12);
            this.label3.TabIndex = 23;
            this.label3.Text = "ID:";
            // 
            // clientControl
            // 
            this.clientControl.Location = new System.Drawing.Point(12, 12);
            this.clientControl.Name = "clientControl";
            this.clientControl.Size = new System.Drawing.Size(330, 143);
            this.clientControl.TabIndex = 15;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(666, 531);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBoxMultiCam);
            this.Controls.Add(this.groupBoxCamera);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.clientControl);
            this.Controls.Add(this.messageControl);
            this.Controls.Add(this.groupBox3);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "MultiCam Client";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.groupBox3.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxCapture)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBoxCamera.ResumeLayout(false);
            this.groupBoxCamera.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownCamera)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMultiCamID)).EndInit();
            this.groupBoxMultiCam.ResumeLayout(false);
            this.groupBoxMultiCam.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        /// <summary> 使用中のリソースをすべてクリーンアップします。 </summary>
        protected override void Dispose(bool disposing)
        {
            // Settings are saved here on close. Any failure during teardown is swallowed so
            // closing never throws.
            try
            {
                //設定ファイルの保存
                SaveSetting();

                if (dsCapture1 != null)
                {
                    dsCapture1.CloseInterfaces();
                    dsCapture1 = null;
                }
                if (clientControl != null) clientControl.Dispose();
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }
            catch
            {
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Set before auto-open, so SetStatusLabel ignores only calls made during construction
            // and the open button's free-space check is shown.
            initialized = true;
            //自動起動の設定があればカメラを開く
            if (checkBoxAutoStart.Checked)
            {
                buttonCameraOpen_Click(this, EventArgs.Empty);
            }
        }
        #endregion

        #region capture
        public void OnServerReadEvent(object sender, ClientEventArgs e)
        {
            try
            {
                if (e.Bytes != null)
                {
                }
                else if (e.Args != null)
                {
                    // Matches "capture" anywhere in the first argument, ignoring case, so a
                    // command that merely contains the word also triggers a capture.
                    if (Regex.Match(e.Args[0], "capture", RegexOptions.IgnoreCase).Success)
                    {
                        // A worker started by an earlier command is waited for first, as the
                        // workers share captureTime, captureCompleted and the still.
                        if (captureThread != null) captureThread.Join();
                        // Args[1] must parse as a DateTime. A bad value throws, and the catch
                        // below only reports it, so no capture starts.
                        captureTime = DateTime.Parse(e.Args[1]);
                        // The wait for the scheduled time runs on a separate thread so this read
                        // handler returns without it and the socket keeps being read.
                        captureThread = new Thread(new ThreadStart(CaptureWorker));
                        captureThread.Start();
                    }
                }
                else if (e.ConnectState == ClientConnectStates.Connect)
                {
                    // threadWriting is raised around WriteSocket so the client control treats this
                    // as a write from the caller's thread. The same bracket is used in
                    // CaptureWorker.
                    this.clientControl.threadWriting = true;
                    // On every (re)connect, this station announces its multi-cam ID, which the
                    // server uses to tell stations apart.
                    this.clientControl.WriteSocket(new string[] { "id", numericUpDownMultiCamID.Value.ToString() });
                    this.clientControl.threadWriting = false;
                }
                else if (e.ConnectState == ClientConnectStates.Disconnect)
                {
                }
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
            }
        }

        /// <summary>
        /// The caller must size imageBytes. Exactly imageBytes.Length bytes are copied from Scan0,
        /// and that includes any stride padding at the end of each row.
        /// </summary>
        private void CreateImageBytes(Bitmap bitmap, ref byte[] imageBytes)
        {
            //画像のピクセルデータをバイト配列に抽出
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            IntPtr buffer = bitmapData.Scan0;
            System.Runtime.InteropServices.Marshal.Copy(buffer, imageBytes, 0, imageBytes.Length);
            bitmap.UnlockBits(bitmapData);
        }
        #endregion

        #region application process control
        /// <summary>
        /// アプリケーションの多重起動を検査するメソッド
        /// </summary>
        /// <returns>多重起動が存在する場合trueを返す</returns>
        public static bool ExistInstance()
        {
            //同じ名前のプロセスの検索
            string selfName = Process.GetCurrentProcess().ProcessName;
            Process[] processes = Process.GetProcessesByName(selfName);
            // The current process is counted too, so more than one means another instance exists.
            if (processes.Length > 1)
            {

                return true;//多重起動が存在する
            }
            return false;//多重起動は存在しない
        }
        #endregion

        #region ui control
        private void ChangeGuiState()
        {
            switch (captureState)
            {
                case CaptureStates.Default:
                    //画面の有効化
                    if (!fileFulled)
                        buttonCaptureStill.Enabled = true;
                    else
                        buttonCaptureStill.Enabled = false;
                    //ウィンドウクローズ，終了ボタンの有効化
                    ControlBox = true;
                    buttonOpenStill.Enabled = true;
                    break;
                case CaptureStates.Disabled:
                    //GUIの無効化
                    buttonCaptureStill.Enabled = false;
                    buttonOpenStill.Enabled = false;
                    break;
                case CaptureStates.Still:
                    //静止画保存中はボタンを無効化
                    buttonCaptureStill.Enabled = false;
                    // Hides the close box while a still is being saved, so the form cannot be
                    // closed mid-save.
                    ControlBox = false;
                    break;
            }
            // Pumps messages so the enabled states repaint before a long operation continues.
            Application.DoEvents();
        }
        #endregion

        #region file control
        public void InitProgress(int length)
        {
            // Step is range divided by item count, rounded. For example, 0..100 with 8 items gives
            // 12.5, which rounds to 12, so eight steps reach 96, not 100.
            toolStripProgressBar1.Step = (int)Math.Round((toolStripProgressBar1.Maximum - toolStripProgressBar1.Minimum) / (double)length);
            toolStripProgressBar1.Value = 0;
            toolStripProgressBar1.Visible = true;
            toolStripStatusLabel1.Visible = false;
            Application.DoEvents();
        }

        public void StepProgress()
        {
            toolStripStatusLabel1.Visible = false;
            toolStripProgressBar1.PerformStep();
            Update();
            Application.DoEvents();
        }

        public void EndProgress()
        {
            toolStripProgressBar1.Value = 0;
            toolStripProgressBar1.Visible = false;
            toolStripStatusLabel1.Visible = true;
            Application.DoEvents();
        }

        public Image PictureBoxImage
        {
            get { return this.pictureBoxCapture.Image; }
            set { this.pictureBoxCapture.Image = value; }
        }

        #endregion File Control

        #region status
        private void SetStatusFreeSpace()
        {
            string d = Path.GetFullPath(captureDirectory);
            long freeSpace = GetFreeSpace(d);
            // Three bands: above 1,000,000,000 bytes it shows GB in black; below FILE_SPACE_MIN it
            // sets fileFulled; anything between shows MB in red. For example, 500,000,000 bytes
            // shows "500.0M bytes".
            if (freeSpace > 1000000000)
            {
                toolStripStatusLabel1.ForeColor = Color.Black;
                SetStatusLabel("HDD空き容量: {0:0.0}G bytes", freeSpace / 1000000000.0);
                if (fileFulled)
                {
                    fileFulled = false;
                    ChangeGuiState();
                }
            }
            else if (freeSpace < FILE_SPACE_MIN)
            {
                // The low-space label and GUI change happen only on entering the full state, not
                // on every check.
                if (!fileFulled)
                {
                    fileFulled = true;
                    toolStripStatusLabel1.ForeColor = Color.Red;
                    SetStatusLabel("【HDD空き容量減少】 HDD空き容量: {0:0.0}M bytes", freeSpace / 1000000.0);
                    ChangeGuiState();
                }
            }
            else
            {
                if (freeSpace > 1000000)
                {
                    toolStripStatusLabel1.ForeColor = Color.Red;
                    SetStatusLabel("HDD空き容量: {0:0.0}M bytes", freeSpace / 1000000.0);
                    if (fileFulled)
                    {
                        fileFulled = false;
                        ChangeGuiState();
                    }
                }
            }
        }

        private void ShowMessageFull()
        {
            if (fileFulled)
            {
                MessageBox.Show("HDD空き容量が少なくなっています。録画を実行できません。", "HDD空き容量減少");
            }
        }

        private long GetFreeSpace(string path)
        {
            //パスを正規化する
            path = Path.GetFullPath(path);
            //ルートディレクトリを取得する
            string drive = path.Substring(0, 1);

            //System.IO.DriveInfoオブジェクトを作成する
            DriveInfo di = new DriveInfo(drive);
            //ドライブの空き容量をbyte単位で取得する
            long freeSpace = di.AvailableFreeSpace;

            return freeSpace;
        }
        #endregion
        #region event handlers
        private void buttonCaptureStill_Click(System.Object sender, System.EventArgs e)
        {
            captureState = CaptureStates.Disabled;
            ChangeGuiState();
            // Called from the UI thread, so Invoke runs CaptureStillImage synchronously before the
            // save.
            this.Invoke(new System.EventHandler(CaptureStillImage));
            if (capturedBitmap != null) SaveStillImage((Bitmap)AddExif(capturedBitmap));
            captureState = CaptureStates.Default;
            ChangeGuiState();
            // Releases a CaptureWorker that may be waiting on the same flag.
            captureCompleted = true;
        }

        private void CaptureWorker()
        {
            try
            {
                captureState = CaptureStates.Disabled;
                this.Invoke(new MethodInvoker(ChangeGuiState));
                captureCompleted = false;
                // Polls every 100 ms, so the still is taken up to about 100 ms after captureTime.
                // A time already in the past captures at once.
                while (DateTime.Now < captureTime)
                {
                    Thread.Sleep(100);
                }
                // Invoke runs the grab on the UI thread, which owns the DirectShow graph. The
                // worker thread blocks until it returns.
                this.Invoke(new System.EventHandler(CaptureStillImage));
                // Waits for captureCompleted, which CaptureStillImage or the manual capture button
                // sets. It was cleared above so an earlier capture cannot satisfy this wait.
                while (!captureCompleted)
                {
                    Thread.Sleep(100);
                }
                // With no camera open there is no still, and nothing is sent.
                if (capturedBitmap != null)
                {
                    // ImageConverter encodes the whole image, not raw pixels, so the length sent is
                    // the encoded size.
                    byte[] imageBytes = ImageToByteArray(capturedBitmap);
                    //送信用画像配列を送信
                    clientControl.threadWriting = true;
                    // The header carries the binary delimiter and the byte count, so the server knows
                    // exactly how many raw bytes follow in the next write.
                    clientControl.WriteSocket(new string[] { 
                            clientControl.DELIMITER_BINARY, imageBytes.Length.ToString() });
                    PrintDebug(clientControl.DELIMITER_BINARY + "," + imageBytes.Length.ToString());
                    clientControl.WriteSocket(imageBytes);
                    clientControl.threadWriting = false;
                }
                captureState = CaptureStates.Default;
                this.Invoke(new MethodInvoker(ChangeGuiState));
            }
            catch (Exception ex)
            {
                PrintError(ex.StackTrace);
                // After a failure, such as a failed write, the buttons and the write flag are
                // restored, unless the form has closed meanwhile.
                clientControl.threadWriting = false;
                captureState = CaptureStates.Default;
                if (this.IsHandleCreated) this.Invoke(new MethodInvoker(ChangeGuiState));
            }
        }

        private Bitmap capturedBitmap = null;
        private void CaptureStillImage(System.Object sender, System.EventArgs e)
        {
            // Cleared first, so a still taken earlier is never saved or sent as this one.
            capturedBitmap = null;
            if (dsCapture1 != null)
            {
                try
                {
                    capturedBitmap = dsCapture1.Capture();
                    //プレビューウインドウに画像を表示
                    if (checkBoxCaptureImageVisible.Checked)
                    {
                        Image shownImage = pictureBoxCapture.Image;
                        pictureBoxCapture.Image = capturedBitmap.Clone(new Rectangle(0, 0, capturedBitmap.Width, capturedBitmap.Height), capturedBitmap.PixelFormat);
                        if (shownImage != null) shownImage.Dispose();
                    }
                }
                catch (Exception)
                {
                    // A failed grab closes the whole form. captureCompleted is still set
                    // afterwards so a waiting worker is released.
                    Close();
                }
            }
            else
            {
                PrintError("カメラは開いていません．");
            }
            captureCompleted = true;
        }

        private void SaveStillImage(System.Drawing.Bitmap bitmap)
        {
            //拡張子=jpg
            System.DateTime d = System.DateTime.Now;
            // Names follow yyyyMMddHHmmss_ID.jpg. Two saves in the same second with the same ID
            // write to the same file.
            string fileName = Path.Combine(captureDirectory, string.Format(@"{0:0000}{1:00}{2:00}{3:00}{4:00}{5:00}_{6}.jpg",
                d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, numericUpDownMultiCamID.Value));

            //フォルダを作成
            if (!System.IO.Directory.Exists(captureDirectory))
            {
                System.IO.Directory.CreateDirectory(captureDirectory);
            }

            //EncoderParameters クラスの設定をします
            System.Drawing.Imaging.EncoderParameters eps;
            eps = new System.Drawing.Imaging.EncoderParameters(1);
            //圧縮率
            eps.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);

            //保存に使用する ImageCodecInfo オブジェクトを取得
            System.Drawing.Imaging.ImageCodecInfo ici = null;
            System.Drawing.Imaging.ImageCodecInfo[] icilist;
            icilist = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < icilist.Length; i++)
            {
                if (icilist[i].MimeType == "image/jpeg")
                {
                    ici = icilist[i];
                    break;
                }
            }

            //Image-->Bitmap--->Save
            bitmap.Save(fileName, ici, eps);
            this.currentFile = fileName;
        }

        private void buttonOpenStill_Click(System.Object sender, System.EventArgs e)
        {
            if (!System.IO.Directory.Exists(captureDirectory) )
            {
                //フォルダを作成
                if (!System.IO.Directory.Exists(captureDirectory))
                    System.IO.Directory.CreateDirectory(captureDirectory);
                System.IO.Directory.CreateDirectory(captureDirectory);
            }
            this.OpenExplorer(captureDirectory);
        }

        private void OpenExplorer(string directory)
        {
            //探検の場所を取得
            string progPath = System.IO.Path.GetDirectoryName(Environment.SystemDirectory) + System.IO.Path.DirectorySeparatorChar + "explorer";
            //探検へ送る引数を作成
            string progArg = "\"" + directory + "\"";
            System.Diagnostics.Process p = new System.Diagnostics.Process();

            //探検のパスを設定
            p.StartInfo.FileName = progPath;
            //探検へ送る引数を設定
            p.StartInfo.Arguments = progArg;
            //探検を起動
            p.Start();
            p.Dispose();
        }

        private Image AddExif(Image image)
        {
            return image;
        }
        #endregion
        #region main form control

        public void SetStatusLabel(string message, params object[] args)
        {
            // Before initialized is set, status text is dropped rather than shown.
            if (initialized)
            {
                toolStripStatusLabel1.Visible = true;
                toolStripProgressBar1.Visible = false;
                toolStripStatusLabel1.Text = string.Format(message, args);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// The file format is three lines: "camera&lt;TAB&gt;autostart", then the multi-cam ID,
        /// then the show-image flag. A missing file keeps the designer defaults. A parse error
        /// stops at that line, so values applied earlier stay in effect.
        /// </summary>
        private void LoadSetting()
        {
            System.IO.StreamReader sr = null;
            string path = System.Windows.Forms.Application.StartupPath + @"\" + SETTING_FILE;
            string line = "";

            try
            {
                // The first run has no settings file, so the designer defaults are kept.
                if (!System.IO.File.Exists(path)) return;

                sr = new System.IO.StreamReader(path);

                //1行目を読み込む
                line = sr.ReadLine();

                //文字列を分ける
                string[] vs = line.Split('\t');

                //controlに反映
                numericUpDownCamera.Value = decimal.Parse(vs[0]);
                checkBoxAutoStart.Checked = bool.Parse(vs[1]);

                line = sr.ReadLine();
                numericUpDownMultiCamID.Value = decimal.Parse(line);

                line = sr.ReadLine();
                checkBoxCaptureImageVisible.Checked = bool.Parse(line);
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }
            }
        }

        private void SaveSetting()
        {
            System.IO.StreamWriter sw = null;
            string path = System.Windows.Forms.Application.StartupPath + @"\" + SETTING_FILE;

            try
            {
                // Overwrites the file in the order LoadSetting reads it. If the setting folder
                // does not exist, the error is only reported.
                sw = new System.IO.StreamWriter(path, false);

                //設定を書き込む
                sw.WriteLine("{0}\t{1}", numericUpDownCamera.Value, checkBoxAutoStart.Checked);
                sw.WriteLine("{0}", numericUpDownMultiCamID.Value);
                sw.WriteLine("{0}", checkBoxCaptureImageVisible.Checked);
            }
            catch (Exception ex)
            {
                PrintError(ex.Message);
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw = null;
                }
            }
        }
        #endregion

        #region camera control
        private void buttonCameraOpen_Click(object sender, EventArgs e)
        {
            this.buttonCameraOpen.Enabled = false;
            if (OpenCamera())
            {
                SetStatusFreeSpace();
                if (fileFulled) ShowMessageFull();
                this.buttonCameraClose.Enabled = true;
            }
            else
            {
                this.buttonCameraClose.Enabled = false;
                this.buttonCameraOpen.Enabled = true;
            }
        }

        private bool OpenCamera()
        {
            // Only one camera graph may exist at a time, so a second open is refused.
            if (this.dsCapture1 == null)
            {
                dsCapture1 = new DSCapture(this.panelPerview, (int)this.numericUpDownCamera.Value);
                // A graph that failed to start is torn down and dropped, so the next open can try
                // again.
                if (!dsCapture1.isActive)
                {
                    PrintError("カメラの初期化に失敗しました．");
                    try
                    {
                        dsCapture1.CloseInterfaces();
                    }
                    catch { }
                    dsCapture1 = null;
                    return false;
                }
                else
                {
                    PrintMessage("カメラを初期化しました．");
                    return true;
                }
            }
            else
            {
                PrintError("カメラは既に開かれています．");
                return false;
            }
        }

        private bool CloseCamera()
        {
            if (dsCapture1 != null)
            {
                dsCapture1.CloseInterfaces();
                dsCapture1 = null;
                PrintMessage("カメラを停止しました．");
                return true;
            }
            else
            {
                PrintError("カメラは開いていません．");
                return false;
            }
        }

        private void buttonCameraClose_Click(object sender, EventArgs e)
        {
            this.buttonCameraClose.Enabled = false;
            CloseCamera();
            this.buttonCameraOpen.Enabled = true;
        }
        #endregion

        public void PrintError(string m, params object[] args)
        {
            MessageEventArgs e = new MessageEventArgs(string.Format(m, args), States.Error);
            if (this.messageHandlerDelegate != null) this.messageHandlerDelegate(this, e);
        }

        public void PrintMessage(string m, params object[] args)
        {
            MessageEventArgs e = new MessageEventArgs(string.Format(m, args));
            if (this.messageHandlerDelegate != null) this.messageHandlerDelegate(this, e);
        }

        public void PrintDebug(string m, params object[] args)
        {
            MessageEventArgs e = new MessageEventArgs(string.Format(m, args), States.Debug);
            if (this.messageHandlerDelegate != null) this.messageHandlerDelegate(this, e);
        }

        private void buttonSetting_Click(object sender, EventArgs e)
        {
            // Property pages need a running graph.
            if ((dsCapture1 != null) && (dsCapture1.isActive))
            {
                this.dsCapture1.ShowPropertyPages();
            }
        }

        public Image ByteArrayToImage(byte[] b)
        {
            ImageConverter imgconv = new ImageConverter();
            Image img = (Image)imgconv.ConvertFrom(b);
            return img;
        }

        public byte[] ImageToByteArray(Image img)
        {
            ImageConverter converter = new ImageConverter();
            byte[] bytes = (byte[])converter.ConvertTo(img, typeof(byte[]));
            return bytes;
        }

        private Thread captureThread;

        private DateTime captureTime;

        private bool captureCompleted;
    }
}
