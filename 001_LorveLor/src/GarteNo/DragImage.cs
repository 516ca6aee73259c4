namespace GarteNo;

using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

/// <summary>
/// The picture the shell shows under the pointer while files are dragged. It is taken from the
/// dragged files on the side where the drag starts, travels as JSON, and is handed to the
/// shell's drag helper on the side that runs the drag.
/// </summary>
internal static class DragImage
{
	public static Action<string>? Log { get; set; }

	/// <summary>
	/// W×H pixels as base64 BGRA, rows top-down, alpha premultiplied (what the drag helper
	/// draws). Cy is the pointer's height in the picture; the pointer is centred across it.
	/// </summary>
	public sealed record Picture(int W, int H, string Data, int Cy);

	private static readonly Guid CLSID_DragDropHelper = new("4657278A-411B-11D2-839A-00C04FD918D0");

	private static void Info(string line)
	{
		try { Log?.Invoke(line); } catch { }
	}

	/// <summary>
	/// The shell's picture of the first selected item (a thumbnail, else its icon), at most
	/// size×size; null when the shell can't give one.
	/// </summary>
	public static Picture? FromSelection(string[] paths, int size)
	{
		if (paths.Length == 0) return null;
		IntPtr hbm = IntPtr.Zero;
		try
		{
			int hr = SHCreateItemFromParsingName(paths[0], IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
			if (hr != 0) { Info($"[DragImage] no shell item for {paths[0]} (hr=0x{hr:X8})"); return null; }
			hr = factory.GetImage(new SIZE { cx = size, cy = size }, SIIGBF_RESIZETOFIT, out hbm);
			Marshal.ReleaseComObject(factory);
			if (hr != 0 || hbm == IntPtr.Zero) { Info($"[DragImage] no image for {paths[0]} (hr=0x{hr:X8})"); return null; }

			if (GetObject(hbm, Marshal.SizeOf<BITMAP>(), out BITMAP bm) == 0) return null;
			int w = bm.bmWidth, h = Math.Abs(bm.bmHeight);
			var bmi = new BITMAPINFOHEADER
			{
				biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
				biWidth = w,
				biHeight = -h,   // top-down
				biPlanes = 1,
				biBitCount = 32,
			};
			var px = new byte[w * h * 4];
			IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
			int lines;
			try { lines = GetDIBits(dc, hbm, 0, (uint)h, px, ref bmi, 0); }
			finally { DeleteDC(dc); }
			if (lines != h) return null;

			// A thumbnail without an alpha channel reads as fully transparent; it is opaque.
			bool anyAlpha = false;
			for (int i = 3; i < px.Length && !anyAlpha; i += 4) anyAlpha = px[i] != 0;
			for (int i = 0; i < px.Length; i += 4)
			{
				if (!anyAlpha) { px[i + 3] = 255; continue; }
				int a = px[i + 3];
				px[i] = (byte)(px[i] * a / 255);
				px[i + 1] = (byte)(px[i + 1] * a / 255);
				px[i + 2] = (byte)(px[i + 2] * a / 255);
			}
			// The pointer sits at the bottom edge, so the picture never hides the target under it.
			return new Picture(w, h, Convert.ToBase64String(px), h);
		}
		catch (Exception ex)
		{
			Info("[DragImage] " + ex.Message);
			return null;
		}
		finally
		{
			if (hbm != IntPtr.Zero) DeleteObject(hbm);
		}
	}

	/// <summary>
	/// Gives the picture to the shell's drag helper for a drag of dataObject, which must take the
	/// helper's SetData calls. Without a picture the helper keeps its default.
	/// </summary>
	public static void Apply(IDataObject dataObject, Picture? picture)
	{
		if (picture is null) return;
		IntPtr hbm = IntPtr.Zero;
		try
		{
			var px = Convert.FromBase64String(picture.Data);
			// The bitmap is sized from W and H; data of any other length would overrun it.
			if (px.Length != picture.W * picture.H * 4)
			{
				Info($"[DragImage] picture data doesn't match {picture.W}x{picture.H}");
				return;
			}
			var bmi = new BITMAPINFOHEADER
			{
				biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
				biWidth = picture.W,
				biHeight = -picture.H,
				biPlanes = 1,
				biBitCount = 32,
			};
			hbm = CreateDIBSection(IntPtr.Zero, ref bmi, 0, out IntPtr bits, IntPtr.Zero, 0);
			if (hbm == IntPtr.Zero) return;
			Marshal.Copy(px, 0, bits, px.Length);

			var shdi = new SHDRAGIMAGE
			{
				sizeDragImage = new SIZE { cx = picture.W, cy = picture.H },
				ptOffset = new POINT { x = picture.W / 2, y = picture.Cy },
				hbmpDragImage = hbm,
				crColorKey = unchecked((int)0xFFFFFFFF),   // CLR_NONE: the alpha channel decides
			};
			var helper = (IDragSourceHelper)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_DragDropHelper)!)!;
			try
			{
				int hr = helper.InitializeFromBitmap(ref shdi, dataObject);
				// On success the helper owns the bitmap.
				if (hr == 0) hbm = IntPtr.Zero;
				else Info($"[DragImage] drag helper refused the picture (hr=0x{hr:X8})");
			}
			finally { Marshal.ReleaseComObject(helper); }
		}
		catch (Exception ex)
		{
			Info("[DragImage] " + ex.Message);
		}
		finally
		{
			if (hbm != IntPtr.Zero) DeleteObject(hbm);
		}
	}

	private const int SIIGBF_RESIZETOFIT = 0;

	[StructLayout(LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }
	[StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }

	[StructLayout(LayoutKind.Sequential)]
	private struct SHDRAGIMAGE
	{
		public SIZE sizeDragImage;
		public POINT ptOffset;
		public IntPtr hbmpDragImage;
		public int crColorKey;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct BITMAP
	{
		public int bmType, bmWidth, bmHeight, bmWidthBytes;
		public ushort bmPlanes, bmBitsPixel;
		public IntPtr bmBits;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct BITMAPINFOHEADER
	{
		public int biSize, biWidth, biHeight;
		public short biPlanes, biBitCount;
		public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
	}

	[ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellItemImageFactory
	{
		[PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
	}

	[ComImport, Guid("DE5BF786-477A-11D2-839D-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IDragSourceHelper
	{
		[PreserveSig] int InitializeFromBitmap(ref SHDRAGIMAGE pshdi, IDataObject pDataObject);
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc,
		[MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory ppv);

	[DllImport("gdi32.dll")] private static extern int GetObject(IntPtr h, int c, out BITMAP pv);
	[DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
	[DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
	[DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
	[DllImport("gdi32.dll")]
	private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bmi, uint usage);
	[DllImport("gdi32.dll")]
	private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
}
