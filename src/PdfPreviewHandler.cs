/*
 * Implements a COM preview handler that shows a PDF's pages as images inside a window the host
 * supplies. The host passes the file stream through Initialize and the parent window and rectangle
 * through SetWindow. DoPreview then builds a fresh PreviewControl, reparents it into that window,
 * copies the whole stream into a byte array and has the control render it. Rendering uses
 * Windows.Data.Pdf on a thread-pool thread and makes one Bitmap for each of up to 25 pages,
 * stacked vertically in a scrolling panel. Register and Unregister add and remove the registry
 * entries that tie the .pdf extension to this class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace RenneLia;

// ============================================================
//  PDF preview handler: renders pages with WinRT
//  Windows.Data.Pdf (built into Windows).
// ============================================================

[ComVisible(true)]
[Guid(PdfPreviewHandler.Clsid)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class PdfPreviewHandler : IPreviewHandler, IInitializeWithStream, IObjectWithSite, IOleWindow, IPreviewHandlerVisuals
{
    public const string Clsid = "8E2B1C9A-3D4E-4F5A-9B6C-7D8E9F0A1B2C";
    private const string DisplayName = "PDF Preview Handler";
    // Explorer finds a preview handler by the file's extension, under the IPreviewHandler IID.
    private const string ShellExKey = @".pdf\ShellEx\{8895b1c6-b41f-4c1c-a562-0d564250836f}";
    private const string BracedClsid = "{" + Clsid + "}";
    private const string ClsidKey = @"CLSID\" + BracedClsid;
    private const string PreviewHandlersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PreviewHandlers";
    private const string PreviewHostAppId = "{6d2b5079-2f0b-48dd-ab7f-97cec514d30b}";

    /// <summary>
    /// The stream, host window, rectangle and colour are stored as they arrive, so DoPreview and
    /// Reparent use the latest values whatever order the host calls in.
    /// </summary>
    private IStream? _stream;
    private nint _parent = IntPtr.Zero;
    private RECT _bounds;
    private Color _back = SystemColors.Window;
    private object? _site;
    private PreviewControl? _control;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetParent(nint hWndChild, nint hWndNewParent);

    public void Initialize(IStream pstream, uint grfMode) => _stream = pstream;

    /// <summary>
    /// Before DoPreview has built a control, Reparent returns at once; DoPreview calls it again
    /// once the control exists.
    /// </summary>
    public void SetWindow(nint hwnd, ref RECT prc)
    {
        _parent = hwnd;
        _bounds = prc;
        Reparent();
    }

    public void SetRect(ref RECT prc)
    {
        _bounds = prc;
        // The stored rectangle covers the case where no control exists yet. RECT holds edges, so
        // left 10 and right 410 give a width of 400.
        if (_control is not null)
            _control.Bounds = new Rectangle(prc.left, prc.top, prc.right - prc.left, prc.bottom - prc.top);
    }

    public void DoPreview()
    {
        try
        {
            // A fresh control is built on every preview with the last background colour received.
            // It is then reparented into the host window, because SetWindow may arrive before any
            // control exists.
            // A control left by an earlier preview is disposed, so it doesn't linger in the host window.
            _control?.Dispose();
            _control = new PreviewControl(_back);
            _control.CreateControl();
            Reparent();
            // ReadAll returns an empty array when no stream was given, and LoadPdf then shows its
            // own message because no page renders.
            _control.LoadPdf(ReadAll(_stream));
        }
        catch (Exception ex)
        {
            // Any exception, including one from ReadAll or Reparent, becomes a message in the
            // control instead of reaching the host.
            _control?.ShowMessage("Couldn't preview this PDF.\n" + ex.Message);
        }
    }

    public void Unload()
    {
        if (_control is not null) { _control.Dispose(); _control = null; }
        // The stream was handed over by the host in Initialize. A COM stream is released here, and
        // either way it is cleared, so a second Unload does nothing.
        if (_stream is not null) { if (Marshal.IsComObject(_stream)) Marshal.ReleaseComObject(_stream); _stream = null; }
    }

    public void SetFocus() => _control?.Focus();
    public void QueryFocus(out nint phwnd) => phwnd = _control?.Handle ?? IntPtr.Zero;
    [PreserveSig]
    public uint TranslateAccelerator(ref MSG pmsg) => 1; /* S_FALSE */

    public void SetSite(object pUnkSite) => _site = pUnkSite;
    public void GetSite(ref Guid riid, out object ppvSite) => ppvSite = _site!;
    /// <summary>
    /// GetWindow and QueryFocus both report the control's handle, or zero before DoPreview has
    /// built a control.
    /// </summary>
    public void GetWindow(out nint phwnd) => phwnd = _control?.Handle ?? IntPtr.Zero;
    public void ContextSensitiveHelp(bool fEnterMode) { }

    public void SetBackgroundColor(uint color)
    {
        // The colour is stored so the next control built by DoPreview starts with it, and it is
        // applied now if a control already exists.
        _back = FromColorRef(color);
        if (_control is not null) _control.BackColor = _back;
    }

    public void SetFont(nint plf) { }
    public void SetTextColor(uint color) { }

    [ComRegisterFunction]
    public static void Register(Type type)
    {
        // CreateSubKey opens the key if it exists already, so registering twice overwrites the
        // same values.
        using (var key = Registry.ClassesRoot.CreateSubKey(ShellExKey)) key.SetValue(null, BracedClsid);
        using (var key = Registry.ClassesRoot.CreateSubKey(ClsidKey))
        {
            key.SetValue("DisplayName", DisplayName);
            key.SetValue("AppID", PreviewHostAppId);
        }
        // The handler is also listed under PreviewHandlers in HKLM, with the braced CLSID as the
        // value name and the display name as its data.
        using (var key = Registry.LocalMachine.CreateSubKey(PreviewHandlersKey)) key.SetValue(BracedClsid, DisplayName);
    }

    [ComUnregisterFunction]
    public static void Unregister(Type type)
    {
        // Every delete passes false for the throw flag, so unregistering twice, or after a partial
        // registration, doesn't throw.
        Registry.ClassesRoot.DeleteSubKey(ShellExKey, false);
        using (var key = Registry.ClassesRoot.OpenSubKey(ClsidKey, true))
        {
            key?.DeleteValue("DisplayName", false);
            key?.DeleteValue("AppID", false);
        }
        using (var key = Registry.LocalMachine.OpenSubKey(PreviewHandlersKey, true)) key?.DeleteValue(BracedClsid, false);
    }

    private void Reparent()
    {
        // Both a control and a host window are needed, so whichever of SetWindow and DoPreview
        // runs second does the reparenting.
        if (_control is null || _parent == IntPtr.Zero) return;
        SetParent(_control.Handle, _parent);
        _control.Bounds = new Rectangle(_bounds.left, _bounds.top, _bounds.right - _bounds.left, _bounds.bottom - _bounds.top);
        _control.Visible = true;
    }

    /// <summary>
    /// A COLORREF keeps red in the low byte, then green, then blue. For example, 0x00FF8000 gives
    /// red 0x00, green 0x80 and blue 0xFF, and alpha defaults to 255.
    /// </summary>
    private static Color FromColorRef(uint c) =>
        Color.FromArgb((int)(c & 0xFF), (int)((c >> 8) & 0xFF), (int)((c >> 16) & 0xFF));

    private static byte[] ReadAll(IStream? stream)
    {
        if (stream is null) return Array.Empty<byte>();
        // Flag 1 tells Stat to skip the element name, because only the size is needed.
        stream.Stat(out STATSTG stat, 1);
        int total = (int)stat.cbSize;
        // Seeking from origin 0 rewinds the stream, so reading starts at byte 0 whatever position
        // it was left at.
        stream.Seek(0, 0, IntPtr.Zero);
        var data = new byte[total];
        // IStream.Read reports its byte count through a pointer. Four bytes of COM memory are
        // allocated once for that count and freed in finally.
        nint read = Marshal.AllocCoTaskMem(4);
        try
        {
            int done = 0;
            while (done < total)
            {
                // Reads are at most 64 KB each. A 150000-byte stream takes reads of 65536, 65536
                // and 18928 bytes.
                int want = Math.Min(64 * 1024, total - done);
                var chunk = new byte[want];
                stream.Read(chunk, want, read);
                int got = Marshal.ReadInt32(read);
                // A read that returns nothing ends the loop, so a stream shorter than its reported
                // size can't loop forever. The result is then trimmed to the bytes actually read.
                if (got <= 0) break;
                Array.Copy(chunk, 0, data, done, got);
                done += got;
            }
            if (done == total) return data;
            var trimmed = new byte[done];
            Array.Copy(data, trimmed, done);
            return trimmed;
        }
        finally { Marshal.FreeCoTaskMem(read); }
    }
}

