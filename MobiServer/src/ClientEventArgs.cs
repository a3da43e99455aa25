/*
 * Carries one of three payloads for client events: a list of text items, a received byte block, or
 * a connection state. Each constructor fills one and leaves the other payload fields null.
 */
using System;

namespace MobiServer
{
	/// <summary>
	/// 送信クライアントの状態
	/// </summary>
	public enum ClientConnectStates
	{
		None,
		Connect,
		Disconnect
	}

	/// <summary>
	/// ClientEventArgs の概要の説明です。
	/// </summary>
	public class ClientEventArgs : EventArgs
	{
		private string[] args;
		private byte[] bytes;
		private ClientConnectStates state;
		
		public ClientEventArgs(string[] args)
		{
			this.args = args;
			this.bytes = null;
			this.state = ClientConnectStates.None;
		}

		/// <summary>
		/// The state field is not assigned here, so it keeps its enum default, None.
		/// </summary>
		public ClientEventArgs(byte[] bytes)
		{
			this.bytes = bytes;
			this.args = null;
		}

		public ClientEventArgs(ClientConnectStates state)
		{
			this.state = state;
			this.bytes = null;
			this.args = null;
		}


		/// <summary>
		/// イベントで送られてくる文字列
		/// </summary>
		public string[] Args
		{
			get
			{
				return args;
			}
		}

		/// <summary>
		/// イベントで送られてくるbyte配列
		/// </summary>
		public byte[] Bytes
		{
			get
			{
				return bytes;
			}
		}

		/// <summary>
		/// イベントの送信クライアントのConnect状態
		/// </summary>
		public ClientConnectStates ConnectState
		{
			get
			{
				return state;
			}
		}
	}
}
