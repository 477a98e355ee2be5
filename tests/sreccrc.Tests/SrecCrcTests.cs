/*
 * Tests the S-record CRC tool end to end by running the built program with an input file, a start
 * address, a size and an output path, then checking its console text and the file it writes. Each
 * test gets a fresh temporary directory, which Dispose removes. In the success cases the expected
 * output is the input text with CrcLine inserted just before the S7 record.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HSW0257_CS.Tests
{
    public class SrecCrcTests : IDisposable
    {
        private const string Header = "S00600004844521B\n";
        private const string Data = "S3090000100078563412D2\nS3090000100800000000DE\nS30900002000AABBCCDDC8\n";
        private const string Eof = "S70500001000EA\n";
        private const string CrcLine = "S3090000100C609B13428A\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test has its own directory and the
        /// fixed file names cannot collide.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sreccrc").FullName;

        private string Out => Path.Combine(dir, "out.srec");

        public void Dispose() => Directory.Delete(dir, true);

        private string Write(string srec)
        {
            // Every call writes the same name, so a second call in one test would overwrite the
            // first input.
            string path = Path.Combine(dir, "in.srec");
            File.WriteAllText(path, srec);
            return path;
        }

        // Runs the built program in a process of its own, as a user would: Main keeps static state.
        private static string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The dotnet host is given the path of the assembly that holds ProgRecord, so the
            // program under test runs from its build output.
            info.ArgumentList.Add(typeof(ProgRecord).Assembly.Location);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Both rows give the same range, once in hex and once in decimal, so the expected file is
        /// identical for both.
        /// </summary>
        [Theory]
        [InlineData("0x1000", "0x10")]
        [InlineData("4096", "16")]
        public void InsertsCrcRecordBeforeEofRecord(string start, string size)
        {
            string output = Run(Write(Header + Data + Eof), start, size, Out);

            Assert.Contains("CONVERSION COMPLETE", output);
            Assert.Equal(Header + Data + CrcLine + Eof, File.ReadAllText(Out));
        }

        [Theory]
        [InlineData("S0030000FC\n", Data, "")] // header with no name
        [InlineData(Header, "S3090000100078563412D2\nS3110000100800000000AABBCCDD112233441E\n", "")] // record running past the range: only its part inside is used
        [InlineData(Header, Data, "\n")] // blank line after the S7 record
        public void ConvertsUnusualFiles(string header, string data, string tail)
        {
            Run(Write(header + data + Eof + tail), "0x1000", "0x10", Out);

            Assert.Equal(header + data + CrcLine + Eof + tail, File.ReadAllText(Out));
        }

        [Fact]
        public void RefusesBadCommandLine()
        {
            // The first call passes no arguments at all; none of the three refusals may create the
            // output file.
            Assert.Contains("INVALID Inputs\n\nUsage:", Run());
            Assert.Contains("INVALID Source File\n\nUsage:", Run(Path.Combine(dir, "none.srec"), "0x1000", "0x10", Out));
            Assert.Contains("Usage:", Run(Write(Header + Data + Eof), "0x1000", "0x10", Out, "extra"));
            Assert.False(File.Exists(Out));
        }

        [Fact]
        public void RefusesFileWithoutEofRecord()
        {
            string output = Run(Write(Header + Data), "0x1000", "0x10", Out);

            Assert.Contains("ERROR: FILE FORMAT ERROR", output);
            Assert.DoesNotContain("CONVERSION COMPLETE", output);
        }

        [Theory]
        [InlineData("S3090000100078563412D3")] // checksum wrong
        [InlineData("S30A0000100078563412D1")] // count wrong
        public void ReportsBadRecordAndStillUsesIt(string record)
        {
            // Only the first data record is swapped, yet the expected CRC line stays the same, so
            // the program still uses the data of a record it reports with Err.
            string output = Run(Write(Header + Data.Replace("S3090000100078563412D2", record) + Eof), "0x1000", "0x10", Out);

            Assert.Contains("\nErr\n", output);
            Assert.Contains("CONVERSION COMPLETE", output);
            Assert.Contains(CrcLine, File.ReadAllText(Out));
        }
    }
}