// ============================================================
//  Preview surface: a Panel hosting a stack of page images.
//  Rendering runs off the UI thread.
// ============================================================
internal sealed class PreviewControl : Panel
{
    private const int WS_CHILD = 0x40000000;
    private const uint MaxPreviewPages = 25; // full view capped
    private Label? _msg;
    private readonly List<PictureBox> _pages = new();

    public PreviewControl(Color back)
    {
        AutoScroll = true;
        BackColor = back;
        DoubleBuffered = true;
    }

    protected override CreateParams CreateParams
    {
        // The child style lets SetParent place this window inside the host window.
        get { var cp = base.CreateParams; cp.Style |= WS_CHILD; return cp; }
    }

    public void ShowMessage(string text)
    {
        // The label is created once and docked at the top; later calls only replace its text.
        if (_msg is null)
        {
            _msg = new Label
            {
                Dock = DockStyle.Top, Height = 70, TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(12), AutoSize = false,
            };
            Controls.Add(_msg);
        }
        _msg.Text = text;
    }

    public void LoadPdf(byte[] bytes)
    {
        // Pages render to the client width minus a scrollbar and a margin, with a floor of 200
        // pixels. A client width of 800 with a 17-pixel scrollbar gives 767.
        int width = Math.Max(200, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 16);
        List<Bitmap>? bitmaps = null;
        try
        {
            // WinRT PDF APIs run on a thread-pool thread.
            bitmaps = Task.Run(() => RenderAll(bytes, (uint)width)).GetAwaiter().GetResult();
        }
        catch { /* leave a message */ }

        // Null means rendering threw, and an empty list means the document didn't load or no page
        // rendered; both cases end with the same message.
        if (bitmaps is null || bitmaps.Count == 0)
        {
            ShowMessage("Couldn't read this PDF.");
            return;
        }

        SuspendLayout();
        // Pages stack from y=8 with a 10-pixel gap, so two 900-pixel pages sit at 8 and 918.
        // Suspending layout lets all the boxes be added with a single layout pass.
        int top = 8;
        foreach (var bmp in bitmaps)
        {
            var box = new PictureBox
            {
                Image = bmp, SizeMode = PictureBoxSizeMode.Zoom, Left = 8, Top = top,
                Size = bmp.Size,
            };
            Controls.Add(box);
            _pages.Add(box);
            top += bmp.Height + 10;
        }
        ResumeLayout();
    }

