/*
 * The project's own web socket client on System.Net.WebSockets.ClientWebSocket. Link takes an
 * http://host:port/path address and opens the socket at ws://host:port/path. Open connects in the
 * background within ConnectTimeout seconds, then calls onOpened, or onError on failure. Each text
 * message received calls onMessageReceived, a close by the other side calls onClosed, and a lost
 * connection calls onError. Each Open uses a new socket, and callbacks come only from the latest
 * one and never after Dispose.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
	public class CPLLCWS : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onOpened;
		public Action onClosed;
		public Action<string> onError;
		public Action<string> onMessageReceived;
		private int connectTimeoutValue = 5;
		private bool useOwnClientValue = false;
		private Uri uriValue;
		private ClientWebSocket socket;
		private bool disposed = false;
		private readonly object locker = new object();
		private readonly object sendLocker = new object();

		public int ConnectTimeout { get { return connectTimeoutValue; } set { connectTimeoutValue = value; } }
		public bool UseOwnClient { get { return useOwnClientValue; } set { useOwnClientValue = value; } }
		public bool Connected { get { return (socket?.State == WebSocketState.Open); } }

		/// <summary>
		/// Only an absolute http or https address can be used; https opens wss.
		/// </summary>
		public bool Link(string url)
		{
			onConsole?.Invoke(@"CPLLCWS.Link(" + url + @")");
			if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
			if ((uri.Scheme != Uri.UriSchemeHttp) && (uri.Scheme != Uri.UriSchemeHttps)) return false;
			uriValue = new UriBuilder(uri) { Scheme = (uri.Scheme == Uri.UriSchemeHttps) ? @"wss" : @"ws" }.Uri;
			return true;
		}

		public void Open()
		{
			onConsole?.Invoke(@"CPLLCWS.Open(" + uriValue + @")");
			ClientWebSocket client = new ClientWebSocket();
			lock (locker)
			{
				if (disposed) return;
				socket?.Dispose();
				socket = client;
			}
			Task.Run(() => Run(client));
		}

		/// <summary>
		/// A send that fails is reported; the lost connection then ends the receive loop.
		/// </summary>
		public void Send(string text)
		{
			onConsole?.Invoke(@"CPLLCWS.Send(" + text + @")");
			try
			{
				lock (sendLocker)
				{
					socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"CPLLCWS.Send", e);
			}
		}

		public void Dispose()
		{
			onConsole?.Invoke(@"CPLLCWS.Dispose()");
			lock (locker)
			{
				disposed = true;
				socket?.Dispose();
				socket = null;
			}
		}

		private bool isCurrent(ClientWebSocket client)
		{
			lock (locker) return (!disposed && (socket == client));
		}

		private async Task Run(ClientWebSocket client)
		{
			try
			{
				using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeout)))
				{
					await client.ConnectAsync(uriValue, timeout.Token);
				}
			}
			catch (Exception e)
			{
				if (isCurrent(client)) Report(() => onError?.Invoke(e.Message));
				return;
			}
			if (!isCurrent(client)) return;
			Report(() => onOpened?.Invoke());
			byte[] buffer = new byte[8192];
			try
			{
				while (true)
				{
					using (MemoryStream message = new MemoryStream())
					{
						WebSocketReceiveResult result;
						do
						{
							result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
							message.Write(buffer, 0, result.Count);
						}
						while (!result.EndOfMessage);
						if (result.MessageType == WebSocketMessageType.Close)
						{
							if (isCurrent(client)) Report(() => onClosed?.Invoke());
							return;
						}
						if ((result.MessageType == WebSocketMessageType.Text) && isCurrent(client))
						{
							string text = Encoding.UTF8.GetString(message.ToArray());
							Report(() => onMessageReceived?.Invoke(text));
						}
					}
				}
			}
			catch (Exception e)
			{
				if (isCurrent(client)) Report(() => onError?.Invoke(e.Message));
			}
		}

		private void Report(Action callback)
		{
			try
			{
				callback();
			}
			catch (Exception e)
			{
				onException?.Invoke(@"CPLLCWS callback", e);
			}
		}
	}
}
