// Stand-in for the paid PDF component's PDF-to-image converter. It hands the work to Debian's
// poppler-utils: pdfinfo counts the pages, pdftoppm renders one page as PNG.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Syncfusion.PdfToImageConverter
{
    public class PdfToImageConverter : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");

        public PdfToImageConverter(Stream pdf)
        {
            using (var output = File.Create(_file))
                pdf.CopyTo(output);
            try
            {
                var info = System.Text.Encoding.UTF8.GetString(Run("pdfinfo", $"\"{_file}\"").ToArray());
                PageCount = int.Parse(Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value);
            }
            catch
            {
                File.Delete(_file);
                throw;
            }
        }

        public int PageCount { get; }

        /// <summary>
        /// keepTransparency is ignored in this stub, unlike Syncfusion, which keeps the page
        /// background transparent when it is true.
        /// </summary>
        public Stream Convert(int pageIndex, float dpiX, float dpiY, bool keepTransparency, bool isSkipAnnotations)
        {
            var page = pageIndex + 1;
            var args = string.Format(CultureInfo.InvariantCulture, "-png -rx {0} -ry {1} -f {2} -l {2} -singlefile", dpiX, dpiY, page);
            if (isSkipAnnotations)
                args += " -hide-annotations";
            var png = Run("pdftoppm", $"{args} \"{_file}\"");
            png.Position = 0;
            return png;
        }

        public void Dispose()
        {
            File.Delete(_file);
        }

        private static MemoryStream Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{program} failed ({process.ExitCode}): {error.Result.Trim()}");
                return output;
            }
        }
    }
}
