/*
 * Runs an interactive console loop against a TCP session manager. The first word of each typed
 * line picks an action, and the rest of the line is its argument. Received messages and
 * acknowledgements arrive through event handlers into a queue and are printed only on the listen
 * command. Start blocks until exit is typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using ELRONEX.Core.Containers;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Utils {
	public class Shell {
		private readonly object consoleLock;
		private readonly ThreadSafeQueue<string> receivedMessages;
		private readonly ITcpSessionManager<string> sessionManager;

		private bool running;

		/// <summary>
		/// Initializes a new instance of the <see cref="Shell" /> class.
		/// </summary>
		/// <param name="sessionManager"> The session manager. </param>
		public Shell(ITcpSessionManager<string> sessionManager) {
			consoleLock = new object();
			receivedMessages = new ThreadSafeQueue<string>();
			running = true;
			this.sessionManager = sessionManager;
		}

		/// <summary>
		///     Starts this instance.
		/// </summary>
		public void Start(int port) {
			sessionManager.AcknowledgeReceivedEvent += OnAcknowledgeReceived;
			sessionManager.MessageReceivedEvent += OnMessageReceived;
			sessionManager.StartListening();

			while (running) {
				string rawText = "";
				string command = "";
				string arg = "";
				try {
					// The prompt and the read share consoleLock with the printing of received
					// messages.
					Monitor.Enter(consoleLock);

					Console.Write("Command > ");
					rawText = Console.ReadLine();
				}
				finally {
					Monitor.Exit(consoleLock);
				}

				// The end of input ends the shell, as exit does.
				if (rawText == null)
					break;

				// Only a first word followed by a space is lowercased: 'S hello' gives command 's'
				// and argument 'hello', but a bare 'EXIT' matches nothing. Unknown commands are
				// ignored.
				if (rawText.Contains(' ')) {
					command = rawText.Substring(0, rawText.IndexOf(' ')).ToLower();
					arg = rawText.Substring(rawText.IndexOf(' ') + 1);
				}
				else
					command = rawText;

				switch (command) {
				case "c":
					// A missing or malformed address is ignored, as an unknown command is.
					IPAddress addr;
					if (!IPAddress.TryParse(arg, out addr))
						break;
					// Connects to the typed address on the port given to Start.
					sessionManager.EstablishConnection(new IPEndPoint(addr, port));
					break;
				case "s":
					sessionManager.AddMessage(arg);
					Console.WriteLine("  [queued]");
					break;
				case "listen":
					PrintReceivedMessages();
					break;
				case "exit":
					running = false;
					break;
				}
			}
		}

		private void PrintReceivedMessages() {
			Queue<string> q = receivedMessages.DequeueAll();

			try {
				Monitor.Enter(consoleLock);

				// Count is read once because each Dequeue shrinks the queue.
				int count = q.Count;
				for (int i = 0; i < count; i++)
					Console.WriteLine("Command: " + (i + 1) + " - Message: " + q.Dequeue());
			}
			finally {
				Monitor.Exit(consoleLock);
			}
		}

		private void OnMessageReceived(object sender, System.EventArgs e) {
			var args = (MessageReceivedEventArgs<string>) e;

			receivedMessages.Enqueue(args.Message);
		}

		private void OnAcknowledgeReceived(object sender, System.EventArgs e) {
			var args = (MessageReceivedEventArgs<string>) e;

			// Acknowledgements share the queue with messages and are told apart only by this
			// prefix.
			receivedMessages.Enqueue("ACK: " + args.Message);
		}
	}
}
