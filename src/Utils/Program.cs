/*
 * Starts the typed-command shell: Program PORT master|slave. It wires one string session manager
 * from the library's own classes (CreateSessionManager), listening on PORT, and hands it to Shell.
 * The master sends the connection message and the slave waits for it, so two shells talk when one
 * of each runs. The two roles number their messages from ranges that do not overlap, because a
 * message whose identifier matches one of the receiver's own pending messages is taken as its
 * acknowledgement.
 */
using System;
using ELRONEX.Core;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.ConnectionHandlers;
using ELRONEX.Core.Networking.ConnectionMessages;
using ELRONEX.Core.Networking.Encodings;
using ELRONEX.Core.Networking.Factories.MessageHandlerFactory;
using ELRONEX.Core.Networking.Factories.PendingMessageFactory;
using ELRONEX.Core.Networking.Factories.TcpSessionFactory;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Networking.SessionHandling;
using IntegrityTools;

namespace ELRONEX.Core.Networking.Utils {
	public static class Program {
		private const int SegmentSize = 100;
		private const int AssemblerTimeout = 5000;
		private const int QueueCap = 1000000;
		private const int ResendTimeout = 500;
		private const int ReceiveBufferSize = 4096;
		private const int MessageLostTimeTolerance = 1000;
		private const int MessageLostTolerance = 3;

		public static void Main(string[] args) {
			int port = int.Parse(args[0]);
			bool master = args[1].ToLower() == "master";

			using (var manager = CreateSessionManager(port, master, new StandardErrorLogger(), new SystemDateTime(),
				new PendingQueue<string>(QueueCap), AssemblerTimeout))
				new Shell(manager).Start(port);
		}

		/// <summary>
		///     Wires a string session manager for the role, listening on port, over the given
		///     outgoing queue.
		/// </summary>
		public static TcpSessionManager<string> CreateSessionManager(int port, bool master, ILogger logger,
			IDateTime dateTime, PendingQueue<string> queue, int assemblerTimeout) {
			ICRCCalculator crc = new CRCCalculator();
			var encoding = new StringEncoding();
			var parser = new ELRONEXMessageParser(SegmentSize, new ByteParser(),
				new MessageAssembler(assemblerTimeout, crc, logger), new MessageDisassembler(crc));
			var pendingMessageFactory = new PendingMessageFactory<string>(parser.FrameSize);
			var queueHandler = new NetworkQueueHandler.NetworkQueueHandler<string>(encoding, queue, parser,
				pendingMessageFactory, (ushort) (master ? 1 : 10001), logger);
			var sessionFactory = new TcpSessionFactory<string>(
				new SessionHandler<string>(queue, encoding, dateTime, ResendTimeout, ReceiveBufferSize, logger));
			var messageHandlerFactory = new MessageHandlerFactory<string>(encoding, new StringConnectionMessage(),
				pendingMessageFactory, dateTime, MessageLostTimeTolerance, MessageLostTolerance, logger);
			IConnectionHandler<string> connectionHandler = master
				? new MasterConnectionHandler<string>(sessionFactory, messageHandlerFactory)
				: new SlaveConnectionHandler<string>(sessionFactory, messageHandlerFactory);

			return new TcpSessionManager<string>(new TcpListener(port, logger), connectionHandler, parser,
				queueHandler, logger);
		}
	}
}
