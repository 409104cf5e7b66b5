/*
 * Opens the file named by the first argument, wraps it as a read-only IStream and drives a
 * PdfPreviewHandler through the calls Explorer's preview pane makes. Initialize and
 * SetBackgroundColor run before the form has a window, SetWindow and DoPreview once it is shown,
 * SetRect on each resize and Unload on close. StreamAdapter forwards Read, Seek and Stat to the
 * .NET stream and rejects writing, locking and cloning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace RenneLia.Example;

// Stands in for Explorer's preview pane: a form that drives a PdfPreviewHandler as Explorer does.
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Needs at least one argument. The stream is disposed only when Main returns, after
        // Application.Run ends, so it stays open as long as the handler may read it.
        using var file = File.OpenRead(args[0]);
        var pane = new Form { Text = Path.GetFileName(args[0]), Width = 640, Height = 800 };
        var handler = new PdfPreviewHandler();
        handler.Initialize(new StreamAdapter(file), 0 /* STGM_READ */);
        var back = pane.BackColor;
        // Packs the colour as a Win32 COLORREF, 0x00BBGGRR: red 0x11, green 0x22, blue 0x33 give
        // 0x00332211.
        handler.SetBackgroundColor((uint)(back.R | back.G << 8 | back.B << 16));
        // Shown comes after the form's handle exists, so SetWindow gets a real parent window.
        pane.Shown += (_, _) =>
        {
            var rect = ClientRect(pane);
            handler.SetWindow(pane.Handle, ref rect);
            handler.DoPreview();
        };
        pane.Resize += (_, _) =>
        {
            var rect = ClientRect(pane);
            handler.SetRect(ref rect);
        };
        pane.FormClosed += (_, _) => handler.Unload();
        Application.Run(pane);
    }

    /// <summary>
    /// Left and top stay 0, so the rectangle covers the whole client area.
    /// </summary>
    private static RECT ClientRect(Form pane) => new() { right = pane.ClientSize.Width, bottom = pane.ClientSize.Height };
}

// The file as the IStream that Explorer hands over in Initialize; the handler only reads it.
public sealed class StreamAdapter : IStream
{
    private readonly Stream _stream;

    public StreamAdapter(Stream stream) => _stream = stream;

    public void Read(byte[] pv, int cb, nint pcbRead)
    {
        int read = _stream.Read(pv, 0, cb);
        // The caller may pass a null pointer when it doesn't want the count.
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, read);
    }

    public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
    {
        // The cast holds because STREAM_SEEK_SET, CUR and END are 0, 1 and 2, as are SeekOrigin's
        // Begin, Current and End.
        long position = _stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, position);
    }

    /// <summary>
    /// Only the type and size are filled in; the name and other fields keep their defaults.
    /// </summary>
    public void Stat(out STATSTG pstatstg, int grfStatFlag) =>
        pstatstg = new STATSTG { type = 2 /* STGTY_STREAM */, cbSize = _stream.Length };

    public void Write(byte[] pv, int cb, nint pcbWritten) => throw new NotSupportedException();
    public void SetSize(long libNewSize) => throw new NotSupportedException();
    public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten) => throw new NotSupportedException();
    public void Commit(int grfCommitFlags) { }
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    public void Clone(out IStream ppstm) => throw new NotSupportedException();
}
