/*
 * Tests PdfPreviewHandler with a WinForms form as the host window, feeding it PDFs built in memory
 * through StreamAdapter. xUnit makes a new instance per test, so each test gets its own handler
 * and form. Preview makes the calls in Explorer's order and returns the control the handler
 * created, found through GetWindow. The cases cover page layout and the page limit, error
 * messages, placement, background colour, window and focus queries, unloading, and COM
 * registration.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using RenneLia.Example;
using Xunit;

namespace RenneLia.Tests;

public sealed class PdfPreviewHandlerTests : IDisposable
{
    private readonly Form _host = new();
    private readonly PdfPreviewHandler _handler = new();

    public void Dispose()
    {
        // Some tests have already unloaded, so this second Unload must be harmless, as
        // UnloadDisposesTheControlOnce also checks.
        _handler.Unload();
        _host.Dispose();
    }

    // A minimal valid PDF of blank pages, with its cross-reference table.
    private static byte[] Pdf(int pages)
    {
        // Objects 1 and 2 are the catalog and page tree, so pages take numbers 3 onward: 3 pages
        // give "3 0 R 4 0 R 5 0 R".
        var kids = string.Join(" ", Enumerable.Range(3, pages).Select(n => $"{n} 0 R"));
        var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{kids}] /Count {pages} >>" }
            .Concat(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] >>", pages)).ToList();
        var pdf = new StringBuilder("%PDF-1.4\n");
        // Each offset is taken before its object is appended; ASCII makes characters and bytes the
        // same count.
        var offsets = objects.Select((body, i) => { int at = pdf.Length; pdf.Append($"{i + 1} 0 obj\n{body}\nendobj\n"); return at; }).ToList();
        int xref = pdf.Length;
        // The table has one entry per object plus entry 0, the free-list head with generation
        // 65535; each entry is 20 bytes, as the format requires.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(at => pdf.Append($"{at:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private void SetWindow(int left, int top, int right, int bottom)
    {
        var rect = new RECT { left = left, top = top, right = right, bottom = bottom };
        _handler.SetWindow(_host.Handle, ref rect);
    }

    private Control Preview(Stream file)
    {
        _handler.Initialize(new StreamAdapter(file), 0);
        SetWindow(0, 0, 600, 400);
        _handler.DoPreview();
        _handler.GetWindow(out var hwnd);
        // FromHandle finds the control because the handler runs in this process.
        return Control.FromHandle(hwnd);
    }

    /// <summary>
    /// Single expects exactly one Label carrying the message.
    /// </summary>
    private static string Message(Control control) => control.Controls.OfType<Label>().Single().Text;

    [Fact]
    public void PagesAreStackedAtTheFitWidth()
    {
        var control = Preview(new MemoryStream(Pdf(3)));
        var pages = control.Controls.OfType<PictureBox>().ToList();
        Assert.Equal(3, pages.Count);
        int top = 8;
        foreach (var page in pages)
        {
            // A 600-wide window gives the window width less the scroll bar and 16, but at least
            // 200; pages start 8 from the top and sit 10 apart.
            Assert.Equal(Math.Max(200, 600 - SystemInformation.VerticalScrollBarWidth - 16), page.Image.Width);
            Assert.Equal(top, page.Top);
            top += page.Height + 10;
        }
    }

    [Fact]
    public void AtMostTwentyFivePagesAreShown() =>
        Assert.Equal(25, Preview(new MemoryStream(Pdf(26))).Controls.OfType<PictureBox>().Count());

    [Fact]
    public void BytesThatAreNoPdfGiveAMessage() =>
        Assert.Equal("Couldn't read this PDF.", Message(Preview(new MemoryStream(Encoding.ASCII.GetBytes("no PDF")))));

    [Fact]
    public void AStreamThatThrowsGivesItsMessage()
    {
        var closed = new MemoryStream(Pdf(1));
        closed.Dispose();
        // The expected text is taken from the disposed stream itself, so it matches whatever
        // message that stream gives.
        var error = Assert.Throws<ObjectDisposedException>(() => closed.Length);
        Assert.Equal("Couldn't preview this PDF.\n" + error.Message, Message(Preview(closed)));
    }

    [Fact]
    public void PreviewBeforeSetWindowTakesItsRectangle()
    {
        _handler.Initialize(new StreamAdapter(new MemoryStream(Pdf(1))), 0);
        _handler.DoPreview();
        // Right and bottom are edges, not sizes: (5, 6, 305, 406) is 300 by 400 at (5, 6).
        SetWindow(5, 6, 305, 406);
        _handler.GetWindow(out var hwnd);
        var control = Control.FromHandle(hwnd);
        Assert.Equal(new Rectangle(5, 6, 300, 400), control.Bounds);
        Assert.True(control.Visible);
    }

    [Fact]
    public void SetRectMovesAndResizes()
    {
        var control = Preview(new MemoryStream(Pdf(1)));
        var rect = new RECT { left = 10, top = 20, right = 210, bottom = 320 };
        _handler.SetRect(ref rect);
        // 210 − 10 = 200 wide, 320 − 20 = 300 high.
        Assert.Equal(new Rectangle(10, 20, 200, 300), control.Bounds);
    }

    [Fact]
    public void BackgroundColourReachesThisAndTheNextPreview()
    {
        var control = Preview(new MemoryStream(Pdf(1)));
        // COLORREF 0x00332211 is red 0x11, green 0x22, blue 0x33.
        _handler.SetBackgroundColor(0x00332211);
        Assert.Equal(Color.FromArgb(0x11, 0x22, 0x33), control.BackColor);
        // The colour must outlive the first preview and apply to the next one on the same handler.
        Assert.Equal(Color.FromArgb(0x11, 0x22, 0x33), Preview(new MemoryStream(Pdf(1))).BackColor);
    }

    [Fact]
    public void WindowAndFocusQueriesGiveTheControlWhileItLives()
    {
        _handler.GetWindow(out var before);
        Assert.Equal<nint>(0, before);
        var control = Preview(new MemoryStream(Pdf(1)));
        _handler.QueryFocus(out var focus);
        Assert.Equal<nint>(control.Handle, focus);
        _handler.Unload();
        _handler.GetWindow(out var after);
        _handler.QueryFocus(out focus);
        Assert.Equal<nint>(0, after);
        Assert.Equal<nint>(0, focus);
    }

    [Fact]
    public void UnloadDisposesTheControlOnce()
    {
        var control = Preview(new MemoryStream(Pdf(1)));
        _handler.Unload();
        Assert.True(control.IsDisposed);
        // The second Unload must not throw.
        _handler.Unload();
    }

    [Fact]
    public void RegistrationWritesAndRemovesExplorersEntries()
    {
        const string clsid = "{" + PdfPreviewHandler.Clsid + "}";
        // Finds the one static method, public or not, that carries the attribute.
        MethodInfo Marked<T>() => typeof(PdfPreviewHandler).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Single(method => method.IsDefined(typeof(T)));
        object? Value(RegistryKey root, string key, string? name) => root.OpenSubKey(key)?.GetValue(name);
        var shellEx = @".pdf\ShellEx\{8895b1c6-b41f-4c1c-a562-0d564250836f}";
        var handlers = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PreviewHandlers";

        // This writes the machine's real registry, so the test needs rights to change HKCR and
        // HKLM.
        Marked<ComRegisterFunctionAttribute>().Invoke(null, new object[] { typeof(PdfPreviewHandler) });
        Assert.Equal(clsid, Value(Registry.ClassesRoot, shellEx, null));
        Assert.Equal("{6d2b5079-2f0b-48dd-ab7f-97cec514d30b}", Value(Registry.ClassesRoot, @"CLSID\" + clsid, "AppID"));
        Assert.NotNull(Value(Registry.ClassesRoot, @"CLSID\" + clsid, "DisplayName"));
        // The name listed under PreviewHandlers must match the CLSID key's DisplayName.
        Assert.Equal(Value(Registry.ClassesRoot, @"CLSID\" + clsid, "DisplayName"), Value(Registry.LocalMachine, handlers, clsid));

        Marked<ComUnregisterFunctionAttribute>().Invoke(null, new object[] { typeof(PdfPreviewHandler) });
        Assert.Null(Value(Registry.ClassesRoot, shellEx, null));
        Assert.Null(Value(Registry.ClassesRoot, @"CLSID\" + clsid, "AppID"));
        Assert.Null(Value(Registry.LocalMachine, handlers, clsid));
    }
}
