/*
 * Cuts a message into fixed-size frames that the assembler can rebuild. Each frame gets the
 * configured header bytes, the send identifier, its 1-based number, the total count, its data
 * length, a slice of the data, and a CRC over bytes 6 onward. The header, header size and segment
 * size must all be set, through the first constructor or the setters, before SegmentData is
 * called.
 */
using System;
using System.Collections.Generic;
using IntegrityTools;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Utils {
	public class MessageDisassembler : IMessageDisassembler {
		/// <summary>
		///     The header size
		/// </summary>
		private int headerSize;

		/// <summary>
		///     The header
		/// </summary>
		private byte[] header;

		/// <summary>
		///     The segment size
		/// </summary>
		private uint segmentSize;

		/// <summary>
		///     The CRC calculator
		/// </summary>
		private readonly ICRCCalculator crcCalculator;

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageDisassembler" /> class.
		/// </summary>
		/// <param name="headSize"> The head size. </param>
		/// <param name="segSize"> The seg size. </param>
		/// <param name="header"> The header. </param>
		/// <param name="calc"> The calc. </param>
		public MessageDisassembler(int headSize, uint segSize, byte[] header, ICRCCalculator calc) : this(calc) {
			headerSize = headSize;
			segmentSize = segSize;
			this.header = header;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageDisassembler" /> class.
		/// </summary>
		/// <param name="calc"> The calc. </param>
		public MessageDisassembler(ICRCCalculator calc) {
			crcCalculator = calc;
		}

		/// <summary>
		///     Sets the size of the header.
		/// </summary>
		/// <param name="size"> The size. </param>
		public void SetHeaderSize(int size) {
			headerSize = size;
		}

		/// <summary>
		///     Sets the size of the segment.
		/// </summary>
		/// <param name="size"> The size. </param>
		public void SetSegmentSize(uint size) {
			segmentSize = size;
		}

		/// <summary>
		///     Sets the header.
		/// </summary>
		/// <param name="buffer"> The buffer. </param>
		public void SetHeader(byte[] buffer) {
			header = buffer;
		}

		/// <summary>
		///     Splits a message
		/// </summary>
		/// <param name="data"> The data. </param>
		/// <param name="sendIdentifier"> The send identifier. </param>
		/// <returns> An ICollection of properly formatted buffers. </returns>
		public ICollection<byte[]> SegmentData(byte[] data, ushort sendIdentifier) {
			// The piece count rounds up: 250 bytes with segment 100 gives 3 frames carrying 100,
			// 100 and 50 bytes.
			uint sequenceLength = (uint) Math.Ceiling((double) data.Length/segmentSize);
			var messageBuffers = new List<byte[]>((int) sequenceLength);
			byte[] packetIDBit = BitConverter.GetBytes(sendIdentifier);
			byte[] seqLengthBit = BitConverter.GetBytes(sequenceLength);

			//generate the messagebuffers
			for (uint i = 0; i < sequenceLength; i++) {
				// Every frame has the same length, so the last one is zero-padded after its data;
				// the assembler relies on this fixed length.
				var messageBuffer = new byte[segmentSize + headerSize];

				//write header
				Buffer.BlockCopy(header, 0, messageBuffer, 0, header.Length);

				//write packet ID
				Buffer.BlockCopy(packetIDBit, 0, messageBuffer, 6, 2);

				//write the number
				Buffer.BlockCopy(BitConverter.GetBytes(i + 1), 0, messageBuffer, 8, 4);

				//write sequence length
				Buffer.BlockCopy(seqLengthBit, 0, messageBuffer, 12, 4);

				//write the amount of data
				ushort dataAmount = (ushort) segmentSize;
				// Bytes left from this piece's start. For index 2 in the 250-byte example this is
				// 50, which is below the segment size, so only 50 bytes are written.
				long length = data.Length - i*segmentSize;
				if (length < segmentSize)
					dataAmount = (ushort) length;
				Buffer.BlockCopy(BitConverter.GetBytes(dataAmount), 0, messageBuffer, 16, 2);

				//write the data
				Buffer.BlockCopy(data, (int) (i*segmentSize), messageBuffer, 18, dataAmount);

				//calculate the CRC
				var toCRC = new byte[messageBuffer.Length - 6];
				// The CRC is computed last, over the same span the assembler checks. It is written
				// into bytes 4-5, which the CRC does not cover.
				Buffer.BlockCopy(messageBuffer, 6, toCRC, 0, toCRC.Length);
				ushort CRCVal = crcCalculator.CRCCalc(0, toCRC);
				Buffer.BlockCopy(BitConverter.GetBytes(CRCVal), 0, messageBuffer, 4, 2);

				//add the message buffer to the list
				messageBuffers.Add(messageBuffer);
			}

			return messageBuffers;
		}
	}
}