    private static List<Bitmap> RenderAll(byte[] bytes, uint width)
    {
        var result = new List<Bitmap>();
        var doc = LoadDoc(bytes);
        if (doc is null) return result;

        // With the cap, a 100-page file shows pages 0 to 24. A page that fails to render is
        // skipped, so the pages after it move up.
        var count = Math.Min(doc.PageCount, MaxPreviewPages);
        for (uint index = 0; index < count; index++)
        {
            // Each page is disposed once its bitmap has been produced.
            using var page = doc.GetPage(index);
            var bmp = RenderPage(page, width);
            if (bmp is not null) result.Add(bmp);
        }
        return result;
    }

    private static PdfDocument? LoadDoc(byte[] bytes)
    {
        try
        {
            // PdfDocument loads from a random-access stream, so the bytes are written into an
            // in-memory one. DetachStream keeps the writer from owning that stream, and Seek(0)
            // rewinds it before loading.
            var ms = new InMemoryRandomAccessStream();
            var writer = new DataWriter(ms);
            writer.WriteBytes(bytes);
            writer.StoreAsync().AsTask().GetAwaiter().GetResult();
            writer.FlushAsync().AsTask().GetAwaiter().GetResult();
            writer.DetachStream();
            ms.Seek(0);
            return PdfDocument.LoadFromStreamAsync(ms).AsTask().GetAwaiter().GetResult();
        }
        catch { return null; }
    }

    private static Bitmap? RenderPage(PdfPage page, uint width)
    {
        try
        {
            var stream = new InMemoryRandomAccessStream();
            // Only the width is set, so the renderer picks the height to keep the page's
            // proportions.
            var options = new PdfPageRenderOptions { DestinationWidth = width };
            page.RenderToStreamAsync(stream, options).AsTask().GetAwaiter().GetResult();

            // The encoded image is copied out through a DataReader into a byte array, which
            // System.Drawing then decodes from a MemoryStream.
            uint size = (uint)stream.Size;
            var reader = new DataReader(stream.GetInputStreamAt(0));
            reader.LoadAsync(size).AsTask().GetAwaiter().GetResult();
            var bytes = new byte[size];
            reader.ReadBytes(bytes);
            return new Bitmap(new MemoryStream(bytes));
        }
        catch { return null; }
    }
}

// ---------------- COM interfaces ----------------

[ComImport, Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandlerVisuals
{
    void SetBackgroundColor(uint color);
    void SetFont(nint plf);
    void SetTextColor(uint color);
}

[ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithStream
{
    void Initialize(IStream pstream, uint grfMode);
}

[ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPreviewHandler
{
    void SetWindow(nint hwnd, ref RECT prc);
    void SetRect(ref RECT prc);
    void DoPreview();
    void Unload();
    void SetFocus();
    void QueryFocus(out nint phwnd);
    /// <summary>
    /// PreserveSig returns the uint as the HRESULT instead of turning it into an exception, so
    /// S_FALSE reaches the host.
    /// </summary>
    [PreserveSig] uint TranslateAccelerator(ref MSG pmsg);
}

[ComImport, Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IObjectWithSite
{
    void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
    void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
}

[ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleWindow
{
    void GetWindow(out nint phwnd);
    void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
}

/// <summary>
/// These fields are edge coordinates, not a size, so width and height are the differences between
/// opposite edges.
/// </summary>
public struct RECT { public int left, top, right, bottom; }
public struct MSG { public nint hwnd; public uint message; public nint wParam; public nint lParam; public uint time; public int pt_x; public int pt_y; }
