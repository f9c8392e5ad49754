/*
 * Ties a byte parser, the assembler and the disassembler to one frame layout and serialises access
 * to them. The constructor gives all three the same four-byte header, the 18-byte header size and
 * the segment size, so frames built for sending match what incoming bytes are checked against. On
 * receive, raw bytes go through the byte parser, the result goes to the assembler, and finished
 * messages are yielded. Buffer clearing takes the same lock as receiving.
 */
using System;
using System.Collections.Generic;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Utils {
	public class ELRONEXMessageParser : IMessageParser {
		/// <summary>
		///     The default header size
		/// </summary>
		public const int HeaderSize = 18;

		/// <summary>
		///     The u5D964 data header in packet form
		/// </summary>
		private static readonly byte[] DataHeader = { 0xAA, 0xAA, 0xCC, 0xCC };

		/// <summary>
		///     The _u5D964 parser
		/// </summary>
		private readonly IByteParser byteParser;

		/// <summary>
		///     The _message assembler
		/// </summary>
		private readonly IMessageAssembler messageAssembler;

		/// <summary>
		///     The _message disassembler
		/// </summary>
		private readonly IMessageDisassembler messageDisassembler;

		/// <summary>
		///     The synchronization lock object.
		/// </summary>
		private readonly object syncLock;

		/// <summary>
		///     The frame size
		/// </summary>
		private int frameSize;

		/// <summary>
		///     Initializes a new instance of the <see cref="ELRONEXMessageParser" /> class.
		/// </summary>
		/// <param name="segmentSize"> The u8c data segment size in bytes. </param>
		/// <param name="parser"> The u5D964 parser. </param>
		/// <param name="msgAssembler"> The message assembler. </param>
		/// <param name="msgDisassembler"> The message disassembler. </param>
		public ELRONEXMessageParser(int segmentSize, IByteParser parser, IMessageAssembler msgAssembler,
			IMessageDisassembler msgDisassembler) {
			syncLock = new object();
			byteParser = parser;
			messageAssembler = msgAssembler;
			messageDisassembler = msgDisassembler;

			//calculate the frame size
			FrameSize = HeaderSize + segmentSize;

			//configure parser
			byteParser.SetHeader(DataHeader);
			// This is the frame length the assembler and disassembler also assume: HeaderSize plus
			// the segment size.
			byteParser.SetFrameSize(segmentSize + HeaderSize);

			//configure assembler
			messageAssembler.SetSegmentSize(segmentSize);
			messageAssembler.SetHeaderSize(HeaderSize);

			//configure disassembler
			messageDisassembler.SetHeader(DataHeader);
			messageDisassembler.SetHeaderSize(HeaderSize);
			messageDisassembler.SetSegmentSize((uint) segmentSize);
		}

		#region u5D964 Parser Methods

		/// <summary>
		///     Gets the size of the u5D964 frame.
		/// </summary>
		/// <value> The size of the u5D964 frame. </value>
		public int FrameSize {
			private set { frameSize = value; }
			get { return frameSize; }
		}

		/// <summary>
		///     Segments data to be sent.
		/// </summary>
		/// <param name="data"> The data. </param>
		/// <param name="sendIdentifier"> The send identifier. </param>
		/// <returns> A collection of data buffers to be transmitted. </returns>
		public ICollection<byte[]> SegmentData(byte[] data, ushort sendIdentifier) {
			return messageDisassembler.SegmentData(data, sendIdentifier);
		}

		#endregion

		#region Buffer Management

		/// <summary>
		///     Clears u8c data if it has been on too long. Call this every so often to clear out u8c buffers.
		/// </summary>
		/// <param name="time"> The current time. </param>
		/// <returns> A value indicating if data was removed from the buffers. </returns>
		public bool ClearBuffers(DateTime time) {
			// Takes the same lock as receiving, so expiry cannot run in the middle of an
			// AppendData call made through this class.
			lock (syncLock)
				return messageAssembler.ClearBuffers(time);
		}

		/// <summary>
		///     Clears all u5D964 and u8c data.
		/// </summary>
		public void ClearBuffers() {
			lock (syncLock) {
				// Resets both receive stages together under one lock.
				byteParser.ClearBuffer();
				messageAssembler.ClearBuffers();
			}
		}

		#endregion

		#region Output Methods

		/// <summary>
		///     Yields all complete u8c messages with appended data.
		/// </summary>
		/// <param name="timestamp"> The time. </param>
		/// <param name="data"> The data. </param>
		/// <param name="bytesRead"> The number of bytes read. </param>
		/// <returns> An iterator block enumerator. </returns>
		public IEnumerable<AssembledMessage> GetCompletedMessages(DateTime timestamp, byte[] data, int bytesRead) {
			// As an iterator, none of this runs until the caller starts enumerating, so the bytes
			// passed in are not appended if the result is never enumerated. The lock is held
			// across the yields until enumeration ends or the enumerator is disposed, and other
			// calls on this parser wait meanwhile.
			lock (syncLock) {
				byte[] buffer = byteParser.AppendBytes(data, bytesRead);
				messageAssembler.AppendData(timestamp, buffer);

				// Yields only messages completed by this or earlier appends that have not yet been
				// collected.
				foreach (AssembledMessage message in messageAssembler.GetCompleteMessages())
					yield return message;
			}
		}

		#endregion
	}
}
