using System;
using System.Collections.Generic;
using SIPSorcery.Net;

namespace LorveLor
{
    /// <summary>
    /// RTP depacketizer for H.264 NAL units (RFC 6184), the H.264 twin of HevcRtpDepacketizer.
    /// Handles single NAL unit, STAP-A aggregation and FU-A fragmentation packets with sequence
    /// reordering; every emitted NAL carries a 00 00 00 01 start code.
    /// </summary>
    public class H264RtpDepacketizer
    {
        private readonly Action<byte[]> _onCompleteNalUnit;
        private readonly Action<string>? _logger;
        private readonly Action? _onPacketLoss;
        private readonly Func<bool>? _hasDecodedFrame;

        // FU-A state
        private byte[]? _fragmentBuffer;
        private int _fragmentOffset;
        private ushort _lastSequence;
        private bool _fragmentStarted;
        private byte _fragmentNalType; // NAL type of the FU-A in progress, for keyframe detection
        private bool _droppingFragmentUntilNextStart;
        private int _packetsProcessed;
        private int _nalsEmitted;
        private int _fragmentsDropped;

        // Reordering state
        private bool _hasNextSequence;
        private ushort _nextSequence;
        private long _reorderGapStartedMs;

        // H.264 NAL types (RFC 6184 table 1)
        private const byte StapAType = 24;
        private const byte FuAType = 28;
        private const byte IdrType = 5;
        private static bool IsKeyframeType(byte nalType) => nalType == IdrType;

        private readonly object _sync = new();
        private readonly SortedDictionary<ushort, BufferedRtpPacket> _reorderBuffer = new();
        // The same windows as the HEVC depacketizer: long before the first decoded frame, shorter
        // once live, longest while a keyframe is being reassembled.
        private const int StartupMaxReorderPackets = 4096;
        private const int StartupFragmentMaxReorderPackets = 256;
        private const int LiveMaxReorderPackets = 1024;
        private const int LiveFragmentMaxReorderPackets = 1024;
        private const int LiveIdrFragmentMaxReorderPackets = 2048;
        private const int StartupMaxReorderDelayMs = 10000;
        private const int StartupFragmentMaxReorderDelayMs = 1000;
        private const int LiveMaxReorderDelayMs = 1500;
        private const int LiveFragmentMaxReorderDelayMs = 2000;
        private const int LiveIdrFragmentMaxReorderDelayMs = 2500;
        private readonly record struct BufferedRtpPacket(byte[] Payload);

        public H264RtpDepacketizer(Action<byte[]> onCompleteNalUnit, Action<string>? logger = null, Action? onPacketLoss = null, Func<bool>? hasDecodedFrame = null)
        {
            _onCompleteNalUnit = onCompleteNalUnit ?? throw new ArgumentNullException(nameof(onCompleteNalUnit));
            _logger = logger;
            _onPacketLoss = onPacketLoss;
            _hasDecodedFrame = hasDecodedFrame;
        }

        private void Log(string message) => _logger?.Invoke($"[H264Depacketizer] {message}");

        /// <summary>
        /// Buffers an RTP packet for in-order processing and emits completed H.264 NAL units.
        /// </summary>
        public void ProcessRtpPacket(RTPPacket packet)
        {
            var payload = packet.Payload;
            if (payload == null || payload.Length < 2) return;

            // RTP padding: the last byte counts the padding bytes, itself included.
            if (packet.Header.PaddingFlag != 0)
            {
                int padLen = payload[^1];
                if (padLen > 0 && padLen < payload.Length)
                    payload = payload.AsSpan(0, payload.Length - padLen).ToArray();
            }
            if (payload.Length < 2) return;

            int reorderCount;
            int processed;
            lock (_sync)
            {
                processed = ++_packetsProcessed;
                var seq = packet.Header.SequenceNumber;
                // The first packet after construction or a reset sets the expected sequence, so
                // nothing waits for packets from before it.
                if (!_hasNextSequence)
                {
                    _nextSequence = seq;
                    _hasNextSequence = true;
                }
                // Already passed or given up on: a late packet can't be placed any more.
                if (IsSequenceBefore(seq, _nextSequence)) return;

                bool hasDecodedFrame = _hasDecodedFrame?.Invoke() ?? false;
                int maxReorderPackets = GetMaxReorderPackets(hasDecodedFrame);
                int maxReorderDelayMs = GetMaxReorderDelayMs(hasDecodedFrame);
                // Copied, because the transport may reuse the packet's buffer.
                _reorderBuffer[seq] = new(payload == packet.Payload ? (byte[])payload.Clone() : payload);

                string? flushReason = null;
                int sequenceDistance = SequenceDistance(_nextSequence, seq);
                bool forceFlush = sequenceDistance > maxReorderPackets || _reorderBuffer.Count > maxReorderPackets;
                if (forceFlush)
                    flushReason = sequenceDistance > maxReorderPackets
                        ? $"distance {sequenceDistance}>{maxReorderPackets}"
                        : $"count {_reorderBuffer.Count}>{maxReorderPackets}";

                // A hole starts the gap clock; it gives up on the hole once the wait runs out.
                if (!forceFlush && !_reorderBuffer.ContainsKey(_nextSequence))
                {
                    long now = Environment.TickCount64;
                    if (_reorderGapStartedMs == 0)
                        _reorderGapStartedMs = now;
                    else if (now - _reorderGapStartedMs >= maxReorderDelayMs)
                    {
                        forceFlush = true;
                        flushReason = $"delay {now - _reorderGapStartedMs}ms>{maxReorderDelayMs}ms";
                    }
                }

                DrainReorderBuffer(forceFlush, flushReason);
                reorderCount = _reorderBuffer.Count;
            }

            if (processed % 100 == 0)
                Log($"Stats: packets={processed}, NALs emitted={_nalsEmitted}, fragments dropped={_fragmentsDropped}, reorder={reorderCount}");
        }

