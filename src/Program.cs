/*
 * Converts every .xml file in the working directory, not its subdirectories, from a guessed
 * single-byte encoding to UTF-8 without a BOM, in place. DetectEncoding scans the raw bytes and
 * ChooseEncoding turns the scan flags into an encoding, or null to skip the file. ReadFileAsUtf8
 * decodes the file with that encoding. Main then rewrites the file and sets both its creation and
 * last-write times to the original creation time.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

// Konwerter z plików .xml w cp-1250 lub iso-8859-2 
// na utf-8 (bez BOM)
// Program w wyniku działania przekonwertuje pliki w cp-1250 na utf-8, 
// bez BOM i pozostanie daty utworzenia pliku.

namespace ConverterToUtf8NoBom
{
    internal class Program
    {
        /// <summary>
        /// A byte from this list, when it does not follow a byte from Utf8PreviousBytes, marks the
        /// file as iso-8859-2.
        /// </summary>
        private static readonly List<byte> IsoBytes = new List<byte> { 0xA1, 0xA6, 0xAC, 0xB1, 0xB6, 0xBC };
        /// <summary>
        /// A byte from this list, under the same condition, marks the file as windows-1250.
        /// </summary>
        private static readonly List<byte> Win1250Bytes = new List<byte> { 0xA5, 0x8C, 0x8F, 0xB9, 0x9C, 0x9F };
        /// <summary>
        /// A byte from the three lists above that directly follows one of these bytes is read as
        /// part of a UTF-8 sequence.
        /// </summary>
        private static readonly List<byte> Utf8PreviousBytes = new List<byte> { 0xC3, 0xC4, 0xC5 };
        /// <summary>
        /// Bytes seen in files of both encodings; they only decide the encoding when no byte from
        /// IsoBytes or Win1250Bytes was found.
        /// </summary>
        private static readonly List<byte> CommonBetweenIsoAndWin1250 = new List<byte> { 0xC6, 0xCA, 0xA3, 0xD1, 0xD3, 0xAF, 0xE6, 0xEA, 0xB3, 0xF1, 0xF3, 0xBF };

        private static int Main()
        {
            // Required before Encoding.GetEncoding can return iso-8859-2 or windows-1250 on .NET
            // Core and later.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            UTF8Encoding utf8NoBom = new UTF8Encoding(false);

            foreach (string xmlFile in Directory.GetFiles(".", "*.xml"))
            {
                try
                {
                    Console.WriteLine("Konwertuje " + xmlFile + "...");
                    string convertedContent = ReadFileAsUtf8(xmlFile, out DateTime createDateTime);
                    // A null result means the file was judged to be UTF-8 already or to hold none
                    // of the listed bytes, so it is left untouched, and the placeholder time from
                    // ReadFileAsUtf8 is never used.
                    if (!string.IsNullOrEmpty(convertedContent))
                    {
                        using (StreamWriter writerStream = new StreamWriter(xmlFile, false, utf8NoBom))
                        {
                            // The XML declaration's encoding, if any, is set to the one written.
                            writerStream.Write(Regex.Replace(convertedContent, "^(<\\?xml\\s[^>]*\\sencoding\\s*=\\s*[\"'])[^\"']*", "${1}UTF-8"));
                        }

                        // Rewriting the file changes its timestamps, so both are reset to the
                        // creation time captured before the write.
                        File.SetCreationTime(xmlFile, createDateTime);
                        File.SetLastWriteTime(xmlFile, createDateTime);
                    }
                }
                catch
                {
                    Console.WriteLine("Problem z konwersją " + xmlFile + ".");
                }
            }
            
            Console.WriteLine("Koniec.");
            return 0;
        }

        /// <summary>
        /// Returns null when DetectEncoding finds no encoding; otherwise returns the file's text
        /// decoded with the detected encoding.
        /// </summary>
        public static string ReadFileAsUtf8(string fileName, out DateTime createDateTime)
        {
            Encoding encoding = DetectEncoding(fileName);
            if (encoding == null)
            {
                Console.WriteLine("Plik prawdopodbnie jest już w UTF-8, wychodzenie...");
                createDateTime = DateTime.Now;
                return null;
            }

            Console.WriteLine("Kodowanie: " + encoding.EncodingName);
            string content;
            using (StreamReader reader = new StreamReader(fileName, encoding))
            {
                content = reader.ReadToEnd();
            }

            createDateTime = File.GetCreationTime(fileName);

            // The text is encoded back with the same encoding, converted to UTF-8, and decoded
            // again.
            byte[] bytes = encoding.GetBytes(content);
            byte[] utf8Bytes = Encoding.Convert(encoding, Encoding.UTF8, bytes);

            return Encoding.UTF8.GetString(utf8Bytes);
        }

        /// <summary>
        /// Scans every byte and keeps the previous one. For example, 0xC5 followed by 0x9C sets
        /// detectedUtf8, while 0x41 followed by 0x9C selects windows-1250.
        /// </summary>
        private static Encoding DetectEncoding(string fileName)
        {
            byte prev = 0;

            bool detectedUtf8 = false;
            Encoding encoding = null;
            byte[] textBytes = File.ReadAllBytes(fileName);

            bool foundAnyIso = false;
            bool foundAnyWin = false;
            bool foundCommon = false;
            foreach (byte currentByte in textBytes)
            {
                if (IsoBytes.Contains(currentByte))
                {
                    if (Utf8PreviousBytes.Contains(prev))
                    {
                        detectedUtf8 = true;
                    }
                    else if (!detectedUtf8)
                    {
                        foundAnyIso = true;
                        // When bytes of both kinds appear, the last matching byte decides which
                        // encoding is kept.
                        encoding = Encoding.GetEncoding("iso-8859-2");
                    }
                }
                else if (Win1250Bytes.Contains(currentByte) && !detectedUtf8)
                {
                    if (Utf8PreviousBytes.Contains(prev))
                    {
                        detectedUtf8 = true;
                    }
                    else if (!detectedUtf8)
                    {
                        foundAnyWin = true;
                        encoding = Encoding.GetEncoding("windows-1250");
                    }
                }
                else if (CommonBetweenIsoAndWin1250.Contains(currentByte))
                {
                    if (Utf8PreviousBytes.Contains(prev))
                    {
                        detectedUtf8 = true;
                    }
                    else
                    {
                        // A common byte without a lead byte, such as a UTF-8 continuation byte of
                        // another letter, keeps an earlier UTF-8 verdict.
                        foundCommon = true;
                    }
                }

                prev = currentByte;
            }
            
            return ChooseEncoding(encoding, detectedUtf8, foundAnyIso, foundAnyWin, foundCommon);
        }

        /// <summary>
        /// Order of checks: a UTF-8 verdict skips the file, common bytes alone give iso-8859-2, and
        /// a file with no listed bytes, such as plain ASCII, is skipped.
        /// </summary>
        private static Encoding ChooseEncoding(Encoding encoding, bool detectedUtf8, bool foundAnyIso, bool foundAnyWin, bool foundCommon)
        {
            if (detectedUtf8)
            {
                return null;
            }
            else if (foundAnyIso == false && foundAnyWin == false && foundCommon)
            {
                return Encoding.GetEncoding("iso-8859-2");
            }
            else if (foundAnyIso == false && foundAnyWin == false)
            {
                return null;
            }


            // Either flag being set means encoding was already assigned, so the fallback is only a
            // default.
            return encoding ?? Encoding.GetEncoding("iso-8859-2");
        }
    }
}
