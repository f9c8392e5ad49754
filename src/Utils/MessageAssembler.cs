/*
 * Rebuilds whole messages from fixed-size frames. AppendData checks each frame's CRC and header
 * fields, appends in-order pieces to a per-identifier byte list, and parks early pieces in a cache
 * until the gap fills. When a message's last numbered piece is in place, its identifier is queued,
 * and GetCompleteMessages hands out those messages and forgets them. Incomplete identifiers carry
 * the time of their last piece, and ClearBuffers(time) drops any that have been idle longer than
 * the timeout. The segment and header sizes must be set before AppendData, since every frame
 * offset comes from their sum.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IntegrityTools;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Utils {
	public class MessageAssembler : IMessageAssembler {
		/// <summary>
		///     The _temp data dictionary. (U789_Identifier -> Ordered(U#)) Buffer of semi-assembled data.
		/// </summary>
		private readonly Dictionary<ushort, AssemblerPacketHolder> tempData;

		/// <summary>
		///     The _semi out of order dictionary. (U789_Identifier -> (U#))
		/// </summary>
		private readonly Dictionary<ushort, Dictionary<uint, byte[]>> outOfOrderData;

		/// <summary>
		///     The _data timeouts dictionary. (U789_Identifier -> Time of last data addition)
		/// </summary>
		private readonly Dictionary<ushort, DateTime> dataTimeouts;

		/// <summary>
		///     The _pending data queue.
		/// </summary>
		private readonly Queue<ushort> pendingData;

		private readonly ILogger logger;
		private readonly ICRCCalculator crcCalculator;

		/// <summary>
		///     The _replacement timeout.
		/// </summary>
		private readonly int timeout;

		/// <summary>
		/// Both are zero until the first constructor or a setter assigns them. AppendData uses
		/// their sum as the frame length and as a divisor, so a zero sum makes it throw.
		/// </summary>
		private int segmentSize;
		private int headerSize;

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageAssembler" /> class.
		/// </summary>
		/// <param name="segmentSize"> The u8c data segment size in bytes. </param>
		/// <param name="headerSize"> The u8c header size in bytes. </param>
		/// <param name="timeout"> The timeout in milliseconds. </param>
		/// <param name="calc"> The calculator. </param>
		/// <param name="logger"> The logger. </param>
		public MessageAssembler(int segmentSize, int headerSize, int timeout, ICRCCalculator calc, ILogger logger)
			: this(timeout, calc, logger) {
			this.segmentSize = segmentSize;
			this.headerSize = headerSize;
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="MessageAssembler" /> class.
		/// </summary>
		/// <param name="timeout"> The timeout in milliseconds. </param>
		/// <param name="calc"> The calculator. </param>
		/// <param name="logger"> The logger. </param>
		/// <remarks>
		///     Please use the constructor in which the u8c sizes are explicitly specified on replacements.
		/// </remarks>
		public MessageAssembler(int timeout, ICRCCalculator calc, ILogger logger) {
			tempData = new Dictionary<ushort, AssemblerPacketHolder>();
			outOfOrderData = new Dictionary<ushort, Dictionary<uint, byte[]>>();
			dataTimeouts = new Dictionary<ushort, DateTime>();
			pendingData = new Queue<ushort>();
			crcCalculator = calc;
			this.timeout = timeout;
			this.logger = logger;
		}

		/// <summary>
		///     Sets the size of the u8c segments.
		/// </summary>
		/// <param name="size"> The size in bytes. </param>
		public void SetSegmentSize(int size) {
			segmentSize = size;
		}

		/// <summary>
		///     Sets the size of the u8c headers minus the length of U5D964 and U789.
		/// </summary>
		/// <param name="size"> The size. </param>
		public void SetHeaderSize(int size) {
			headerSize = size;
		}

		/// <summary>
		///     Appends data to the buffers.
		/// </summary>
		/// <param name="time"> The time. </param>
		/// <param name="dataBytes"> The data. </param>
		public void AppendData(DateTime time, byte[] dataBytes) {
			// A buffer that is not a whole number of frames is dropped untouched, while an empty
			// buffer passes and the loop does nothing. Example: with segment 100 and header 18, a
			// 236-byte buffer holds two frames, but a 237-byte buffer is dropped.
			if (dataBytes.Length%(segmentSize + headerSize) != 0)
				return;

			int n = 0;
			while (n < dataBytes.Length) {
				// Frame layout: bytes 0-3 are the header bytes, 4-5 the CRC, 6-7 the identifier,
				// 8-11 the piece number, 12-15 the piece count, 16-17 the data length, and the
				// data follows. The CRC covers everything from byte 6 to the end of the frame.
				ushort CRC = BitConverter.ToUInt16(dataBytes, n + 4);
				var protectedArea = new byte[headerSize + segmentSize - 6];

				//skip the U5D964 at start, because we don't know the length yet
				//skip the CRC value in the protect area
				Buffer.BlockCopy(dataBytes, n + 6, protectedArea, 0, headerSize - 6 + segmentSize);

				//validate the CRC
				ushort expected = crcCalculator.CRCCalc(0, protectedArea);
				if (expected == CRC) {
					//get values from data
					ushort packetID = BitConverter.ToUInt16(dataBytes, n + 6);
					uint number = BitConverter.ToUInt32(dataBytes, n + 8);
					uint sequenceLength = BitConverter.ToUInt32(dataBytes, n + 12);
					ushort dataLength = BitConverter.ToUInt16(dataBytes, n + 16);

					//reject header values that do not fit the frame layout
					if (dataLength > segmentSize || sequenceLength == 0 || number == 0 || number > sequenceLength) {
						logger.Info("Data invalid.");
						// Skips the bad frame but keeps reading the rest of the buffer. Piece
						// numbers start at 1 and cannot exceed the piece count.
						n = n + headerSize + segmentSize;
						continue;
					}

					//extract message segment
					var segment = new byte[dataLength];
					// Only dataLength bytes are taken; the rest of the segment area is padding, as
					// in a short last frame.
					Buffer.BlockCopy(dataBytes, n + headerSize, segment, 0, dataLength);

					//create a buffer if one doesn't exist
					if (!tempData.ContainsKey(packetID))
						tempData.Add(packetID, new AssemblerPacketHolder {
							dataSegments = new List<byte>(segmentSize)
							, expectedIndex = 1
						});

					//handle the packet based on where it occurs
					if (number == tempData[packetID].expectedIndex) {
						//normal case
						tempData[packetID].dataSegments.AddRange(segment);
						tempData[packetID].expectedIndex++;
					}
					else if (outOfOrderData.ContainsKey(packetID)) {
						//already has semi-out of order data
						if (outOfOrderData[packetID].ContainsKey(number))
							outOfOrderData[packetID][number] = segment;
						else
							outOfOrderData[packetID].Add(number, segment);
					}
					else {
						//create the dictionary
						var disordered = new Dictionary<uint, byte[]>();
						disordered.Add(number, segment);
						// Example with a count of 3 arriving as 1, 3, 2: piece 1 is appended (next
						// becomes 2), piece 3 is cached, then piece 2 is appended (next becomes 3)
						// and the loop below pulls 3 from the cache, leaving next at 4. A repeated
						// number in the cache replaces the earlier copy.
						outOfOrderData.Add(packetID, disordered);
					}

					//fix the order of data that can be fixed
					//if the next piece is in cache, insert it
					for (uint i = tempData[packetID].expectedIndex; i <= sequenceLength; i++) {
						// Drains cached pieces while they continue the sequence without a gap. It
						// stops at the first missing number or at the count carried in this frame.
						if (!outOfOrderData.ContainsKey(packetID) || !outOfOrderData[packetID].ContainsKey(i))
							break;

						tempData[packetID].dataSegments.AddRange(outOfOrderData[packetID][i]);
						outOfOrderData[packetID].Remove(i);
						tempData[packetID].expectedIndex++;
					}

					//update timestamp
					if (dataTimeouts.ContainsKey(packetID))
						dataTimeouts[packetID] = time;
					else
						dataTimeouts.Add(packetID, time);

					//check complete
					if (tempData[packetID].expectedIndex > sequenceLength) {
						if (!pendingData.Contains(packetID))
							pendingData.Enqueue(packetID);
						// A finished message leaves timeout tracking and the cache, so
						// ClearBuffers(time) cannot expire it. Its bytes stay in tempData until
						// GetCompleteMessages takes them.
						dataTimeouts.Remove(packetID);
						outOfOrderData.Remove(packetID);
					}
				}
				else
					logger.Info("Data invalid.");

				//moving on to next segment area
				n = n + headerSize + segmentSize;
			}
		}

		/// <summary>
		///     Clears data if it has been on too long. Call this every so often to clear out u8c buffers.
		/// </summary>
		/// <param name="time"> The current time. </param>
		/// <returns> A value indicating if data was removed from the buffers. </returns>
		public bool ClearBuffers(DateTime time) {
			bool value = false;

			//clear old data
			var toRemove = new Collection<ushort>();
			// An identifier expires when strictly more than timeout milliseconds have passed since
			// its last piece. Its partial bytes and cached pieces go with it.
			foreach (var kvp in dataTimeouts)
				if (time.Subtract(kvp.Value).TotalMilliseconds > timeout) {
					toRemove.Add(kvp.Key);
					outOfOrderData.Remove(kvp.Key);
					tempData.Remove(kvp.Key);
					value = true;
				}

			// Keys are removed after the loop because changing dataTimeouts while enumerating it
			// would throw InvalidOperationException.
			foreach (var key in toRemove)
				dataTimeouts.Remove(key);

			return value;
		}

		/// <summary>
		///     Clears the data and out of order buffers and their timeouts. Should be used when
		///     switching u8c connections.
		/// </summary>
		public void ClearBuffers() {
			tempData.Clear();
			outOfOrderData.Clear();
			pendingData.Clear();
			dataTimeouts.Clear();
		}

		private class AssemblerPacketHolder {
			/// <summary>
			/// Bytes of pieces 1 through expectedIndex - 1, joined in order.
			/// </summary>
			public List<byte> dataSegments;
			/// <summary>
			/// Number of the next piece to append. It starts at 1 because pieces are numbered from
			/// 1.
			/// </summary>
			public uint expectedIndex;
		}

		#region Output Methods

		/// <summary>
		///     Yields the complete messages.
		/// </summary>
		/// <returns> An iterator block enumerator. </returns>
		public IEnumerable<AssembledMessage> GetCompleteMessages() {
			// Runs lazily: each completed identifier is dequeued, and its bytes are removed from
			// tempData, only as the caller enumerates. So each message is returned once, and its
			// identifier can start a fresh message afterwards.
			while (pendingData.Count > 0) {
				ushort packetID = pendingData.Dequeue();
				byte[] message = tempData[packetID].dataSegments.ToArray();
				tempData.Remove(packetID);
				yield return new AssembledMessage(packetID, message);
			}
		}

		#endregion
	}
}
