/*
 * Encodes 16-bit stereo 48 kHz PCM into raw AAC frames by driving the Windows Media Foundation AAC
 * encoder transform through hand-declared COM interfaces. TryCreate starts Media Foundation, sets
 * the input and output media types, reads the AudioSpecificConfig back from the negotiated output
 * type and sends the start messages; any failure gives null. Push (gain-scaled samples) and
 * PushSilence (zeros) both fill the shared _scaled array and hand it to Feed, which wraps it in a
 * timestamped sample, submits it and calls DrainOutput to append each ready frame to the caller's
 * list. Flush collects the last frames, and after Dispose, Feed and Flush do nothing.
 */
using System.Runtime.InteropServices;

namespace LorveLor;

// Software AAC encoding through Windows Media Foundation: no native DLL, ships in Windows.
// Input to Push: interleaved 16-bit stereo 48 kHz PCM (the remote's capture format).
// Output: 1024-sample raw AAC frames. AudioSpecificConfig comes from the encoder itself, so the
// codec settings can never drift from the actual bitstream.
internal sealed class MfAacEncoder : IAacEncoder
{
    #region COM / Media Foundation interop (minimal, audio-only surface)

    [DllImport("mfplat.dll", EntryPoint = "MFStartup")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
    private static extern int MFCreateMediaType(out IMFMediaType t);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateSample")]
    private static extern int MFCreateSample(out IMFSample s);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer")]
    private static extern int MFCreateMemoryBuffer(uint max, out IMFMediaBuffer b);

    private static readonly Guid CLSID_AACMFTEncoder = new("93AF0C51-2275-45d2-A35B-F2BA21CAED00");

    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    private static readonly Guid MF_MT_AAC_PAYLOAD_TYPE = new("bfbabe79-7434-4d1c-94f0-72a3b9e17188");
    private static readonly Guid MF_MT_USER_DATA = new("b6bc765f-4c3b-40a4-bd51-2535b66fe09d");
    private static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00AA00389B71");

    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    /// <summary>
    /// Mirrors the native output buffer descriptor field by field; pSample and pEvents are raw
    /// interface pointers, and DrainOutput releases whichever of them is non-zero after each
    /// ProcessOutput call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public IntPtr pSample;
        public uint dwStatus;
        public IntPtr pEvents;
    }

