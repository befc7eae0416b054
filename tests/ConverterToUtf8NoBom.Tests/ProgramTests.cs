/*
 * Runs the built converter as a separate dotnet process and checks its effect on files it finds in
 * its working directory. Each test writes files with known bytes and an old timestamp, calls Run,
 * then compares file bytes, last write times and the text the program printed. xUnit creates a new
 * instance for each test, so each test gets its own temporary folder, which Dispose removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Starts the built program as its users do, in a temporary folder of .xml files written here.

namespace ConverterToUtf8NoBom.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// These letters encode above 0x7F, and some of them (ą, ś, ź) take different bytes in
        /// windows-1250 and ISO-8859-2, so the same text yields distinguishable byte sequences.
        /// </summary>
        private const string PolishText = "<a>Zażółć gęślą jaźń</a>";
        /// <summary>
        /// A fixed past timestamp makes any date change by the program visible. It is local time,
        /// matching what GetLastWriteTime returns.
        /// </summary>
        private static readonly DateTime OldDate = new DateTime(2020, 1, 2, 3, 4, 5);
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        static ProgramTests()
        {
            // On .NET Core, GetEncoding("windows-1250") and GetEncoding("iso-8859-2") throw unless
            // this provider is registered first. The static constructor runs before any test uses
            // them.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public void Dispose()
        {
            // Recursive, so the files the program rewrote are removed too.
            Directory.Delete(folder, true);
        }

        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            // Both times are set, so the asserts on last write time catch a program that rewrites
            // a file without restoring its date.
            File.SetCreationTime(path, OldDate);
            File.SetLastWriteTime(path, OldDate);
            return path;
        }

        private string Run()
        {
            string program = Path.Combine(AppContext.BaseDirectory, "ConverterToUtf8NoBom.dll");
            // The quotes keep a path containing spaces as a single argument.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + program + "\"");
            // The program is expected to scan its current directory, which is why reported paths
            // look like ./broken.xml.
            start.WorkingDirectory = folder;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            using (Process process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails every test, including the one where a single file cannot
                // be converted.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void ConvertsWindows1250AndIso88592ToUtf8WithoutBomKeepingTheDate()
        {
            string win = Write("win.xml", Encoding.GetEncoding("windows-1250").GetBytes(PolishText));
            string iso = Write("iso.xml", Encoding.GetEncoding("iso-8859-2").GetBytes(PolishText));
            // The encoding declaration is expected to be rewritten to UTF-8 along with the body.
            string declared = Write("declared.xml", Encoding.GetEncoding("windows-1250").GetBytes(
                "<?xml version=\"1.0\" encoding=\"windows-1250\"?>" + PolishText));

            Run();

            Assert.Equal(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + PolishText),
                File.ReadAllBytes(declared));

            foreach (string path in new[] { win, iso })
            {
                Assert.Equal(Encoding.UTF8.GetBytes(PolishText), File.ReadAllBytes(path));
                Assert.Equal(OldDate, File.GetLastWriteTime(path));
            }
        }

        [Fact]
        public void LeavesUtf8AndAsciiFilesUntouched()
        {
            // £ (0xC2 0xA3) ends in a byte that both code pages share, after the Polish letters.
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(PolishText + "£");
            byte[] asciiBytes = Encoding.ASCII.GetBytes("<a>Zazolc</a>");
            string utf8 = Write("utf8.xml", utf8Bytes);
            string ascii = Write("ascii.xml", asciiBytes);

            string output = Run();

            Assert.Contains("Plik prawdopodbnie jest już w UTF-8, wychodzenie...", output);
            Assert.Equal(utf8Bytes, File.ReadAllBytes(utf8));
            Assert.Equal(asciiBytes, File.ReadAllBytes(ascii));
            Assert.Equal(OldDate, File.GetLastWriteTime(utf8));
            Assert.Equal(OldDate, File.GetLastWriteTime(ascii));
        }

        [Fact]
        public void ReportsAFileThatFailsAndConvertsTheRest()
        {
            // This link's target does not exist, so reading it fails. The program must report that
            // file and continue with the rest.
            File.CreateSymbolicLink(Path.Combine(folder, "broken.xml"), "nowhere");
            string win = Write("win.xml", Encoding.GetEncoding("windows-1250").GetBytes(PolishText));

            string output = Run();

            Assert.Contains("Problem z konwersją ./broken.xml.", output);
            // The final message must still be printed last after the failure.
            Assert.EndsWith("Koniec." + Environment.NewLine, output);
            Assert.Equal(Encoding.UTF8.GetBytes(PolishText), File.ReadAllBytes(win));
        }

        [Fact]
        public void DetectionRules()
        {
            Encoding win1250 = Encoding.GetEncoding("windows-1250");
            // Only letters common to both code pages: read as ISO-8859-2.
            Write("common.xml", win1250.GetBytes("<a>żółć</a>"));
            // An ISO-only byte (ą, 0xB1) and then a 1250-only byte (ś, 0x9C): the last one decides.
            byte[] mixed = new byte[] { 0x3C, 0x61, 0x3E, 0xB1, 0x9C, 0x3C, 0x2F, 0x61, 0x3E };
            string mixedPath = Write("mixed.xml", mixed);
            byte[] text = win1250.GetBytes(PolishText);
            string notXml = Write("win.txt", text);

            string output = Run();

            // Bytes that mean the same in both code pages must be reported with ISO-8859-2's
            // encoding name.
            Assert.Contains("Konwertuje ./common.xml..." + Environment.NewLine + "Kodowanie: "
                + Encoding.GetEncoding("iso-8859-2").EncodingName, output);
            // The expected result decodes the bytes as windows-1250, because 0x9C comes after
            // 0xB1.
            Assert.Equal(Encoding.UTF8.GetBytes(win1250.GetString(mixed)), File.ReadAllBytes(mixedPath));
            // The .txt file stays byte-for-byte unchanged, because only .xml files are converted.
            Assert.Equal(text, File.ReadAllBytes(notXml));
        }
    }
}
