namespace LorveLor;

internal sealed partial class Mp4Recorder
{
    /// <summary>
    /// Appends one movie fragment (moof + mdat) holding the given samples of one track.
    /// <paramref name="baseTicks"/> is the decode time of the first sample in that track's own
    /// timescale (90 kHz video, 48 kHz audio).
    /// </summary>
    private void WriteFragment(int track, long baseTicks, List<(byte[] Data, uint Dur, uint Flags)> samples)
    {
        uint sequence = ++_sequence;

        byte[] Moof(uint dataOffset) => Box("moof", M =>
        {
            M.Raw(FullBox("mfhd", 0, 0, H => H.U32(sequence)));
            M.Raw(Box("traf", T =>
            {
                // default-base-is-moof: the trun data offset counts from the start of this moof.
                T.Raw(FullBox("tfhd", 0, 0x020000, H => H.U32((uint)track)));
                // Version 1 gives a 64-bit decode time, so long recordings never wrap.
                T.Raw(FullBox("tfdt", 1, 0, H => H.U64((ulong)baseTicks)));
                // data-offset, sample-duration, sample-size and sample-flags present.
                T.Raw(FullBox("trun", 0, 0x000001 | 0x000100 | 0x000200 | 0x000400, R =>
                {
                    R.U32((uint)samples.Count);
                    R.U32(dataOffset);
                    foreach (var s in samples)
                    {
                        R.U32(s.Dur);
                        R.U32((uint)s.Data.Length);
                        R.U32(s.Flags);
                    }
                }));
            }));
        });

        // The moof's size does not depend on the offset value, so a first pass measures it and the
        // second writes the real offset: past the moof and the 8-byte mdat header.
        var moof = Moof(0);
        moof = Moof((uint)moof.Length + 8);
        var mdat = Box("mdat", D =>
        {
            foreach (var s in samples)
                D.Raw(s.Data);
        });
        _fs.Write(moof);
        _fs.Write(mdat);
    }
}