    /// <summary>
    /// Only cbSize is read, in TryCreate, to size the output buffers that DrainOutput allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    /// <summary>
    /// COM calls here go by vtable position, not by name, so each interface lists its methods in
    /// native order; the parameterless void declarations only hold slots, and removing or
    /// reordering any of them would send later calls to the wrong native method.
    /// </summary>
    [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out IntPtr p, out uint max, out uint current);
        [PreserveSig] int Unlock();
        void GetCurrentLength();
        [PreserveSig] int SetCurrentLength(uint len);
    }

    [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaType
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID();
        void GetStringLength(); void GetString(); void GetAllocatedString();
        [PreserveSig] int GetBlobSize(in Guid key, out uint size);
        [PreserveSig] int GetBlob(in Guid key, IntPtr buf, uint size, out uint written);
        void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem(); void DeleteAllItems();
        [PreserveSig] int SetUINT32(in Guid key, uint value);
        void SetUINT64(); void SetDouble();
        [PreserveSig] int SetGUID(in Guid key, in Guid value);
    }

    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void A0(); void A1(); void A2(); void A3(); void A4(); void A5(); void A6(); void A7(); void A8();
        void A9(); void A10(); void A11(); void A12(); void A13(); void A14(); void A15(); void A16(); void A17();
        void A18(); void A19(); void A20(); void A21(); void A22(); void A23(); void A24(); void A25(); void A26();
        void A27(); void A28(); void A29();
        void GetSampleFlags(); void SetSampleFlags();
        void GetSampleTime();
        [PreserveSig] int SetSampleTime(long t);
        void GetSampleDuration();
        [PreserveSig] int SetSampleDuration(long d);
        void GetBufferCount(); void GetBufferByIndex(); void ConvertToContiguousBuffer();
        [PreserveSig] int AddBuffer(IMFMediaBuffer b);
    }

    [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFTransform
    {
        void GetStreamLimits(); void GetStreamCount(); void GetStreamIDs();
        void GetInputStreamInfo();
        [PreserveSig] int GetOutputStreamInfo(uint id, out MFT_OUTPUT_STREAM_INFO info);
        void GetAttributes(); void GetInputStreamAttributes(); void GetOutputStreamAttributes();
        void DeleteInputStream(); void AddInputStreams();
        void GetInputAvailableType(); void GetOutputAvailableType();
        [PreserveSig] int SetInputType(uint id, IMFMediaType t, uint flags);
        [PreserveSig] int SetOutputType(uint id, IMFMediaType t, uint flags);
        void GetInputCurrentType();
        [PreserveSig] int GetOutputCurrentType(uint id, out IMFMediaType t);
        void GetInputStatus(); void GetOutputStatus(); void SetOutputBounds(); void ProcessEvent();
        [PreserveSig] int ProcessMessage(uint msg, IntPtr param);
        [PreserveSig] int ProcessInput(uint id, IMFSample s, uint flags);
        [PreserveSig] int ProcessOutput(uint flags, uint count,
            ref MFT_OUTPUT_DATA_BUFFER buffers, out uint status);
    }

    #endregion

    /// <summary>
    /// Null only after Dispose; Feed and Flush check it and return without work, and Dispose
    /// returns early on a second call.
    /// </summary>
    private IMFTransform? _mft;
    private readonly int _outBufferSize;
    /// <summary>
    /// Presentation time of the next input sample in 100-nanosecond units, advanced by each Feed
    /// call's duration and never reset.
    /// </summary>
    private long _inputTime;

    public byte[] AudioSpecificConfig { get; }
    public int FrameSamples => 1024;
    public int Bitrate => 192000; // matches MF_MT_AUDIO_AVG_BYTES_PER_SECOND below: ASC must declare the real byte rate

    private MfAacEncoder(IMFTransform mft, byte[] asc, int outBufferSize)
    {
        _mft = mft;
        AudioSpecificConfig = asc;
        _outBufferSize = outBufferSize;
    }

    /// <summary>
    /// 24000 bytes per second is 192000 bits per second, the same figure Bitrate reports.
    /// </summary>
    const int SampleRate = 48000, Channels = 2, AvgBytesPerSecond = 24000;

    public static MfAacEncoder? TryCreate(Action<string> log)
    {
        try
        {
            // Any failing step here or below throws into the catch, which logs the message and
            // returns null instead of an encoder.
            Check(MFStartup(0x00020070u, 0), "MFStartup");
            var type = Type.GetTypeFromCLSID(CLSID_AACMFTEncoder)!;
            var mft = (IMFTransform)Activator.CreateInstance(type)!;

            Check(MFCreateMediaType(out var inType), "input type");
            inType.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            inType.SetGUID(MF_MT_SUBTYPE, MFAudioFormat_PCM);
            inType.SetUINT32(MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            inType.SetUINT32(MF_MT_AUDIO_SAMPLES_PER_SECOND, SampleRate);
            inType.SetUINT32(MF_MT_AUDIO_NUM_CHANNELS, Channels);
            // Rate, channel count and bit depth are the same on both types; only the subtype, the
            // byte rate and the payload type differ.
            Check(mft.SetInputType(0, inType, 0), "SetInputType");

            Check(MFCreateMediaType(out var outType), "output type");
            outType.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
            outType.SetGUID(MF_MT_SUBTYPE, MFAudioFormat_AAC);
            outType.SetUINT32(MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
            outType.SetUINT32(MF_MT_AUDIO_SAMPLES_PER_SECOND, SampleRate);
            outType.SetUINT32(MF_MT_AUDIO_NUM_CHANNELS, Channels);
            outType.SetUINT32(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AvgBytesPerSecond);
            outType.SetUINT32(MF_MT_AAC_PAYLOAD_TYPE, 0); // raw AAC frames, not ADTS
            Check(mft.SetOutputType(0, outType, 0), "SetOutputType");

            // Must follow SetOutputType, since the user data is taken from the type the encoder
            // has accepted as current.
            Check(mft.GetOutputCurrentType(0, out var negotiated), "GetOutputCurrentType");
            Check(negotiated.GetBlobSize(MF_MT_USER_DATA, out uint blobSize), "user data size");
            var full = new byte[blobSize];
            // The blob passes through a temporary unmanaged buffer that the finally frees even
            // when GetBlob fails.
            var ptr = Marshal.AllocHGlobal((int)blobSize);
            try
            {
                Check(negotiated.GetBlob(MF_MT_USER_DATA, ptr, blobSize, out _), "user data");
                Marshal.Copy(ptr, full, 0, (int)blobSize);
            }
            finally { Marshal.FreeHGlobal(ptr); }
            // Windows emits the 12 HEAACWAVEINFO bytes that follow wfx, then the real
            // AudioSpecificConfig; those bytes hold no channel config and decoders parse them wrong.
            if (full.Length <= 12) throw new InvalidOperationException("no AudioSpecificConfig");
            // Example: a 14-byte blob leaves a 2-byte config; an empty or 12-byte blob has already
            // thrown above.
            var asc = full[12..];

            Check(mft.GetOutputStreamInfo(0, out var info), "GetOutputStreamInfo");

            // Both start messages go out before any input is pushed; their results are not
            // checked, so a refusal here does not stop creation.
            mft.ProcessMessage(0x10000000, IntPtr.Zero); // MFT_MESSAGE_NOTIFY_BEGIN_STREAMING
            mft.ProcessMessage(0x10000003, IntPtr.Zero); // MFT_MESSAGE_NOTIFY_START_OF_STREAM

            log("[Record] Audio: AAC via Windows Media Foundation");
            // Output buffers use the encoder's stated size but never fewer than 8192 bytes, so a
            // reported size of 0 still gives 8192.
            return new MfAacEncoder(mft, asc, (int)Math.Max(info.cbSize, 8192));
        }
        catch (Exception ex)
        {
            log($"[Record] Windows AAC encoder unavailable ({ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// Shared by Push and PushSilence and reused on every call; 96000 shorts is one second of
    /// stereo audio at 48 kHz.
    /// </summary>
    private readonly short[] _scaled = new short[SampleRate * Channels]; // max 1 s slice at once

    public void Push(short[] interleaved, int samplesPerChannel, float gain, List<byte[]> output)
    {
        // Input beyond one second is cut: 60000 samples per channel gives count 96000, so only
        // 48000 per channel reach Feed.
        int count = Math.Min(samplesPerChannel * Channels, _scaled.Length);
        // Gain is applied and the product clamped before narrowing, so 20000 at gain 2.0 becomes
        // 32767 instead of wrapping negative; the cast to int truncates toward zero.
        for (int i = 0; i < count; i++)
            _scaled[i] = (short)Math.Clamp((int)(interleaved[i] * gain), short.MinValue, short.MaxValue);
        Feed(_scaled, count / Channels, output);
    }

    // Keeps the AAC timeline gap-free while the video is being recorded but no audio is sent.
    public void PushSilence(int samples, List<byte[]> output)
    {
        while (samples > 0)
        {
            // Each round covers at most one second: 100000 samples go in as 48000, 48000 and 4000,
            // each getting its own timestamp in Feed.
            int chunk = Math.Min(samples, _scaled.Length / Channels);
            Array.Clear(_scaled, 0, chunk * Channels);
            Feed(_scaled, chunk, output);
            samples -= chunk;
        }
    }

    private unsafe void Feed(short[] pcm, int samplesPerChannel, List<byte[]> output)
    {
        // Zero or negative counts return before any timestamp is spent, so _inputTime only
        // advances for audio actually submitted.
        if (_mft == null || samplesPerChannel <= 0) return;
        // Two bytes per sample per channel: 1024 samples per channel make 4096 bytes.
        int byteCount = samplesPerChannel * Channels * 2;

        Check(MFCreateMemoryBuffer((uint)byteCount, out var buf), "buffer");
        buf.Lock(out var p, out _, out _);
        fixed (short* src = pcm) Buffer.MemoryCopy(src, (void*)p, byteCount, byteCount);
        buf.Unlock();
        // Setting the current length after the copy marks all byteCount bytes as the data the
        // encoder reads.
        buf.SetCurrentLength((uint)byteCount);

        Check(MFCreateSample(out var sample), "sample");
        sample.AddBuffer(buf);
        // Integer division in 100-ns units: 1024 samples give 10240000000 / 48000 = 213333, and
        // the next sample starts that much later.
        long duration = (long)samplesPerChannel * 10_000_000 / SampleRate;
        sample.SetSampleTime(_inputTime);
        sample.SetSampleDuration(duration);
        _inputTime += duration;

        int hr = _mft.ProcessInput(0, sample, 0);
        // This side's references are released straight after submission, whatever the result.
        Marshal.ReleaseComObject(sample);
        Marshal.ReleaseComObject(buf);
        // When the encoder refuses input, pending output is drained and the result cleared so the
        // Check below does not throw.
        if (hr == MF_E_NOTACCEPTING) { DrainOutput(output); hr = 0; }
        Check(hr, "ProcessInput");
        // Draining after every submission hands each finished frame to the caller as soon as the
        // encoder has it.
        DrainOutput(output);
    }

    private void DrainOutput(List<byte[]> output)
    {
        // The only normal exit is the encoder asking for more input; any other failure code throws
        // through Check after the objects are released.
        while (true)
        {
            // A fresh buffer and sample are made each round because the encoder writes into the
            // sample supplied here, and each frame is copied out before the next call.
            Check(MFCreateMemoryBuffer((uint)_outBufferSize, out var buf), "out buffer");
            Check(MFCreateSample(out var sample), "out sample");
            sample.AddBuffer(buf);
            // GetComInterfaceForObject adds a reference to the raw pointer, which the finally
            // below releases whether ProcessOutput returns or throws.
            var data = new MFT_OUTPUT_DATA_BUFFER
            {
                dwStreamID = 0,
                pSample = Marshal.GetComInterfaceForObject(sample, typeof(IMFSample)),
            };
            int hr;
            try { hr = _mft!.ProcessOutput(0, 1, ref data, out _); }
            finally
            {
                if (data.pSample != IntPtr.Zero) Marshal.Release(data.pSample);
                if (data.pEvents != IntPtr.Zero) Marshal.Release(data.pEvents);
            }
            if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) { Marshal.ReleaseComObject(sample); Marshal.ReleaseComObject(buf); break; }
            try
            {
                Check(hr, "ProcessOutput");
                // The buffer's current length is the frame size; its bytes go into a new array,
                // and an empty result adds nothing.
                buf.Lock(out var p, out _, out uint len);
                var frame = new byte[len];
                Marshal.Copy(p, frame, 0, (int)len);
                buf.Unlock();
                if (len > 0) output.Add(frame);
            }
            finally { Marshal.ReleaseComObject(sample); Marshal.ReleaseComObject(buf); }
        }
    }

    public void Flush(List<byte[]> output)
    {
        if (_mft == null) return;
        // After the drain command, DrainOutput collects the frames the encoder still holds until
        // it again asks for input.
        _mft.ProcessMessage(0x00000001, IntPtr.Zero); // MFT_MESSAGE_COMMAND_DRAIN
        DrainOutput(output);
    }

    public void Dispose()
    {
        if (_mft == null) return;
        // Both steps swallow errors, so disposal always reaches the line that clears _mft.
        try { _mft.ProcessMessage(0x10000001, IntPtr.Zero); } catch { } // END_STREAMING
        try { Marshal.ReleaseComObject(_mft); } catch { }
        _mft = null;
    }

    private static void Check(int hr, string what)
    {
        // Only negative HRESULTs count as failures, so zero and positive success codes pass; the
        // exception carries the step name and the code as eight hex digits.
        if (hr < 0) throw new COMException($"{what} failed (0x{hr:X8})", hr);
    }
}
