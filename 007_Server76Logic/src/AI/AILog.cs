/*
 * Sends messages to the AI logging level only when that level is enabled, and times code blocks
 * with a disposable struct that logs the elapsed milliseconds on dispose if they reach a
 * threshold. Whether logging is on is read once when a timer starts, so the timer reports or stays
 * silent for its whole life even if the level changes in between.
 */
using System.Diagnostics;

namespace Server76.Logic.AI;
public static class AILog
{
    public static bool On => Common.Logging.IsEnabled(Common.LogLevel.AI);
    public static void Write(string message)
    {
        if (On)
            Common.Logging.Write(Common.LogLevel.AI, message);
    }
    /// <summary>
    /// The argument array is passed on only when AI logging is on.
    /// </summary>
    public static void Write(string message, params object[] args)
    {
        if (On)
            Common.Logging.Write(Common.LogLevel.AI, message, args);
    }
    public static Scope Time(string label, double minMs = 0)
        => new(label, minMs);
    public static Scope Time(string prefix, uint entityId, double minMs)
        => new(prefix, entityId, minMs);
    public readonly struct Scope : IDisposable
    {
        private readonly long _start;
        private readonly string _label;
        private readonly double _minMs;
        private readonly bool _on;
        private readonly uint _entityId;
        private readonly bool _hasEntity;
        public Scope(string label, double minMs)
        {
            // Capturing the flag here means Dispose never reads a timestamp that was not taken.
            _on = On;
            _label = label;
            _minMs = minMs;
            _entityId = 0;
            _hasEntity = false;
            _start = _on ? Stopwatch.GetTimestamp() : 0;
        }
        public Scope(string prefix, uint entityId, double minMs)
        {
            _on = On;
            _label = prefix;
            _minMs = minMs;
            _entityId = entityId;
            _hasEntity = true;
            _start = _on ? Stopwatch.GetTimestamp() : 0;
        }
        public void Dispose()
        {
            if (!_on)
                return;
            // Ticks become milliseconds: 3,000,000 ticks at a frequency of 10,000,000 give 300.0
            // ms.
            double ms = (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency;
            // With the default minMs of 0, every timed scope is logged.
            if (ms >= _minMs)
            {
                if (_hasEntity)
                    Common.Logging.Write(Common.LogLevel.AI, $"{_label} {_entityId:X8}: {ms:0.0} ms");
                else
                    Common.Logging.Write(Common.LogLevel.AI, $"{_label}: {ms:0.0} ms");
            }
        }
    }
}
