/*
 * Wraps a Socket.IO connection: the constructor builds the client, sets Newtonsoft JSON and
 * registers every handler before Connect opens the link and marks the state Connected. Subscribe
 * emits its payload and echoes it to the sent callback; every incoming event is echoed to
 * received, and "call" events are decoded into CallDto and raised as Call. Errors and disconnects
 * move State. Reconnection is off, so after a drop Connect must be called again.
 */
using System;
using System.Threading.Tasks;
using Device.NetSapiens.Client.DTO.Json;
using Device.NetSapiens.Client.SocketDTO;
using Newtonsoft.Json;
using UC.Common.Extensions;
using UC.Common.Logging;

namespace Device.NetSapiens.Client
{
	public class SocketClient : IDisposable
	{
		private readonly Action<string, string> sent;
		private readonly Action<string, string> received;
		
		private const int ConnectionTimeoutMilliseconds = 10000;

		public enum SocketState
		{
			Initial,
			NotConnected,
			Connected,
			Error
		}
		public class StateChangedEventArgs : EventArgs
		{
			private readonly SocketState state;

			public SocketState State => this.state;

			public StateChangedEventArgs(SocketState state)
			{
				this.state = state;
			}
		}
		public class CallEventArgs : EventArgs
		{
			private readonly CallDto call;

			public CallDto Call => this.call;
			
			public CallEventArgs(CallDto call)
			{
				this.call = call;
			}
		}
		
		public SocketState State
		{
			get => this.state;
			set
			{
				// Skipping equal values means StateChanged fires once per transition; two errors
				// in a row raise one event.
				if (value == this.state)
					return;
				
				this.state = value;
				this.StateChanged.Raise(this, new StateChangedEventArgs(value));
			}
		}

		private SocketState state = SocketState.Initial;

		public const string EVENT_CALL = "call";
		public const string EVENT_PRESENCE = "presence";
		public const string EVENT_SUBSCRIBE = "subscribe";

		private readonly SocketIOClient.SocketIO client;
		
		public event EventHandler<StateChangedEventArgs> StateChanged;
		public event EventHandler Presence;
		public event EventHandler<CallEventArgs> Call;


		public SocketClient(string baseUrl = "https://netsapiens.com",
			Action<string, string> sent = null,
			Action<string, string> received = null)
		{
			this.sent = sent;
			this.received = received;
			
			// The port of baseUrl is replaced through ChangePort with 8001; EIO = 3 selects
			// Engine.IO protocol version 3, and the 10000 ms timeout bounds ConnectAsync.
			this.client = new SocketIOClient.SocketIO(
				new Uri(baseUrl).ChangePort(8001), 
				new SocketIOClient.SocketIOOptions
				{
					Reconnection = false,
					ConnectionTimeout = TimeSpan.FromMilliseconds(ConnectionTimeoutMilliseconds),
					EIO = 3
				});

			this.client.JsonSerializer = new SocketIOClient.Newtonsoft.Json.NewtonsoftJsonSerializer();
			
			this.client.OnAny(this.OnAny);

			this.client.On(EVENT_CALL,
				this.OnCall);

			this.client.OnError += OnError;
			this.client.OnDisconnected += OnDisconnected;
		}

		public async Task Connect()
		{
			await this.client.ConnectAsync();
			// Set only after ConnectAsync completes; if it throws, State keeps its previous value.
			this.State = SocketState.Connected;
		}
		
		public Task Subscribe(SubscribeDto dto)
		{
			return this.ReportSent(EVENT_SUBSCRIBE, dto);
		}
		
		private async Task ReportSent(string evt, object data)
		{
			Logger
				.Trace($"{EVENT_SUBSCRIBE} {evt} payload {data}",
					nameof(SocketClient), nameof(Subscribe));

			await this.client.EmitAsync(evt, data);

			// The callback runs only after EmitAsync succeeds, with the payload re-serialized as
			// indented JSON.
			this.sent?.Invoke(evt, 
				data.SerializeToJson(Formatting.Indented));
		}

		public void Dispose()
		{
			// Dispose returns at once; the disconnect runs on a thread-pool task that is not
			// awaited.
			Task.Run(
				()=> this.DisconnectAsync());
		}
		private Task DisconnectAsync()
		{
			return this.client.DisconnectAsync();
		}

		#region EventHandlers

		private void OnAny(string evt, SocketIOClient.SocketIOResponse response)
		{
			this.received?.Invoke(evt,
				response.ToString());
		}

		private void OnCall(SocketIOClient.SocketIOResponse response)
		{
			// Only the first argument of the event is read and converted to CallDto.
			Call.Raise(this,
				new CallEventArgs(
					response.GetValue<CallDto>(0)));
		}

		private void OnError(object sender, string message)
		{
			this.State = SocketState.Error;
		}
		private void OnDisconnected(object sender, string message)
		{
			this.State = SocketState.NotConnected;
		}
		#endregion
	}
}
