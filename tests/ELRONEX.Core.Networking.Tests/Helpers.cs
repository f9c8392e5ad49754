/*
 * What the tests share: a logger that keeps its lines and a clock that the test moves.
 */
using System;
using System.Collections.Concurrent;
using ELRONEX.Core.Interfaces;

namespace ELRONEX.Core.Networking.Tests
{
    public class ListLogger : ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public void Info(string message) => Lines.Enqueue(message);
    }

    public class TestClock : IDateTime
    {
        public DateTime Now { get; set; } = new DateTime(2026, 1, 1);
    }
}
