namespace GarteNo;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;

/// <summary>
/// Clipboard items whose content is pulled from the other machine.
///
/// Set the clipboard from the UI thread and keep that thread pumping messages
/// while a paste is under way.
/// </summary>
internal static class VirtualFileClipboard
{
	public static Action<string>? Log;

	/// Remembers which stages were cancelled, and when, so each Read can notice.
	private static readonly ConcurrentDictionary<string, long> AbortedStages = new(StringComparer.OrdinalIgnoreCase);

	private static VirtualFileDataObject? _current;

	private static void Info(string line)
	{
		// Logging runs inside COM callbacks and must not throw out of them.
		try { Log?.Invoke(line); } catch { }
	}

	/// <summary>A data object over the same items, for drag and drop.</summary>
	public static IDataObject CreateDataObject(string stageDir, IReadOnlyList<Item> items) =>
		new VirtualFileDataObject(stageDir, items);

	[DllImport("ole32.dll")] private static extern int OleInitialize(nint reserved);

	/// <summary>
	/// Puts the items on the clipboard.  OleSetClipboard needs the calling thread to be
	/// in an OLE session; a clipboard that cannot be opened is retried a few times, and
	/// any other error is thrown.
	/// </summary>
	public static void SetOnClipboard(string stageDir, IReadOnlyList<Item> items)
	{
		var obj = new VirtualFileDataObject(stageDir, items);
		// A failed OleInitialize is ignored. OleSetClipboard's own HRESULT surfaces any problem.
		OleInitialize(nint.Zero);    /* S_FALSE when already in a session; either is fine */
		var hr = OleSetClipboard(obj);
		// CLIPBRD_E_CANT_OPEN means another window holds the clipboard. It is retried up to 10
		// more times 50 ms apart, about half a second.
		for (var i = 0; hr == unchecked((int)0x800401D0) && i < 10; i++)  /* CLIPBRD_E_CANT_OPEN */
		{
			Thread.Sleep(50);
			hr = OleSetClipboard(obj);
		}
		if (hr != 0) Marshal.ThrowExceptionForHR(hr);
		// Holds the object last placed on the clipboard.
		_current = obj;
	}

	/// <summary>
	/// Raised when a paste asks for file contents, at most once every five seconds.
	/// </summary>
	public static event Action<string>? ContentsRequested;

	/// <summary>
	/// Raised when a paste through this clipboard has finished, with the HRESULT
	/// and the drop effects the drop target reported.
	/// </summary>
	public static event Action<string, int, uint>? OperationEnded;

