/*
 * Reassembles HEVC NAL units from RTP packets. ProcessRtpPacket strips RTP padding and stores each
 * payload under its sequence number in a sorted reorder buffer while holding _sync.
 * DrainReorderBuffer then passes consecutive packets to ProcessPayload, which routes by NAL type
 * to ProcessSingleNal or ProcessFuPacket; both prefix a 00 00 00 01 start code and hand the unit
 * to the callback. Gaps wait until a packet-count or time limit is exceeded and are then skipped
 * and reported as loss; the limits depend on whether a frame has been decoded and on the
 * in-progress fragment's type. Fragment state is shared by reorder skipping, FU handling and both
 * reset methods.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using SIPSorcery.Net;

namespace LorveLor
{
    /// <summary>
    /// RTP depacketizer for HEVC NAL units (RFC 7798).
    /// Handles single NAL unit and FU (Fragmentation Unit) packets with sequence reordering; aggregation packets are skipped.
    /// </summary>
    public class HevcRtpDepacketizer
    {
        /// <summary>
        /// Called with a new array per NAL unit, always starting with a 4-byte start code; on the
        /// ProcessRtpPacket and FlushReorderBuffer paths it runs while _sync is held.
        /// </summary>
        private readonly Action<byte[]> _onCompleteNalUnit;
        private readonly Action<string>? _logger;
        /// <summary>
        /// Raised when a reorder gap is skipped, when an FU continuation is out of sequence, or on
        /// the first continuation that arrives with no start.
        /// </summary>
        private readonly Action? _onPacketLoss;
        /// <summary>
        /// Selects the startup or live reorder limits; when absent, the startup limits apply.
        /// </summary>
        private readonly Func<bool>? _hasDecodedFrame;

        // FU (Fragmentation Unit) state for HEVC (RFC 7798)
        private byte[]? _fragmentBuffer;
        /// <summary>
        /// Bytes written to _fragmentBuffer, counting the 4-byte start code and the 2-byte rebuilt
        /// NAL header, so 6 means no fragment data yet.
        /// </summary>
        private int _fragmentOffset;
        /// <summary>
        /// Sequence of the last appended fragment; the next continuation must be exactly one more,
        /// with ushort wrap (65535 is followed by 0).
        /// </summary>
        private ushort _lastSequence;
        private bool _fragmentStarted;
        private int _packetsProcessed;
        private int _nalsEmitted;
        private int _fragmentsDropped;
        /// <summary>
        /// _nextSequence is only meaningful once this is set; the first packet after construction
        /// or a reset sets both.
        /// </summary>
        private bool _hasNextSequence;
        private ushort _nextSequence;
        /// <summary>
        /// Environment.TickCount64 at which a missing head packet was first noticed; 0 means no gap
        /// timer is running.
        /// </summary>
        private long _reorderGapStartedMs;
        private byte _fragmentNalType; // NAL type of in-progress FU fragment (for keyframe detection)
        /// <summary>
        /// While set, continuation fragments are discarded without logging or reporting loss, so
        /// one broken fragment yields a single loss report; a start fragment clears it.
        /// </summary>
        private bool _droppingFragmentUntilNextStart;

        // HEVC NAL types
        private const byte HevcFuType = 49;
        private const byte HevcApType = 48;
        private const byte HevcIdrWRadl = 19;  // IDR with RADL
        private const byte HevcIdrNLp = 20;      // IDR without leading pictures
        /// <summary>
        /// IRAP NAL types 16..23 mark a fragment as keyframe data, which selects the larger IDR
        /// fragment limits.
        /// </summary>
        private static bool IsKeyframeType(byte nalType) => nalType >= 16 && nalType <= 23; // IRAP range
        private readonly object _sync = new();
        private readonly SortedDictionary<ushort, BufferedRtpPacket> _reorderBuffer = new();
        /// <summary>
        /// Packet-count limits returned by GetMaxReorderPackets; the millisecond limits below are
        /// returned by GetMaxReorderDelayMs.
        /// </summary>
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
        /// <summary>
        /// Copy of the payload after padding removal plus the RTP marker bit.
        /// </summary>
        private readonly record struct BufferedRtpPacket(byte[] Payload, bool MarkerBit);

        public HevcRtpDepacketizer(Action<byte[]> onCompleteNalUnit, Action<string>? logger = null, Action? onPacketLoss = null, Func<bool>? hasDecodedFrame = null)
        {
            _onCompleteNalUnit = onCompleteNalUnit ?? throw new ArgumentNullException(nameof(onCompleteNalUnit));
            _logger = logger;
            _onPacketLoss = onPacketLoss;
            _hasDecodedFrame = hasDecodedFrame;
        }

        private void Log(string message) => _logger?.Invoke($"[HevcDepacketizer] {message}");

        /// <summary>
        /// Buffers an RTP packet for in-order processing and emits completed HEVC NAL units.
        /// </summary>
        public void ProcessRtpPacket(RTPPacket packet)
        {
            _packetsProcessed++;

            // A payload needs a 2-byte HEVC payload header plus at least one byte.
            if (packet.Payload.Length < 3) return;

            var payload = packet.Payload;

            // Strip RTP padding if present (last byte = padding count)
            if (packet.Header.PaddingFlag != 0 && payload.Length > 0)
            {
                // The last padding byte holds the count of padding bytes, including itself; with
                // 100 bytes ending in 4, the first 96 bytes are kept. A count of 0, or one not
                // smaller than the payload length, leaves the payload unchanged.
                int padLen = payload[^1];
                if (padLen > 0 && padLen < payload.Length)
                {
                    var stripped = new byte[payload.Length - padLen];
                    Array.Copy(payload, 0, stripped, 0, stripped.Length);
                    payload = stripped;
                }
            }

            // Checked again because removing padding can shrink the payload below the minimum.
            if (payload.Length < 3) return;

            int reorderCount;
            lock (_sync)
            {
                var seq = packet.Header.SequenceNumber;
                if (!_hasNextSequence)
                {
                    _nextSequence = seq;
                    _hasNextSequence = true;
                }

                // Packets behind the expected sequence have already been drained or skipped, so
                // late arrivals and retransmits of them are ignored.
                if (IsSequenceBefore(seq, _nextSequence))
                {
                    return;
                }

                // Limits are chosen before the packet is processed, so they reflect the fragment
                // state as it stood before this packet.
                bool hasDecodedFrame = _hasDecodedFrame?.Invoke() ?? false;
                int maxReorderPackets = GetMaxReorderPackets(hasDecodedFrame);
                int maxReorderDelayMs = GetMaxReorderDelayMs(hasDecodedFrame);
                // A duplicate sequence number replaces the buffered entry instead of adding a
                // second one.
                _reorderBuffer[seq] = new BufferedRtpPacket(payload.ToArray(), packet.Header.MarkerBit == 1);

                string? flushReason = null;
                // Forward distance with wrap: for an expected 65530 and an arrival of 4, the
                // distance is 10.
                int sequenceDistance = SequenceDistance(_nextSequence, seq);
                bool forceFlush = sequenceDistance > maxReorderPackets || _reorderBuffer.Count > maxReorderPackets;
                if (forceFlush)
                    flushReason = sequenceDistance > maxReorderPackets
                        ? $"distance {sequenceDistance}>{maxReorderPackets}"
                        : $"count {_reorderBuffer.Count}>{maxReorderPackets}";

                // The time limit is only checked when a packet arrives. Live, with no fragment
                // open, a gap first seen at 1000 ms forces a flush when a packet arrives at 2600
                // ms (1600 ≥ 1500); draining progress resets the timer.
                if (!forceFlush && !_reorderBuffer.ContainsKey(_nextSequence) && _reorderBuffer.Count > 0)
                {
                    long now = Environment.TickCount64;
                    if (_reorderGapStartedMs == 0)
                    {
                        _reorderGapStartedMs = now;
                    }
                    else if (now - _reorderGapStartedMs >= maxReorderDelayMs)
                    {
                        forceFlush = true;
                        flushReason = $"delay {now - _reorderGapStartedMs}ms>{maxReorderDelayMs}ms";
                    }
                }

                DrainReorderBuffer(forceFlush, flushReason);
                reorderCount = _reorderBuffer.Count;
            }

            // The counter includes packets that were later rejected as too short or too old.
            if (_packetsProcessed % 100 == 0)
            {
                Log($"Stats: packets={_packetsProcessed}, NALs emitted={_nalsEmitted}, fragments dropped={_fragmentsDropped}, reorder={reorderCount}");
            }
        }

        /// <summary>
        /// A forced drain emits every in-order packet, skips at most one gap to the nearest
        /// buffered sequence, and drains from there; packets beyond any further gap stay buffered.
        /// </summary>
        public void FlushReorderBuffer()
        {
            lock (_sync)
            {
                DrainReorderBuffer(force: true);
            }
        }

        /// <summary>
        /// Unlike Reset, this leaves the drop flag set, so continuation fragments are discarded
        /// silently until the next FU start; the next packet re-anchors the expected sequence.
        /// </summary>
        public void ResetForKeyframeRecovery()
        {
            lock (_sync)
            {
                int droppedBuffered = _reorderBuffer.Count;
                _fragmentStarted = false;
                _fragmentNalType = 0;
                _droppingFragmentUntilNextStart = true;
                _fragmentBuffer = null;
                _fragmentOffset = 0;
                _reorderBuffer.Clear();
                _hasNextSequence = false;
                _reorderGapStartedMs = 0;
                Log($"Reset RTP reorder state for keyframe recovery; dropped buffered packets={droppedBuffered}");
            }
        }

        /// <summary>
        /// The NAL type is bits 1..6 of the first byte: 0x62 gives (0x62 &gt;&gt; 1) &amp; 0x3F =
        /// 49, an FU. Types 0..47 are single NAL units; 48 and 50..63 are only logged.
        /// </summary>
        private void ProcessPayload(ushort sequenceNumber, byte[] payload, bool markerBit)
        {
            if (payload.Length < 2) return;

            // HEVC: NAL type = (byte0 >> 1) & 0x3F
            byte nalType = (byte)((payload[0] >> 1) & 0x3F);

            if (nalType == HevcFuType)
            {
                ProcessFuPacket(sequenceNumber, payload, markerBit);
            }
            else if (nalType == HevcApType)
            {
                Log("Unsupported HEVC AP (type 48), skipping");
            }
            else if (nalType <= 47)
            {
                // Single NAL Unit
                if (_packetsProcessed <= 10 || _packetsProcessed % 50 == 0)
                    Log($"Single NAL: type={nalType}, seq={sequenceNumber}, size={payload.Length}B");
                ProcessSingleNal(payload, markerBit);
            }
            else
            {
                Log($"Unsupported NAL type={nalType}, skipping");
            }
        }

        /// <summary>
        /// Each drained packet advances _nextSequence with ushort wrap and clears the gap timer.
        /// With force set and packets still buffered, exactly one gap is jumped, followed by a
        /// non-forced drain.
        /// </summary>
        private void DrainReorderBuffer(bool force, string? forceReason = null)
        {
            while (_reorderBuffer.TryGetValue(_nextSequence, out var buffered))
            {
                _reorderBuffer.Remove(_nextSequence);
                ProcessPayload(_nextSequence, buffered.Payload, buffered.MarkerBit);
                _nextSequence++;
                _reorderGapStartedMs = 0;
            }

            if (!force || _reorderBuffer.Count == 0) return;

            // After the loop the expected sequence is absent, so the nearest buffered sequence
            // lies strictly ahead and the skip is positive.
            var nextBuffered = GetNearestBufferedSequence(_nextSequence);
            int skipped = SequenceDistance(_nextSequence, nextBuffered);
            if (skipped > 0)
            {
                _fragmentsDropped++;
                Log($"RTP reorder gap: expected seq={_nextSequence}, next buffered={nextBuffered}, skipped={skipped} packets, reason={forceReason ?? "forced"} (total dropped={_fragmentsDropped})");
                _onPacketLoss?.Invoke();
                // Any open fragment lost its continuation in the gap, so it is discarded. The drop
                // flag is not set here, so a continuation after the gap reaches the no-start
                // branch and reports loss again.
                if (_fragmentStarted)
                {
                    _fragmentStarted = false;
                    _fragmentNalType = 0;
                    _fragmentBuffer = null;
                    _fragmentOffset = 0;
                }
                _nextSequence = nextBuffered;
                _reorderGapStartedMs = 0;
                DrainReorderBuffer(force: false);
            }
        }

        /// <summary>
        /// SortedDictionary orders keys numerically, not by wrapped distance, so every key is
        /// scanned. From 65534 with keys {2, 65535}, the distances are 4 and 1, so 65535 is
        /// returned; an empty buffer returns from.
        /// </summary>
        private ushort GetNearestBufferedSequence(ushort from)
        {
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

        /// <summary>
        /// The difference truncated to short is negative when seq lies within 32768 behind: seq
        /// 65535 against 2 gives 65533, which is -3 as a short, so it counts as before.
        /// </summary>
        private static bool IsSequenceBefore(ushort seq, ushort reference)
        {
            return ((short)(seq - reference)) < 0;
        }

        /// <summary>
        /// The result is in 0..65535: from 65535 to 1 gives (ushort)(1 - 65535) = 2.
        /// </summary>
        private static int SequenceDistance(ushort from, ushort to)
        {
            return (ushort)(to - from);
        }

        /// <summary>
        /// No decoded frame: 10000 ms with no fragment, 2500 with an IRAP fragment, 1000 with
        /// another fragment. Decoded: 1500, 2500 and 2000 respectively.
        /// </summary>
        private int GetMaxReorderDelayMs(bool hasDecodedFrame)
        {
            if (!hasDecodedFrame)
                return _fragmentStarted
                    ? (IsKeyframeType(_fragmentNalType)
                        ? LiveIdrFragmentMaxReorderDelayMs
                        : StartupFragmentMaxReorderDelayMs)
                    : StartupMaxReorderDelayMs;

            if (!_fragmentStarted)
                return LiveMaxReorderDelayMs;
            return IsKeyframeType(_fragmentNalType)
                ? LiveIdrFragmentMaxReorderDelayMs
                : LiveFragmentMaxReorderDelayMs;
        }

        /// <summary>
        /// No decoded frame: 4096 packets with no fragment, 2048 with an IRAP fragment, 256 with
        /// another fragment. Decoded: 1024, 2048 and 1024 respectively.
        /// </summary>
        private int GetMaxReorderPackets(bool hasDecodedFrame)
        {
            if (!hasDecodedFrame)
                return _fragmentStarted
                    ? (IsKeyframeType(_fragmentNalType)
                        ? LiveIdrFragmentMaxReorderPackets
                        : StartupFragmentMaxReorderPackets)
                    : StartupMaxReorderPackets;

            if (!_fragmentStarted) return LiveMaxReorderPackets;
            return IsKeyframeType(_fragmentNalType)
                ? LiveIdrFragmentMaxReorderPackets
                : LiveFragmentMaxReorderPackets;
        }

        private void ProcessSingleNal(byte[] payload, bool markerBit)
        {
            // Prepend start code 00 00 00 01
            var nal = new byte[payload.Length + 4];
            nal[0] = 0; nal[1] = 0; nal[2] = 0; nal[3] = 1;
            Array.Copy(payload, 0, nal, 4, payload.Length);
            _nalsEmitted++;
            QueueAccessUnitNal(nal, markerBit);
        }

        /// <summary>
        /// Layout: payload[0..1] is the payload header, payload[2] is the FU header (S bit 0x80, E
        /// bit 0x40, type in the low 6 bits), and fragment data starts at offset 3.
        /// </summary>
        private void ProcessFuPacket(ushort sequenceNumber, byte[] payload, bool markerBit)
        {
            if (payload.Length < 3) return;

            var fuHeader = payload[2];
            bool start = (fuHeader & 0x80) != 0;
            bool end = (fuHeader & 0x40) != 0;
            byte nalType = (byte)(fuHeader & 0x3F); // NAL type without FU header bits

            if (start)
            {
                // A start replaces any fragment still open, without counting it as dropped.
                _droppingFragmentUntilNextStart = false;
                // HEVC original NAL header: F=0, LayerId=0, TID from FU header
                byte originalByte0 = (byte)((payload[0] & 0x81) | (nalType << 1));
                byte originalByte1 = payload[1];
                Log($"FU START: NAL type={nalType}, seq={sequenceNumber}");
                int initialCapacity = 65536;
                _fragmentBuffer = new byte[initialCapacity];
                _fragmentBuffer[0] = 0; _fragmentBuffer[1] = 0; _fragmentBuffer[2] = 0; _fragmentBuffer[3] = 1;
                _fragmentBuffer[4] = originalByte0;
                _fragmentBuffer[5] = originalByte1;
                _fragmentOffset = 6;

                int dataLen = payload.Length - 3;
                // Grows to the exact need plus 32 KiB of headroom.
                if (_fragmentOffset + dataLen > _fragmentBuffer.Length)
                    Array.Resize(ref _fragmentBuffer, _fragmentOffset + dataLen + 32768);
                Array.Copy(payload, 3, _fragmentBuffer, _fragmentOffset, dataLen);
                _fragmentOffset += dataLen;
                _lastSequence = sequenceNumber;
                _fragmentStarted = true;
                _fragmentNalType = nalType;

                // Start and end in one packet: the unit is emitted at once.
                if (end)
                {
                    Log($"FU single-packet, emitting NAL type={nalType}");
                    EmitFragment(markerBit);
                }
            }
            else if (_fragmentStarted)
            {
                var expectedSeq = (ushort)(_lastSequence + 1);
                // Any other packet between two fragments, even a received single NAL, breaks the
                // run, because _lastSequence is only updated by FU packets.
                if (sequenceNumber != expectedSeq)
                {
                    _fragmentsDropped++;
                    Log($"FU LOSS: expected seq={expectedSeq}, got={sequenceNumber}, discarding fragment (total dropped={_fragmentsDropped})");
                    _fragmentStarted = false;
                    _fragmentNalType = 0;
                    _fragmentBuffer = null;
                    _droppingFragmentUntilNextStart = true;
                    _onPacketLoss?.Invoke();
                    return;
                }
                int dataLen = payload.Length - 3;
                // Appends in place when the data fits; otherwise grows to the need plus 32 KiB.
                if (_fragmentBuffer != null && _fragmentOffset + dataLen <= _fragmentBuffer.Length)
                {
                    Array.Copy(payload, 3, _fragmentBuffer, _fragmentOffset, dataLen);
                    _fragmentOffset += dataLen;
                }
                else if (_fragmentBuffer != null)
                {
                    Array.Resize(ref _fragmentBuffer, _fragmentOffset + dataLen + 32768);
                    Array.Copy(payload, 3, _fragmentBuffer, _fragmentOffset, dataLen);
                    _fragmentOffset += dataLen;
                }
                _lastSequence = sequenceNumber;

                if (end)
                {
                    Log($"FU END: seq={sequenceNumber}, total size={_fragmentOffset}B");
                    EmitFragment(markerBit);
                }
            }
            else if (!_droppingFragmentUntilNextStart)
            {
                _droppingFragmentUntilNextStart = true;
                _fragmentsDropped++;
                Log($"FU fragment without START (seq={sequenceNumber}), discarding fragmented NAL until next START (total dropped={_fragmentsDropped})");
                _onPacketLoss?.Invoke();
            }
        }

        private void EmitFragment(bool markerBit)
        {
            // An offset of 6 means only the start code and header were written, so the empty unit
            // is not emitted; state is cleared either way.
            if (_fragmentBuffer != null && _fragmentOffset > 6)
            {
                var nal = new byte[_fragmentOffset];
                Array.Copy(_fragmentBuffer, 0, nal, 0, _fragmentOffset);
                _nalsEmitted++;
                QueueAccessUnitNal(nal, markerBit);
            }
            _fragmentStarted = false;
            _fragmentNalType = 0;
            _droppingFragmentUntilNextStart = false;
            _fragmentBuffer = null;
            _fragmentOffset = 0;
        }

        private void QueueAccessUnitNal(byte[] nal, bool markerBit)
        {
            // The caller counts the NAL in _nalsEmitted.
            _onCompleteNalUnit(nal);
        }

        /// <summary>
        /// Clears fragment and reorder state and re-anchors on the next packet; the statistics
        /// counters keep counting.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                _fragmentStarted = false;
                _fragmentNalType = 0;
                _droppingFragmentUntilNextStart = false;
                _fragmentBuffer = null;
                _fragmentOffset = 0;
                _reorderBuffer.Clear();
                _hasNextSequence = false;
                _reorderGapStartedMs = 0;
            }
        }
    }
}
