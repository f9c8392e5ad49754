/*
 * Builds PendingMessage entries that all carry the frame size given at construction, which
 * PendingQueue multiplies by the frame count to size each entry.
 */
using System.Collections.Generic;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Factories.PendingMessageFactory {
	public class PendingMessageFactory<T> : IPendingMessageFactory<T> where T : class {
		private readonly int frameSize;

		public PendingMessageFactory(int frameSize) {
			this.frameSize = frameSize;
		}

		public PendingMessage<T> CreatePendingMessage(ICollection<byte[]> collection, T message,
			bool isHeartbeat) {
			return new PendingMessage<T>(collection, frameSize, message, isHeartbeat);
		}
	}
}
