/*
 * Keeps messages awaiting acknowledgement under a 16-bit key and tracks their total size in bytes
 * against a cap. Each entry counts as its frame count times its frame size. Adding an entry that
 * would exceed the cap first clears every entry, and Add reports that by returning true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELRONEX.Core.Containers;

namespace ELRONEX.Core.Networking.Utils {
	public class PendingQueue<T> : ThreadSafeDictionary<ushort, PendingMessage<T>> where T : class {
		private int currentSize;
		private int maxSize;
		/// <summary>
		/// Initializes a new instance of the <see cref="PendingQueue{T}"/> class.
		/// </summary>
		/// <param name="maxSize">The maximum size in bytes.</param>
		public PendingQueue(int maxSize) {
			MaxSize = maxSize;
			CurrentSize = 0;
		}

		/// <summary>
		/// Gets the max size in bytes.
		/// </summary>
		/// <value>The max size.</value>
		public int MaxSize {
			get { return maxSize; }
			private set { maxSize = value; }
		}

		/// <summary>
		/// Gets or sets the current size in bytes.
		/// </summary>
		/// <value>The size of the current.</value>
		public int CurrentSize {
			get {
				lock (SyncLock)
					return currentSize;
			}
			private set {
				lock (SyncLock)
					currentSize = value;
			}
		}

		/// <summary>
		/// Adds the value.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The message.</param>
		/// <returns>A value indicating if the queue was full and was cleared first.</returns>
		public override bool Add(ushort key, PendingMessage<T> value) {
			// Example: 3 frames of 118 bytes count as 354 bytes.
			int entrySize = value.Message.Count*value.FrameSize;

			bool wasFull = false;
			lock (SyncLock) {
				// The whole table is cleared, not just the oldest entries. The new entry is then
				// added even if it alone exceeds MaxSize.
				if (CurrentSize + entrySize > MaxSize) {
					Clear();
					wasFull = true;
				}
				// Only an entry that is inserted is counted; a key already present keeps its entry.
				if (base.Add(key, value))
					CurrentSize += entrySize;
				return wasFull;
			}
		}

		/// <summary>
		/// Removes the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>A value indicating if removal was successful.</returns>
		public override bool Remove(ushort key) {
			lock (SyncLock) {
				PendingMessage<T> value;
				try {
					// An empty table, or any exception from the lookup, returns false with
					// CurrentSize unchanged.
					if (!Table.Any())
						return false;
					value = Table[key];
				}
				catch (Exception) {
					return false;
				}
				// Subtracts the same product that Add counted for this entry.
				int entrySize = value.Message.Count*value.FrameSize;
				CurrentSize -= entrySize;
				return Table.Remove(key);
			}
		}

		/// <summary>
		/// Clears the queue.
		/// </summary>
		public override void Clear() {
			lock (SyncLock) {
				CurrentSize = 0;
				base.Clear();
			}
		}

		/// <summary>
		/// Grabs all data and returns it.
		/// </summary>
		/// <returns>A queue holding all entries</returns>
		public Queue<KeyValuePair<ushort, PendingMessage<T>>> GrabAll() {
			// Builds a queue from GetList; it removes nothing and leaves CurrentSize as it is.
			return new Queue<KeyValuePair<ushort, PendingMessage<T>>>(GetList());
		}
	}
}