        /// <summary>
        /// Drops everything buffered and, unlike a plain reset, keeps dropping FU-A continuations
        /// until the next FU-A start, so a half-received NAL is never glued onto fresh data.
        /// </summary>
        public void ResetForKeyframeRecovery()
        {
            lock (_sync)
            {
                int droppedBuffered = _reorderBuffer.Count;
                ClearFragment();
                _droppingFragmentUntilNextStart = true;
                _reorderBuffer.Clear();
                _hasNextSequence = false;
                _reorderGapStartedMs = 0;
                Log($"Reset RTP reorder state for keyframe recovery; dropped buffered packets={droppedBuffered}");
            }
        }

        private void ProcessPayload(ushort sequenceNumber, byte[] payload)
        {
            byte nalType = (byte)(payload[0] & 0x1F);
            if (nalType == FuAType)
                ProcessFuAPacket(sequenceNumber, payload);
            else if (nalType == StapAType)
                ProcessStapA(sequenceNumber, payload);
            else if (nalType >= 1 && nalType <= 23)
            {
                if (_packetsProcessed <= 10 || _packetsProcessed % 50 == 0)
                    Log($"Single NAL: type={nalType}, seq={sequenceNumber}, size={payload.Length}B");
                EmitNal(payload);
            }
            else
                // STAP-B, MTAP16/24 and FU-B only exist in interleaved mode, which the host never
                // negotiates.
                Log($"Unsupported NAL type={nalType}, skipping");
        }

        private void ProcessStapA(ushort sequenceNumber, byte[] payload)
        {
            // STAP-A: one header byte, then [16-bit big-endian size][NAL] repeated.
            int pos = 1;
            int count = 0;
            while (pos + 2 <= payload.Length)
            {
                int size = (payload[pos] << 8) | payload[pos + 1];
                pos += 2;
                if (size == 0 || pos + size > payload.Length)
                {
                    Log($"STAP-A seq={sequenceNumber}: unit of {size}B overruns the packet, rest dropped");
                    break;
                }
                EmitNal(payload.AsSpan(pos, size));
                pos += size;
                count++;
            }
            if (_packetsProcessed <= 10)
                Log($"STAP-A: {count} NAL(s), seq={sequenceNumber}");
        }

        private void ProcessFuAPacket(ushort sequenceNumber, byte[] payload)
        {
            byte fuHeader = payload[1];
            bool start = (fuHeader & 0x80) != 0;
            bool end = (fuHeader & 0x40) != 0;
            byte nalType = (byte)(fuHeader & 0x1F);
            int dataLen = payload.Length - 2;

            if (start)
            {
                _droppingFragmentUntilNextStart = false;
                _fragmentBuffer = new byte[Math.Max(65536, dataLen + 5)];
                _fragmentBuffer[3] = 1;
                // The original NAL header: F and NRI from the FU indicator, type from the FU header.
                _fragmentBuffer[4] = (byte)((payload[0] & 0xE0) | nalType);
                _fragmentOffset = 5;
                Append(payload, dataLen);
                _lastSequence = sequenceNumber;
                _fragmentStarted = true;
                _fragmentNalType = nalType;
                if (IsKeyframeType(nalType))
                    Log($"FU-A START: NAL type={nalType}, seq={sequenceNumber}");
                if (end) EmitFragment();
            }
            else if (_fragmentStarted)
            {
                var expectedSeq = (ushort)(_lastSequence + 1);
                // A NAL with a missing piece can't be decoded, so the whole unit goes.
                if (sequenceNumber != expectedSeq)
                {
                    _fragmentsDropped++;
                    Log($"FU-A LOSS: expected seq={expectedSeq}, got={sequenceNumber}, discarding fragment (total dropped={_fragmentsDropped})");
                    ClearFragment();
                    _droppingFragmentUntilNextStart = true;
                    _onPacketLoss?.Invoke();
                    return;
                }
                Append(payload, dataLen);
                _lastSequence = sequenceNumber;
                if (end) EmitFragment();
            }
            else if (!_droppingFragmentUntilNextStart)
            {
                _droppingFragmentUntilNextStart = true;
                _fragmentsDropped++;
                Log($"FU-A fragment without START (seq={sequenceNumber}), discarding until next START (total dropped={_fragmentsDropped})");
                _onPacketLoss?.Invoke();
            }
        }

