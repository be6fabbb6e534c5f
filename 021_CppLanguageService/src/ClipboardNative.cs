using System;
using System.Runtime.InteropServices;

/// <summary>
/// The text on the Windows clipboard, read and written through the clipboard API (owner: the
/// window that opens the clipboard, IntPtr.Zero for the calling task).
/// </summary>
internal static class ClipboardNative
{
	const uint CF_UNICODETEXT = 13;
	const uint GMEM_MOVEABLE = 0x0002;

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool OpenClipboard(IntPtr hWndNewOwner);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool CloseClipboard();

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool EmptyClipboard();

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern IntPtr GetClipboardData(uint uFormat);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	static extern IntPtr GlobalFree(IntPtr hMem);

	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	static extern IntPtr GlobalLock(IntPtr hMem);

	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	static extern bool GlobalUnlock(IntPtr hMem);

	/// <summary>
	/// The clipboard's text, or null when it holds none or cannot be opened.
	/// </summary>
	public static string c(IntPtr owner)
	{
		if (!OpenClipboard(owner))
			return null;
		try
		{
			IntPtr handle = GetClipboardData(CF_UNICODETEXT);
			if (handle == IntPtr.Zero)
				return null;
			IntPtr text = GlobalLock(handle);
			if (text == IntPtr.Zero)
				return null;
			try
			{
				return Marshal.PtrToStringUni(text);
			}
			finally
			{
				GlobalUnlock(handle);
			}
		}
		finally
		{
			CloseClipboard();
		}
	}

	/// <summary>
	/// Puts text on the clipboard in place of what it held; false when the clipboard cannot be
	/// opened or the text not stored.
	/// </summary>
	public static bool b(IntPtr owner, string text)
	{
		if (!OpenClipboard(owner))
			return false;
		try
		{
			EmptyClipboard();
			if (text == null)
				return true;
			int bytes = (text.Length + 1) * 2;
			IntPtr handle = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes);
			if (handle == IntPtr.Zero)
				return false;
			IntPtr target = GlobalLock(handle);
			Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
			Marshal.WriteInt16(target, text.Length * 2, 0);
			GlobalUnlock(handle);
			if (SetClipboardData(CF_UNICODETEXT, handle) == IntPtr.Zero)
			{
				GlobalFree(handle);
				return false;
			}
			return true;
		}
		finally
		{
			CloseClipboard();
		}
	}
}
