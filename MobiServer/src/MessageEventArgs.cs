using System;

namespace MobiServer
{
	/// <summary>
	/// メッセージをログへ伝えるときに使用するデリゲート
	/// </summary>
	public delegate void MessageHandler(object sender, MessageEventArgs e);

	/// <summary>
	/// メッセージの種類
	/// </summary>
	public enum States
	{
		Message,
		Error,
		Debug
	}

	/// <summary>
	/// ログへ送るメッセージとその種類
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		private string message;
		private States state;

		/// <summary>
		/// A message without a state counts as States.Message, which the log writes with no prefix.
		/// Only Error and Debug get one.
		/// </summary>
		public MessageEventArgs(string message)
		{
			this.message = message;
			this.state = States.Message;
		}

		public MessageEventArgs(string message, States state)
		{
			this.message = message;
			this.state = state;
		}

		/// <summary>
		/// イベントで送られてくるメッセージ
		/// </summary>
		public string Message
		{
			get
			{
				return message;
			}
		}

		/// <summary>
		/// メッセージの種類
		/// </summary>
		public States State
		{
			get
			{
				return state;
			}
		}
	}
}