        private void Append(byte[] payload, int dataLen)
        {
            if (_fragmentOffset + dataLen > _fragmentBuffer!.Length)
                Array.Resize(ref _fragmentBuffer, _fragmentOffset + dataLen + 32768);
            Array.Copy(payload, 2, _fragmentBuffer, _fragmentOffset, dataLen);
            _fragmentOffset += dataLen;
        }

        private void EmitFragment()
        {
            // Start code and header alone (offset 5) carry no data, so nothing is emitted.
            if (_fragmentBuffer != null && _fragmentOffset > 5)
            {
                _nalsEmitted++;
                _onCompleteNalUnit(_fragmentBuffer.AsSpan(0, _fragmentOffset).ToArray());
            }
            ClearFragment();
            _droppingFragmentUntilNextStart = false;
        }

        private void ClearFragment()
        {
            _fragmentStarted = false;
            _fragmentNalType = 0;
            _fragmentBuffer = null;
            _fragmentOffset = 0;
        }

        private void EmitNal(ReadOnlySpan<byte> nalUnit)
        {
            var nal = new byte[nalUnit.Length + 4];
            nal[3] = 1;
            nalUnit.CopyTo(nal.AsSpan(4));
            _nalsEmitted++;
            _onCompleteNalUnit(nal);
        }

        private void DrainReorderBuffer(bool force, string? forceReason = null)
        {
            // Emits the consecutive run from the expected sequence; stops at the first hole.
            while (_reorderBuffer.TryGetValue(_nextSequence, out var buffered))
            {
                _reorderBuffer.Remove(_nextSequence);
                ProcessPayload(_nextSequence, buffered.Payload);
                _nextSequence++;
                _reorderGapStartedMs = 0;
            }

            // Only a forced flush gives up on a hole.
            if (!force || _reorderBuffer.Count == 0) return;

            var nextBuffered = GetNearestBufferedSequence(_nextSequence);
            int skipped = SequenceDistance(_nextSequence, nextBuffered);
            if (skipped == 0) return;
            _fragmentsDropped++;
            Log($"RTP reorder gap: expected seq={_nextSequence}, next buffered={nextBuffered}, skipped={skipped} packets, reason={forceReason ?? "forced"} (total dropped={_fragmentsDropped})");
            _onPacketLoss?.Invoke();
            // A fragment in progress can't be completed across the skipped packets.
            if (_fragmentStarted) ClearFragment();
            _nextSequence = nextBuffered;
            _reorderGapStartedMs = 0;
            DrainReorderBuffer(force: false);
        }

        private ushort GetNearestBufferedSequence(ushort from)
        {
            // Smallest forward distance, so after 65534 a wrapped 2 comes before 40000.
            ushort best = from;
            int bestDistance = int.MaxValue;
            foreach (var candidate in _reorderBuffer.Keys)
            {
                int distance = SequenceDistance(from, candidate);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        private static bool IsSequenceBefore(ushort seq, ushort reference) => (short)(seq - reference) < 0;

        private static int SequenceDistance(ushort from, ushort to) => (ushort)(to - from);

        private int GetMaxReorderDelayMs(bool hasDecodedFrame)
        {
            if (!_fragmentStarted)
                return hasDecodedFrame ? LiveMaxReorderDelayMs : StartupMaxReorderDelayMs;
            if (IsKeyframeType(_fragmentNalType)) return LiveIdrFragmentMaxReorderDelayMs;
            return hasDecodedFrame ? LiveFragmentMaxReorderDelayMs : StartupFragmentMaxReorderDelayMs;
        }

        private int GetMaxReorderPackets(bool hasDecodedFrame)
        {
            if (!_fragmentStarted)
                return hasDecodedFrame ? LiveMaxReorderPackets : StartupMaxReorderPackets;
            if (IsKeyframeType(_fragmentNalType)) return LiveIdrFragmentMaxReorderPackets;
            return hasDecodedFrame ? LiveFragmentMaxReorderPackets : StartupFragmentMaxReorderPackets;
        }
    }
}