	[DllImport("ole32.dll")] private static extern int OleSetClipboard(IDataObject pDataObj);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern uint RegisterClipboardFormat(string format);
	[DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
	[DllImport("kernel32.dll")] private static extern nint GlobalLock(nint h);
	[DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint h);
	[DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint h);
	[DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

	[DllImport("ole32.dll")]
	private static extern int CreateStreamOnHGlobal(nint hGlobal, bool deleteOnRelease, out nint stream);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);

	/// <summary>Aborts a transfer that is still running on this machine.</summary>
	public static void Abort(string stageDir)
	{
		// The key is the full path, looked up case-insensitively, so different spellings of one
		// stage directory share one entry. A later Abort overwrites the tick.
		AbortedStages[System.IO.Path.GetFullPath(stageDir)] = Environment.TickCount64;
		Info($"[VirtualClip] Transfer aborted for {stageDir}");
	}

	public sealed record Item(string Rel, long Size, bool IsDir);

	/// <summary>
	/// An abort counts only if it is at or after the tick the stream was opened. An older abort of
	/// the same stage leaves a newer paste running.
	/// </summary>
	internal static bool IsAbortedSince(string stageDir, long openedTick) =>
		AbortedStages.TryGetValue(System.IO.Path.GetFullPath(stageDir), out var at) && at >= openedTick;

	private static string FormatName(short cf)
	{
		var sb = new StringBuilder(128);
		// Registered format ids lie above 0x7FFF, so they are negative as short. The ushort cast
		// restores the real id.
		return GetClipboardFormatName((ushort)cf, sb, sb.Capacity) > 0 ? sb.ToString() : "#" + (ushort)cf;
	}

	[ComVisible(true)]
	private sealed class VirtualFileDataObject : IDataObject, IDataObjectAsyncCapability
	{
		/// <summary>
		/// Ids are kept as short to compare directly with FORMATETC.cfFormat, which is also short.
		/// </summary>
		private static readonly short CF_FILEDESCRIPTORW = (short)RegisterClipboardFormat("FileGroupDescriptorW");
		private static readonly short CF_FILECONTENTS = (short)RegisterClipboardFormat("FileContents");
		private static readonly short CF_PREFERREDDROPEFFECT = (short)RegisterClipboardFormat("Preferred DropEffect");

		private const int DV_E_FORMATETC = unchecked((int)0x80040064);
		private const int DV_E_LINDEX = unchecked((int)0x80040068);
		private const int DV_E_TYMED = unchecked((int)0x80040069);
		private const int E_NOTIMPL = unchecked((int)0x80004001);
		private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);
		private const int DATA_S_SAMEFORMATETC = 0x00040130;

		private const int DROPEFFECT_COPY = 1;
		private const int FD_ATTRIBUTES = 0x0004;
		private const int FD_FILESIZE = 0x0040;
		private const int FD_PROGRESSUI = 0x4000;
		private const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
		private const int FILE_ATTRIBUTE_NORMAL = 0x80;

		private readonly string _stageDir;
		private readonly IReadOnlyList<Item> _items;
		private readonly ConcurrentDictionary<short, (byte[] Bytes, TYMED Tymed)> _extra = new();
		/// <summary>
		/// Async mode defaults to on until a drop target says otherwise.
		/// </summary>
		private bool _asyncMode = true;
		private bool _inOperation;
		private long _lastPullTick;

		public VirtualFileDataObject(string stageDir, IReadOnlyList<Item> items)
		{
			_stageDir = stageDir;
			_items = items;
		}

		private FORMATETC[] Offered()
		{
			var list = new List<FORMATETC>
			{
				Fmt(CF_FILEDESCRIPTORW, TYMED.TYMED_HGLOBAL),
				Fmt(CF_FILECONTENTS, TYMED.TYMED_ISTREAM),
				Fmt(CF_PREFERREDDROPEFFECT, TYMED.TYMED_HGLOBAL),
			};
			// Preferred DropEffect is already in the fixed list, so it is skipped here to avoid
			// listing it twice.
			foreach (var kv in _extra)
				if (kv.Key != CF_PREFERREDDROPEFFECT) list.Add(Fmt(kv.Key, kv.Value.Tymed));
			return list.ToArray();
		}

		private static FORMATETC Fmt(short cf, TYMED tymed, int lindex = -1) => new()
		{
			cfFormat = cf,
			dwAspect = DVASPECT.DVASPECT_CONTENT,
			lindex = lindex,
			ptd = nint.Zero,
			tymed = tymed,
		};

		public void GetData(ref FORMATETC format, out STGMEDIUM medium)
		{
			medium = default;
			if (format.cfFormat == CF_FILEDESCRIPTORW && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
			{
				medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = BuildDescriptor() };
				return;
			}
			if (format.cfFormat == CF_FILECONTENTS && (format.tymed & TYMED.TYMED_ISTREAM) != 0)
			{
				var idx = format.lindex;
				// lindex indexes the same list, in the same order, as the descriptor. Directories
				// have no contents to stream.
				if (idx < 0 || idx >= _items.Count || _items[idx].IsDir)
					throw new COMException("bad lindex", DV_E_LINDEX);

				var it = _items[idx];
				var now = Environment.TickCount64;
				var last = Interlocked.Read(ref _lastPullTick);
				// ContentsRequested fires on the first contents request, then again only after
				// more than 5000 ms.
				if (last == 0 || now - last > 5000)
				{
					Interlocked.Exchange(ref _lastPullTick, now);
					// Handler exceptions are swallowed so they never surface as a failure of the
					// shell's GetData.
					try { ContentsRequested?.Invoke(_stageDir); } catch { }
				}
				/* The file may still be downloading; the stream waits for data
				   that has not arrived yet. */
				var stream = new GrowingFileStream(_stageDir, Path.Combine(_stageDir, it.Rel), it.Size);
				medium = new STGMEDIUM
				{
					tymed = TYMED.TYMED_ISTREAM,
					unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream)),
				};
				Info($"[VirtualClip] Explorer opened stream #{idx} {it.Rel} ({it.Size} bytes)");
				return;
			}
			if (format.cfFormat == CF_PREFERREDDROPEFFECT && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
			{
				// Always copy. This check runs before _extra, so this value is served whatever
				// SetData stored for this format.
				medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = ToHGlobal(BitConverter.GetBytes(DROPEFFECT_COPY)) };
				return;
			}
			if (_extra.TryGetValue(format.cfFormat, out var ex))
			{
				if ((format.tymed & TYMED.TYMED_HGLOBAL) != 0)
				{
					medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = ToHGlobal(ex.Bytes) };
					return;
				}
				// With deleteOnRelease true, the stream owns the HGLOBAL and frees it when
				// released.
				if ((format.tymed & TYMED.TYMED_ISTREAM) != 0 && CreateStreamOnHGlobal(ToHGlobal(ex.Bytes), true, out var hg) == 0)
				{
					medium = new STGMEDIUM { tymed = TYMED.TYMED_ISTREAM, unionmember = hg };
					return;
				}
			}
			throw new COMException("format not offered", DV_E_FORMATETC);
		}

		public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) =>
			throw new COMException("not implemented", E_NOTIMPL);

		public int QueryGetData(ref FORMATETC format)
		{
			if (_extra.ContainsKey(format.cfFormat))
				return (format.tymed & (TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM)) != 0 ? 0 : DV_E_TYMED;
			if (format.cfFormat == CF_FILEDESCRIPTORW || format.cfFormat == CF_PREFERREDDROPEFFECT)
				return (format.tymed & TYMED.TYMED_HGLOBAL) != 0 ? 0 : DV_E_TYMED;
			if (format.cfFormat == CF_FILECONTENTS)
				return (format.tymed & TYMED.TYMED_ISTREAM) != 0 ? 0 : DV_E_TYMED;
			return DV_E_FORMATETC;
		}

		public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
		{
			formatOut = formatIn;
			formatOut.ptd = nint.Zero;
			// The canonical form differs only by dropping the target device.
			return DATA_S_SAMEFORMATETC;
		}

		public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release)
		{
			byte[]? bytes = null;
			try
			{
				if (medium.tymed == TYMED.TYMED_HGLOBAL && medium.unionmember != nint.Zero)
				{
					var ptr = GlobalLock(medium.unionmember);
					if (ptr != nint.Zero)
					{
						try
						{
							bytes = new byte[(int)GlobalSize(medium.unionmember)];
							Marshal.Copy(ptr, bytes, 0, bytes.Length);
						}
						finally
						{
							GlobalUnlock(medium.unionmember);
						}
					}
				}
				else if (medium.tymed == TYMED.TYMED_ISTREAM && medium.unionmember != nint.Zero)
				{
					var stm = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
					// Flag 1 asks for no name, so nothing is allocated. The seek makes the read
					// start at the beginning whatever the current position is.
					stm.Stat(out var st, 1);
					stm.Seek(0, 0, nint.Zero);
					bytes = new byte[st.cbSize];
					int off = 0;
					IntPtr pread = Marshal.AllocHGlobal(4);
					try
					{
						while (off < bytes.Length)
						{
							var cb = Math.Min(64 * 1024, bytes.Length - off);
							var tmp = new byte[cb];
							stm.Read(tmp, cb, pread);
							int n = Marshal.ReadInt32(pread);
							// A stream shorter than its Stat size stops the loop, and the rest of
							// the buffer stays zero.
							if (n <= 0) break;
							Buffer.BlockCopy(tmp, 0, bytes, off, n);
							off += n;
						}
					}
					finally
					{
						Marshal.FreeHGlobal(pread);
					}
				}
			}
			catch (Exception ex) { Info("[VirtualClip] SetData read failed: " + ex.Message); }

			if (bytes is not null)  /* also on a `release` medium: the read above already took the data */
				_extra[format.cfFormat] = (bytes, medium.tymed);
			Info($"[VirtualClip] SetData {FormatName(format.cfFormat)} {medium.tymed} {(bytes != null ? bytes.Length : -1)} bytes");
			// With release set, this object owns the medium and must free it after copying.
			if (release) ReleaseStgMedium(ref medium);
		}

		public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
		{
			if (direction != DATADIR.DATADIR_GET)
				throw new COMException("not implemented", E_NOTIMPL);
			return new FormatEnumerator(Offered());
		}

		public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink? adviseSink, out int connection)
		{
			connection = 0;
			return OLE_E_ADVISENOTSUPPORTED;
		}

		public void DUnadvise(int connection) =>
			throw new COMException("not supported", OLE_E_ADVISENOTSUPPORTED);

		public int EnumDAdvise(out IEnumSTATDATA? enumAdvise)
		{
			enumAdvise = null;
			return OLE_E_ADVISENOTSUPPORTED;
		}

		#region IDataObjectAsyncCapability

		public int SetAsyncMode(int fDoOpAsync)
		{
			_asyncMode = fDoOpAsync != 0;
			return 0;
		}

		public int GetAsyncMode(out int pfIsOpAsync)
		{
			pfIsOpAsync = _asyncMode ? 1 : 0;
			return 0;
		}

		public int StartOperation(nint pbcReserved)
		{
			_inOperation = true;
			return 0;
		}

		public int InOperation(out int pfInAsyncOp)
		{
			pfInAsyncOp = _inOperation ? 1 : 0;
			return 0;
		}

		public int EndOperation(int hResult, nint pbcReserved, uint dwEffects)
		{
			_inOperation = false;
			Info($"[VirtualClip] Paste finished hr=0x{hResult:X8} effect={dwEffects}");
			/* Tell listeners how the paste ended. */
			try { OperationEnded?.Invoke(_stageDir, hResult, dwEffects); } catch { }
			return 0;
		}

		#endregion

		/// <summary>Builds a FILEGROUPDESCRIPTORW describing the items.</summary>
		private nint BuildDescriptor()
		{
			// FILEGROUPDESCRIPTORW is a 4-byte count followed by one 592-byte FILEDESCRIPTORW per
			// item. Three items take 4 + 1776 = 1780 bytes.
			var buf = new byte[4 + 592 * _items.Count];
			BitConverter.GetBytes((uint)_items.Count).CopyTo(buf, 0);
			for (int i = 0; i < _items.Count; i++)
			{
				var it = _items[i];
				var o = 4 + 592 * i;
				// dwFlags | dwFileAttributes (offset 0 and 36 of FILEDESCRIPTORW)
				BitConverter.GetBytes((uint)(FD_PROGRESSUI | FD_ATTRIBUTES | (it.IsDir ? 0 : FD_FILESIZE))).CopyTo(buf, o);
				BitConverter.GetBytes((uint)(it.IsDir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL)).CopyTo(buf, o + 36);
				// nFileSize{High,Low} at 64/68
				BitConverter.GetBytes((uint)(it.Size >>> 32)).CopyTo(buf, o + 64);
				BitConverter.GetBytes((uint)(it.Size & 0xFFFFFFFF)).CopyTo(buf, o + 68);
				// cFileName at 72
				var name = Encoding.Unicode.GetBytes(it.Rel.Length > 259 ? it.Rel[..259] : it.Rel);
				Buffer.BlockCopy(name, 0, buf, o + 72, name.Length);
			}
			return ToHGlobal(buf);
		}
		private static nint ToHGlobal(byte[] bytes)
		{
			// The clipboard needs a moveable handle. At least one byte is allocated so an empty
			// array still gets a handle, and zero-init pads it.
			var h = GlobalAlloc(0x0002 /*GMEM_MOVEABLE*/ | 0x0040 /*GMEM_ZEROINIT*/, (nuint)Math.Max(1, bytes.Length));
			if (h == nint.Zero) throw new OutOfMemoryException();
			var p = GlobalLock(h);
			try { Marshal.Copy(bytes, 0, p, bytes.Length); }
			finally { GlobalUnlock(h); }
			return h;
		}
	}

	/// <summary>Serves a file that may still be downloading: a read waits until more of it
	/// is on disk.  A clone starts at the position of the stream it was cloned from.</summary>
	[ComVisible(true)]
	private sealed class GrowingFileStream : IStream
	{
		private const int STG_E_READFAULT = unchecked((int)0x8003001E);
		private const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
		private const int E_NOTIMPL = unchecked((int)0x80004001);

		/// <summary>
		/// A read that sees the file grow no further for this long gives up, so a paste
		/// that was abandoned does not block forever.
		/// </summary>
		private static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(2);

		private readonly string _stageDir;
		private readonly string _finalPath;
		private readonly long _size;
		/// openedTick: an Abort against an older paste of the same file
		/// must not kill what Explorer is reading just now.
		private readonly long _openedTick = Environment.TickCount64;
		private FileStream? _fs;
		private long _pos;

		public GrowingFileStream(string stageDir, string finalPath, long size)
		{
			_stageDir = stageDir;
			_finalPath = finalPath;
			_size = size;
		}

		public void Read(byte[] pv, int cb, nint pcbRead)
		{
			var n = ReadCore(pv, cb);
			// The caller may pass no out pointer for the count.
			if (pcbRead != nint.Zero) Marshal.WriteInt32(pcbRead, n);
		}

		/// <summary>Waits until data at the current position is on disk, unless the
		/// transfer was aborted or has stalled.</summary>
		private int ReadCore(byte[] pv, int cb)
		{
			// At or past the declared size the stream reports end of data with 0 bytes.
			if (_pos >= _size || cb <= 0) return 0;
			// Each call gets its own stall window, measured from when that call started.
			var lastProgress = DateTime.UtcNow;
			long lastLength = -1;
			while (true)
			{
				if (VirtualFileClipboard.IsAbortedSince(_stageDir, _openedTick))
					throw new COMException("The copy from the viewer was cancelled", STG_E_READFAULT);

				// Once opened, the handle is kept, even if it was opened on the ".jupppart" name.
				// FileShare.Delete lets the writer rename or delete the file while this handle is
				// open.
				_fs ??= TryOpen();
				if (_fs is not null)
				{
					var have = _fs.Length;
					if (have > _pos)
					{
						_fs.Position = _pos;
						// A read never goes past the declared size, even if the file on disk is
						// longer. With cb 65536, have 10000, size 50000 and pos 8000, want is
						// 2000.
						var want = (int)Math.Min(cb, Math.Min(have, _size) - _pos);
						var n = _fs.Read(pv, 0, want);
						_pos += n;
						// A zero-byte read does not return, because returning 0 tells the reader
						// the stream has ended. It waits for more data instead.
						if (n > 0) return n;
					}
					// The stall clock restarts only when the file length changes. lastLength starts at
					// -1, so the first length seen counts as progress. A file that never appears
					// fails two minutes after the call began.
					if (have != lastLength) { lastLength = have; lastProgress = DateTime.UtcNow; }
				}

				if (DateTime.UtcNow - lastProgress > StallTimeout)
				{
					VirtualFileClipboard.Info($"[VirtualClip] Stalled at {_pos}/{_size}: {_finalPath}");
					throw new COMException("The copy from the viewer stopped", STG_E_READFAULT);
				}
				Thread.Sleep(40);
			}
		}

		private FileStream? TryOpen()
		{
			foreach (var p in new[] { _finalPath, _finalPath + ".jupppart" })
				try
				{
					if (File.Exists(p))
						return new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
				}
				catch (IOException) { }              /* not there yet */
				catch (UnauthorizedAccessException) { }
			return null;
		}

		public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
		{
			var newPos = dwOrigin switch
			{
				0 => dlibMove,
				1 => _pos + dlibMove,
				2 => _size + dlibMove,
				_ => throw new COMException("bad origin", STG_E_ACCESSDENIED),
			};
			// Origins 0, 1 and 2 are set, current and end. The result is clamped to 0.._size, so
			// seeking past the end lands at the end.
			_pos = Math.Clamp(newPos, 0, _size);
			if (plibNewPosition != nint.Zero) Marshal.WriteInt64(plibNewPosition, _pos);
		}

		public void Stat(out STATSTG pstatstg, int grfStatFlag)
		{
			pstatstg = new STATSTG
			{
				type = 2 /* STGTY_STREAM */,
				cbSize = _size,
				grfMode = 0,
				pwcsName = (grfStatFlag & 1) != 0 /* STATFLAG_NONAME */ ? null : Path.GetFileName(_finalPath),
			};
		}

		// Read-only.
		public void Write(byte[] pv, int cb, nint pcbWritten) => throw new COMException("read-only", STG_E_ACCESSDENIED);
		public void SetSize(long libNewSize) => throw new COMException("read-only", STG_E_ACCESSDENIED);

		public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten)
		{
			var buf = new byte[64 * 1024];
			long done = 0;
			while (done < cb)
			{
				// This goes through ReadCore, so it waits for data and throws on abort or stall
				// just like Read.
				var n = ReadCore(buf, (int)Math.Min(buf.Length, cb - done));
				if (n == 0) break;
				pstm.Write(buf, n, nint.Zero);
				done += n;
			}
			if (pcbRead != nint.Zero) Marshal.WriteInt64(pcbRead, done);
			if (pcbWritten != nint.Zero) Marshal.WriteInt64(pcbWritten, done);
		}

		public void Commit(int grfCommitFlags) { }
		public void Revert() { }
		public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("not supported", E_NOTIMPL);
		public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("not supported", E_NOTIMPL);
		/// <summary>
		/// The clone opens its own handle lazily and takes a new opened tick. Only aborts from its
		/// own creation onward stop it.
		/// </summary>
		public void Clone(out IStream ppstm) => ppstm = new GrowingFileStream(_stageDir, _finalPath, _size) { _pos = _pos };

		/// <summary>
		/// COM clients release the stream without disposing it, so the file handle is closed here.
		/// </summary>
		~GrowingFileStream() { try { _fs?.Dispose(); } catch { } }
	}

	[ComVisible(true)]
	private sealed class FormatEnumerator : IEnumFORMATETC
	{
		private readonly FORMATETC[] _formats;
		private int _i;

		public FormatEnumerator(FORMATETC[] formats) => _formats = formats;

		public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
		{
			int n = 0;
			while (n < celt && _i < _formats.Length) rgelt[n++] = _formats[_i++];
			if (pceltFetched != null && pceltFetched.Length > 0) pceltFetched[0] = n;
			// S_FALSE reports that fewer than celt formats were left.
			return n == celt ? 0 : 1; /* S_OK / S_FALSE */
		}

		/// <summary>
		/// Skipping past the end stops at the end and returns S_FALSE; landing exactly on it is S_OK.
		/// </summary>
		public int Skip(int celt) { int left = _formats.Length - _i; _i = Math.Min(_formats.Length, _i + celt); return celt > left ? 1 : 0; }
		public int Reset() { _i = 0; return 0; }

		public void Clone(out IEnumFORMATETC newEnum) =>
			newEnum = new FormatEnumerator(_formats) { _i = _i };
	}

	/// The shell's IDataObjectAsyncCapability, which lets a drop target run the
	/// transfer asynchronously and report when it has ended.
	[ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IDataObjectAsyncCapability
	{
		[PreserveSig] int SetAsyncMode(int fDoOpAsync);
		[PreserveSig] int GetAsyncMode(out int pfIsOpAsync);
		[PreserveSig] int StartOperation(nint pbcReserved);
		[PreserveSig] int InOperation(out int pfInAsyncOp);
		[PreserveSig] int EndOperation(int hResult, nint pbcReserved, uint dwEffects);
	}
}
