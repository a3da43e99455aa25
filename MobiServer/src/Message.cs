using System;
using System.Windows.Forms;

namespace MobiServer
{
	/// <summary>
	/// フォームとクライアントが送るメッセージを一行ずつ表示するログ
	/// </summary>
	public class Message : UserControl
	{
		private System.Windows.Forms.TextBox textBoxMessage;

		public Message()
		{
			InitializeComponent();
		}

		/// <summary>
		/// メッセージを受け取った時に呼び出されます．ソケットのスレッドからも呼ばれます．
		/// </summary>
		public void OnMessageEvent(object sender, MessageEventArgs e)
		{
			// 別スレッドからの書き込みは，画面があるうちは UI スレッドに渡す
			if (this.IsHandleCreated && this.InvokeRequired)
			{
				// BeginInvoke posts the call and returns at once, so the socket thread never waits
				// on the UI. Before the handle exists, the line is appended on the calling thread.
				this.BeginInvoke(new MessageHandler(this.OnMessageEvent), sender, e);
				return;
			}
			string line = e.Message;
			if (e.State == States.Error)
				line = "[Error] " + line;
			else if (e.State == States.Debug)
				line = "[Debug] " + line;

			lock (this)
			{
				this.textBoxMessage.AppendText(line + Environment.NewLine);
			}
		}

		#region コンポーネント

		private void InitializeComponent()
		{
			this.textBoxMessage = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBoxMessage
			// 
			this.textBoxMessage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxMessage.Multiline = true;
			this.textBoxMessage.Name = "textBoxMessage";
			this.textBoxMessage.ReadOnly = true;
			this.textBoxMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBoxMessage.TabIndex = 0;
			// 
			// Message
			// 
			this.Controls.Add(this.textBoxMessage);
			this.Name = "Message";
			this.Size = new System.Drawing.Size(312, 110);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
