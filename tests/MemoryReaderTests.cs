/*
 * Runs ZenriVikMemoryReader.exe against Linux processes and checks its JSON report. The tests
 * cover what it finds in a child's memory, how it handles an unreadable page, its errors for bad
 * options, and how it reads a needle file. Needles writes lines of "id<TAB>base64" to a fresh
 * folder, and Base64 encodes a text's ASCII bytes. Report and FirstProcess turn the report into
 * the nested dictionaries and arrays that the tests index into.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ZenriVik.Tests
{
    public class MemoryReaderTests
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static Dictionary<string, object> Report(string text)
        {
            // JavaScriptSerializer returns objects as Dictionary<string, object> and arrays as
            // object[], which are the types the tests cast to.
            return (Dictionary<string, object>)Json.DeserializeObject(text);
        }

        private static Dictionary<string, object> FirstProcess(Dictionary<string, object> report)
        {
            return (Dictionary<string, object>)((object[])report["processes"])[0];
        }

        private static string Needles(string text)
        {
            string path = Path.Combine(Programs.NewFolder(), "needles.txt");
            File.WriteAllText(path, text);
            return path;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
        }

        [Fact]
        public void ScanFindsTheMarkerInTheChildsMemory()
        {
            // Ten hex digits from a fresh GUID make the needle unique to this run.
            string marker = "ZenriVikMarker" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var info = new ProcessStartInfo("sleep", "60") { UseShellExecute = false };
            // The marker goes into the child's environment, which lies in the child's own memory
            // while sleep runs.
            info.EnvironmentVariables["ZENRIVIK_TEST_MARKER"] = marker;
            using (Process child = Process.Start(info))
            {
                try
                {
                    string needles = Needles("marker\t" + Base64(marker) + "\n");
                    Result run = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + needles + " --pids " + child.Id);
                    Assert.Equal(0, run.Code);
                    var process = FirstProcess(Report(run.Out));
                    Assert.Equal(child.Id, process["pid"]);
                    Assert.Equal(true, process["opened"]);
                    Assert.True((int)process["regions"] > 0);
                    Assert.True(Convert.ToInt64(process["bytesScanned"]) > 0);
                    Dictionary<string, object> hit = null;
                    foreach (Dictionary<string, object> entry in (object[])process["hits"])
                        if ((string)entry["id"] == "marker" && (string)entry["region"] == "private") hit = entry;
                    Assert.NotNull(hit);
                    // Addresses come as hex text with a 0x prefix; e.g. "0x7F00" parses to 32512
                    // once the prefix is dropped.
                    long address = Convert.ToInt64(((string)((object[])hit["addresses"])[0]).Substring(2), 16);
                    byte[] held = new byte[marker.Length];
                    // Reading the child's memory at that address confirms that the reported
                    // address holds the marker's bytes, not merely that a match was found.
                    using (var memory = new FileStream("/proc/" + child.Id + "/mem", FileMode.Open, FileAccess.Read))
                    {
                        memory.Seek(address, SeekOrigin.Begin);
                        Assert.Equal(held.Length, memory.Read(held, 0, held.Length));
                    }
                    Assert.Equal(marker, Encoding.ASCII.GetString(held));

                    string outFile = Path.Combine(Programs.NewFolder(), "report.json");
                    Result saved = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + needles + " --pids " + child.Id + " --out " + outFile);
                    Assert.Equal(0, saved.Code);
                    // With --out, nothing is written to standard output, and the file's first hit
                    // address must match the one read above.
                    Assert.Equal("", saved.Out);
                    Assert.Equal(address.ToString("X"), ((string)((object[])((Dictionary<string, object>)((object[])FirstProcess(Report(File.ReadAllText(outFile)))["hits"])[0])["addresses"])[0]).Substring(2));
                }
                finally
                {
                    // Kill runs in finally, so the 60 s sleep does not outlive a failed assert.
                    child.Kill();
                }
            }
        }

        [Fact]
        public void BytesBeforeAnUnreadablePageAreNotJoinedToTheNextRegion()
        {
            // Three pages: the first ends with "ZRVK", the second cannot be read, the third starts with "SPLT".
            string script = Path.Combine(Programs.NewFolder(), "gap.py");
            // Protection 0 from mprotect makes the middle page unreadable. The flushed print lets
            // the test read the base address at once, and reading stdin keeps the script alive
            // until it is killed.
            File.WriteAllText(script, "import ctypes, mmap, sys\nm = mmap.mmap(-1, 3 * 4096)\nm[4092:4096] = b'ZRVK'\nm[8192:8196] = b'SPLT'\n"
                + "base = ctypes.addressof(ctypes.c_char.from_buffer(m))\nctypes.CDLL(None).mprotect(ctypes.c_void_p(base + 4096), 4096, 0)\n"
                + "print(base, flush=True)\nsys.stdin.read()\n");
            var info = new ProcessStartInfo("python3", script) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process child = Process.Start(info))
            {
                try
                {
                    // The third page starts 8192 bytes past the base; e.g. a base of
                    // 0x7F0000000000 gives 0x7F0000002000.
                    long third = long.Parse(child.StandardOutput.ReadLine()) + 8192;
                    // split could match only if the bytes on either side of the unreadable page
                    // were joined. start matches SPLT followed by the zero bytes of the fresh
                    // page.
                    string needles = Needles("split\t" + Base64("ZRVKSPLT") + "\nstart\t" + Base64("SPLT\0\0") + "\n");
                    Result run = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + needles + " --pids " + child.Id + " --max-hit-addresses 100");
                    Assert.Equal(0, run.Code);
                    var found = new List<string>();
                    foreach (Dictionary<string, object> entry in (object[])FirstProcess(Report(run.Out))["hits"])
                        foreach (string address in (object[])entry["addresses"]) found.Add(entry["id"] + "@" + address);
                    Assert.Contains("start@0x" + third.ToString("X"), found);
                    Assert.DoesNotContain(found, hit => hit.StartsWith("split@", StringComparison.Ordinal));
                }
                finally
                {
                    child.Kill();
                }
            }
        }

        [Fact]
        public void MissingOptionsGiveAJsonErrorAndExit2()
        {
            Result noNeedles = Programs.Run("ZenriVikMemoryReader.exe", "--pids 1");
            Assert.Equal(2, noNeedles.Code);
            // A missing option gives exit 2 with the message in the error field. A needle file
            // that cannot be read gives exit 1 with the exception's type name in that field.
            Assert.Equal("--needles is required", Report(noNeedles.Out)["error"]);
            Result noPids = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + Needles(""));
            Assert.Equal(2, noPids.Code);
            Assert.Equal("--pids is required", Report(noPids.Out)["error"]);
            Result unreadable = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + Path.Combine(Programs.NewFolder(), "missing.txt") + " --pids 1");
            Assert.Equal(1, unreadable.Code);
            Assert.Contains("FileNotFoundException", (string)Report(unreadable.Out)["error"]);
        }

        [Fact]
        public void APidThatIsNotRunningIsReportedNotOpened()
        {
            // A pid that is not running still produces a process entry, marked as not opened and
            // carrying the OpenProcess failure in its note; the exit code is not checked here.
            Result run = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + Needles("") + " --pids 999999999");
            var process = FirstProcess(Report(run.Out));
            Assert.Equal(false, process["opened"]);
            Assert.Contains("OpenProcess a eșuat (cod 87)", (string)process["note"]);
        }

        [Fact]
        public void NeedleFileRulesShowInTheNeedleCount()
        {
            // Only four, six and wide add to the count. short is well formed but has three bytes,
            // one fewer than four; the comment, blank, bad base64 and space-separated lines add
            // nothing.
            string needles = Needles(
                "# comment\t" + Base64("ignored") + "\n"
                + "\n"
                + "short\t" + Base64("abc") + "\n"
                + "bad\t!!!notbase64\n"
                + "notab " + Base64("abcdef") + "\n"
                + "four\t" + Base64("abcd") + "\n"
                + "six\t" + Base64("abcdef") + "\n"
                + "wide\t" + Base64("wxyz") + "\twide\n");
            // Scanning the test's own process with --max-bytes 0 reads no bytes and leaves a note
            // that the limit was reached.
            Result run = Programs.Run("ZenriVikMemoryReader.exe", "--needles " + needles + " --pids " + Process.GetCurrentProcess().Id + " --max-bytes 0");
            Assert.Equal(0, run.Code);
            var report = Report(run.Out);
            // four (ASCII only), six (ASCII and its UTF-16LE twin), wide (UTF-16LE only).
            Assert.Equal(4, report["needleCount"]);
            var process = FirstProcess(report);
            Assert.Equal(0, Convert.ToInt32(process["bytesScanned"]));
            Assert.Contains("Limita de 0 MB pe proces a fost atinsă", (string)process["note"]);
        }
    }
}
