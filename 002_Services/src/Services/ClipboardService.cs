using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DraveRio.Native;

namespace DraveRio.Services;

/// <summary>What was on the clipboard, format by format.</summary>
internal sealed class ClipboardSnapshot
{
    public ClipboardSnapshot(List<(uint Format, byte[] Data)> items)
    {
        Items = items;
    }

    public IReadOnlyList<(uint Format, byte[] Data)> Items { get; }
}

/// <summary>Reading and putting back what's on the clipboard, in every format the apps put there.</summary>
internal static class ClipboardService
{
    /// <summary>
    /// Caps of 32 MiB per format and 96 MiB for the whole snapshot. A format over either cap is
    /// dropped whole, never truncated.
    /// </summary>
    private const long MaxFormatBytes = 32 * 1024 * 1024;
    private const long MaxTotalBytes = 96 * 1024 * 1024;

    /// <summary>
    /// Registered formats that tell clipboard history, cloud sync and monitoring apps to skip the
    /// content.
    /// </summary>
    private static readonly uint ExcludeFromMonitoring = Win32.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
    private static readonly uint CanIncludeInHistory = Win32.RegisterClipboardFormat("CanIncludeInClipboardHistory");
    private static readonly uint CanUploadToCloud = Win32.RegisterClipboardFormat("CanUploadToCloudClipboard");

    public static uint Sequence => Win32.GetClipboardSequenceNumber();

    /// <summary>
    /// Null only when the clipboard can't be opened. Otherwise it returns a snapshot, possibly
    /// empty, and keeps whatever was read before a failure.
    /// </summary>
    public static ClipboardSnapshot? Capture(nint owner)
    {
        if (!Open(owner)) return null;
        var items = new List<(uint Format, byte[] Data)>();
        long total = 0;
        try
        {
            var format = 0u;
            while ((format = Win32.EnumClipboardFormats(format)) != 0)
            {
                // Handle-based formats can't be copied as bytes. The privacy markers are skipped
                // because MarkPrivate adds them again on restore.
                if (!IsMemoryFormat(format) || format == ExcludeFromMonitoring || format == CanIncludeInHistory || format == CanUploadToCloud) continue;
                var data = ReadGlobal(Win32.GetClipboardData(format));
                // A later, smaller format can still fit after a large one: with 90 MiB taken, a 6
                // MiB format is kept and a 7 MiB one is dropped.
                if (data == null || data.Length > MaxFormatBytes || total + data.Length > MaxTotalBytes) continue;
                total += data.Length;
                items.Add((format, data));
            }
        }
        catch (Exception e) { Log.Error("clipboard capture", e); }
        finally { Win32.CloseClipboard(); }
        return new ClipboardSnapshot(items);
    }

    public static void Restore(nint owner, ClipboardSnapshot snapshot)
    {
        if (!Open(owner)) return;
        try
        {
            // Emptying makes owner the clipboard owner, which SetClipboardData needs. An empty
            // snapshot still clears the clipboard but isn't marked private.
            Win32.EmptyClipboard();
            foreach (var (format, data) in snapshot.Items) SetGlobal(format, data);
            if (snapshot.Items.Count > 0) MarkPrivate();
        }
        catch (Exception e) { Log.Error("clipboard restore", e); }
        finally { Win32.CloseClipboard(); }
    }

    public static string? ReadText(nint owner)
    {
        if (!Open(owner)) return null;
        try
        {
            var data = ReadGlobal(Win32.GetClipboardData(Win32.CF_UNICODETEXT));
            if (data == null) return null;
            var text = Encoding.Unicode.GetString(data);
            // The memory block can be larger than the text, so the string is cut at the first NUL.
            var nul = text.IndexOf('\0');
            return nul >= 0 ? text[..nul] : text;
        }
        finally { Win32.CloseClipboard(); }
    }

    public static bool WriteText(nint owner, string text)
    {
        if (!Open(owner)) return false;
        try
        {
            Win32.EmptyClipboard();
            // The terminating NUL is part of the data, as CF_UNICODETEXT expects.
            var ok = SetGlobal(Win32.CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"));
            MarkPrivate();
            return ok;
        }
        finally { Win32.CloseClipboard(); }
    }

    /// <summary>The clipboard can be held by another app for a moment: retry briefly.</summary>
    private static bool Open(nint owner)
    {
        // Up to 12 tries 15 ms apart, about 180 ms in all, before giving up.
        for (var i = 0; i < 12; i++)
        {
            if (Win32.OpenClipboard(owner)) return true;
            Thread.Sleep(15);
        }
        Log.Error($"OpenClipboard failed (error {Marshal.GetLastWin32Error()})");
        return false;
    }

    /// <summary>
    /// Marks the current content as private. It needs the clipboard open and already emptied by
    /// this process.
    /// </summary>
    private static void MarkPrivate()
    {
        SetGlobal(ExcludeFromMonitoring, [0]);
        SetGlobal(CanIncludeInHistory, BitConverter.GetBytes(0));
        SetGlobal(CanUploadToCloud, BitConverter.GetBytes(0));
    }

    // Private (0x200–0x2FF) and GDI object (0x300–0x3FF) formats aren't plain memory either.
    private static bool IsMemoryFormat(uint format) =>
        format is not (Win32.CF_BITMAP or Win32.CF_METAFILEPICT or Win32.CF_PALETTE or Win32.CF_ENHMETAFILE or Win32.CF_OWNERDISPLAY or Win32.CF_DSPBITMAP or Win32.CF_DSPMETAFILEPICT or Win32.CF_DSPENHMETAFILE)
        && !(format >= 0x200 && format <= 0x3FF);

    private static byte[]? ReadGlobal(nint handle)
    {
        if (handle == nint.Zero) return null;
        var size = (long)Win32.GlobalSize(handle).ToUInt64();
        // Empty or oversized blocks are skipped before locking, so no huge array is ever
        // allocated.
        if (size <= 0 || size > MaxFormatBytes) return null;
        var pointer = Win32.GlobalLock(handle);
        if (pointer == nint.Zero) return null;
        try
        {
            var data = new byte[size];
            Marshal.Copy(pointer, data, 0, (int)size);
            return data;
        }
        finally { Win32.GlobalUnlock(handle); }
    }

    private static bool SetGlobal(uint format, byte[] data)
    {
        // A zero-byte moveable block can't be locked, so at least one byte is allocated, even for
        // empty data.
        var handle = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)Math.Max(1, data.Length));
        if (handle == nint.Zero) return false;
        var pointer = Win32.GlobalLock(handle);
        if (pointer == nint.Zero) { Win32.GlobalFree(handle); return false; }
        Marshal.Copy(data, 0, pointer, data.Length);
        Win32.GlobalUnlock(handle);
        // On success the system owns the handle and it must not be freed. It is freed here only
        // when the call fails.
        if (Win32.SetClipboardData(format, handle) != nint.Zero) return true;
        Win32.GlobalFree(handle);
        return false;
    }
}
