// Stand-in for the WinRT types of Windows.winmd that the preview handler calls (Windows has them
// built in). Pages are rendered by Debian's poppler-utils, reading the PDF from standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : MemoryStream
    {
        public ulong Size => (ulong)Length;
        public void Seek(ulong position) => Position = (long)position;
        public Stream GetInputStreamAt(ulong position) =>
            new MemoryStream(GetBuffer(), (int)position, (int)Length - (int)position, false);
    }

    public sealed class DataWriter
    {
        private Stream? _stream;
        private readonly MemoryStream _pending = new();

        public DataWriter(Stream stream) => _stream = stream;

        public void WriteBytes(byte[] value) => _pending.Write(value, 0, value.Length);

        // Written bytes reach the stream only here, as in WinRT.
        public Task<uint> StoreAsync()
        {
            var stored = (uint)_pending.Length;
            _pending.WriteTo(_stream!);
            _pending.SetLength(0);
            return Task.FromResult(stored);
        }

        public Task<bool> FlushAsync()
        {
            _stream!.Flush();
            return Task.FromResult(true);
        }

        public Stream? DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }
    }

    public sealed class DataReader
    {
        private readonly Stream _input;
        private readonly List<byte> _loaded = new();

        public DataReader(Stream input) => _input = input;

        public Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            int got = 0, read;
            while (got < buffer.Length && (read = _input.Read(buffer, got, buffer.Length - got)) > 0) got += read;
            _loaded.AddRange(buffer.Take(got));
            return Task.FromResult((uint)got);
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > _loaded.Count) throw new InvalidOperationException("Fewer bytes are loaded than asked for.");
            _loaded.CopyTo(0, value, 0, value.Length);
            _loaded.RemoveRange(0, value.Length);
        }
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private readonly byte[] _pdf;

        private PdfDocument(byte[] pdf, uint pageCount) { _pdf = pdf; PageCount = pageCount; }

        public uint PageCount { get; }

        // Reads from the stream's position to its end; a file pdfinfo can't read makes the load fail.
        public static Task<PdfDocument> LoadFromStreamAsync(Stream stream) => Task.Run(() =>
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            var pdf = copy.ToArray();
            var info = System.Text.Encoding.UTF8.GetString(Poppler.Run("pdfinfo", "-", pdf));
            var pages = info.Split('\n').First(line => line.StartsWith("Pages:")).Substring(6).Trim();
            return new PdfDocument(pdf, uint.Parse(pages));
        });

        public PdfPage GetPage(uint index) => new(_pdf, index + 1);
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly byte[] _pdf;
        private readonly uint _number;

        internal PdfPage(byte[] pdf, uint number) { _pdf = pdf; _number = number; }

        // Renders at the asked width, the height by the page's aspect ratio, as a 32-bit ARGB PNG
        // (pdftoppm writes RGB, which libgdiplus draws as nothing).
        public Task RenderToStreamAsync(Stream output, PdfPageRenderOptions options) => Task.Run(() =>
        {
            var args = $"-png -singlefile -f {_number} -l {_number} -scale-to-x {options.DestinationWidth} -scale-to-y -1 -";
            using var page = new Bitmap(new MemoryStream(Poppler.Run("pdftoppm", args, _pdf)));
            using var argb = new Bitmap(page.Width, page.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(argb)) graphics.DrawImage(page, 0, 0, page.Width, page.Height);
            argb.Save(output, ImageFormat.Png);
        });

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    internal static class Poppler
    {
        // Runs a poppler-utils tool on the PDF given on standard input and returns its standard output.
        public static byte[] Run(string tool, string args, byte[] pdf)
        {
            var start = new ProcessStartInfo(tool, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            var output = new MemoryStream();
            var copying = process.StandardOutput.BaseStream.CopyToAsync(output);
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.BaseStream.Write(pdf, 0, pdf.Length);
            process.StandardInput.Close();
            copying.Wait();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidDataException($"{tool}: {errors.Result.Trim()}");
            return output.ToArray();
        }
    }
}

namespace System
{
    // WinRT's async results are Tasks here; AsTask hands them back.
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this Task task) => task;
        public static Task<T> AsTask<T>(this Task<T> task) => task;
    }
}
