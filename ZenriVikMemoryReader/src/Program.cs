/*
 * Scans the memory of each process whose id is given on the command line for a set of byte
 * patterns and prints or saves one JSON report. Run parses the options, LoadNeedles turns the
 * pattern file into ASCII and UTF-16LE needles, and Automaton.Build compiles them into one
 * matcher. ScanProcess walks each process's address space region by region, and ReadRegion reads
 * blocks of at most one CHUNK. It joins each block to the tail of the previous block so that
 * matches spanning a block boundary are still found. Matches accumulate in a HitTable per process,
 * and AppendProcess serialises that table once all scanning has ended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

// Cititor read-only de memorie remote pentru proiectul ZENRIVIK.
// Citeste exclusiv cu ReadProcessMemory din procesele primite in linia de
// comanda. Nu injecteaza cod, nu scrie in nicio memorie si nu
// suspenda niciun fir de executie.

internal static class Program
{
    /// <summary>
    /// OpenProcess asks for these two rights only, so a handle is granted for querying regions and
    /// reading bytes and for nothing else.
    /// </summary>
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint PROCESS_VM_READ = 0x0010;

    /// <summary>
    /// These are compared with the State, Type and Protect fields that VirtualQueryEx fills in;
    /// State and Type are compared for equality, and Protect is tested bit by bit.
    /// </summary>
    private const uint MEM_COMMIT = 0x1000;
    private const uint MEM_PRIVATE = 0x20000;
    private const uint MEM_IMAGE = 0x1000000;
    private const uint MEM_MAPPED = 0x40000;
    private const uint PAGE_NOACCESS = 0x01;
    private const uint PAGE_GUARD = 0x100;
    /// <summary>
    /// A region is scanned only when its Protect value shares at least one bit with this mask.
    /// </summary>
    private const uint READABLE = 0xEE;
    /// <summary>
    /// 1 &lt;&lt; 20 = 1048576 bytes, which is the largest single ReadProcessMemory call and also
    /// the chunkBytes value in the report.
    /// </summary>
    private const int CHUNK = 1 << 20;
    private const uint EXECUTABLE = 0xF0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int VirtualQueryEx(IntPtr process, IntPtr address, out MEMORY_BASIC_INFORMATION info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    /// <summary>
    /// Needles are indexed by their position in the list, and that index is the pattern id used by
    /// Automaton and HitTable. An ASCII needle and its wide twin share one Id but get different
    /// indexes.
    /// </summary>
    private sealed class Needle
    {
        public readonly string Id;
        public readonly byte[] Bytes;
        public readonly bool Wide;
        public Needle(string id, byte[] bytes, bool wide) { Id = id; Bytes = bytes; Wide = wide; }
    }

    // Multi-string Aho-Corasick: o singura trecere peste fiecare buffer
    // verifica simultan toate motivele.
    private sealed class Automaton
    {
        /// <summary>
        /// The trie uses node index 0 as the root; transitions, failure and outputs are parallel
        /// lists indexed by node, so they must always grow together.
        /// </summary>
        private readonly List<Dictionary<byte, int>> transitions = new List<Dictionary<byte, int>>();
        private readonly List<int> failure = new List<int>();
        private readonly List<List<int>> outputs = new List<List<int>>();
        private readonly List<Needle> needles = new List<Needle>();
        /// <summary>
        /// Starting at 1 keeps the overlap at zero when no needle was loaded.
        /// </summary>
        private int longest = 1;

        /// <summary>
        /// Creates only the root node; patterns are added through Build.
        /// </summary>
        private Automaton()
        {
            transitions.Add(new Dictionary<byte, int>());
            failure.Add(0);
            outputs.Add(new List<int>());
        }

        public int Longest { get { return longest; } }
        public List<Needle> Needles { get { return needles; } }

        /// <summary>
        /// Follows existing edges and adds one new node per unmatched byte. Two needles with
        /// identical bytes end on the same node, and that node then reports both ids.
        /// </summary>
        private void AddPattern(byte[] pattern, int patternId)
        {
            int node = 0;
            for (int i = 0; i < pattern.Length; i++)
            {
                byte symbol = pattern[i];
                Dictionary<byte, int> edges = transitions[node];
                int next;
                if (!edges.TryGetValue(symbol, out next))
                {
                    next = transitions.Count;
                    edges[symbol] = next;
                    transitions.Add(new Dictionary<byte, int>());
                    failure.Add(0);
                    outputs.Add(new List<int>());
                }
                node = next;
            }
            outputs[node].Add(patternId);
        }

        /// <summary>
        /// The failure links are computed once, after every pattern is in the trie, because a link
        /// can point into any branch.
        /// </summary>
        public static Automaton Build(List<Needle> needles)
        {
            Automaton automaton = new Automaton();
            for (int i = 0; i < needles.Count; i++)
            {
                automaton.needles.Add(needles[i]);
                automaton.AddPattern(needles[i].Bytes, i);
                if (needles[i].Bytes.Length > automaton.longest)
                    automaton.longest = needles[i].Bytes.Length;
            }
            automaton.ComputeFailure();
            return automaton;
        }

        /// <summary>
        /// Breadth-first order guarantees that a node's failure link, which always points to a
        /// shallower node, is already set before its children are processed.
        /// </summary>
        private void ComputeFailure()
        {
            Queue<int> queue = new Queue<int>();
            foreach (KeyValuePair<byte, int> edge in transitions[0])
            {
                failure[edge.Value] = 0;
                queue.Enqueue(edge.Value);
            }

            while (queue.Count > 0)
            {
                int node = queue.Dequeue();
                foreach (KeyValuePair<byte, int> edge in transitions[node])
                {
                    byte symbol = edge.Key;
                    int next = edge.Value;
                    int route = failure[node];
                    int candidate;
                    // Walks down the failure chain until some node has an edge for this byte, or
                    // the walk reaches the root.
                    while (route != 0 && !transitions[route].TryGetValue(symbol, out candidate))
                        route = failure[route];
                    if (transitions[route].TryGetValue(symbol, out candidate) && candidate != next)
                        failure[next] = candidate;
                    else
                        failure[next] = 0;
                    // Copies the outputs of the fallback node, so a node also reports every
                    // shorter pattern that is a suffix of its own path.
                    outputs[next].AddRange(outputs[failure[next]]);
                    queue.Enqueue(next);
                }
            }
        }

        /// <summary>
        /// The state is reset to the root on each call, so a match spanning two calls is found only
        /// if the caller puts the earlier bytes at the front of the buffer. Matches ending before
        /// index skip are dropped, because they were already reported on the previous call.
        /// </summary>
        public void Feed(byte[] buffer, int length, long baseAddress, string region, HitTable hits, int skip)
        {
            int state = 0;
            for (int i = 0; i < length; i++)
            {
                byte symbol = buffer[i];
                int candidate;
                while (state != 0 && !transitions[state].TryGetValue(symbol, out candidate))
                    state = failure[state];
                if (!transitions[state].TryGetValue(symbol, out candidate))
                    state = 0;
                else
                    state = candidate;

                List<int> matched = outputs[state];
                // A pattern that ends inside the leading skip bytes also ended inside the previous
                // window's tail, so recording it again would count it twice.
                if (matched.Count == 0 || i < skip)
                    continue;
                for (int m = 0; m < matched.Count; m++)
                {
                    int patternId = matched[m];
                    // The end index is turned into a start address; for example, a 4-byte match
                    // ending at i = 10 with baseAddress 0x1000 gives 0x1000 + 10 - 4 + 1 = 0x1007.
                    long address = baseAddress + i - needles[patternId].Bytes.Length + 1;
                    hits.Record(patternId, address, region);
                }
            }
        }
    }

    /// <summary>
    /// Any exception becomes a JSON error object on standard output and exit code 1; missing
    /// required options give exit code 2, and success gives 0.
    /// </summary>
    private static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception error) { WriteFatal(error.GetType().Name + ": " + error.Message); return 1; }
    }

    private static int Run(string[] args)
    {
        string needlesPath = Value(args, "--needles");
        string pidsArg = Value(args, "--pids");
        string outPath = Value(args, "--out");
        // The defaults are 256 MiB per process and 8 sample addresses per hit. An unparsable value
        // falls back to the default, while a zero or negative value is kept as it stands.
        long maxBytes = NumberValue(Value(args, "--max-bytes"), 256L * 1024 * 1024);
        int maxAddresses = (int)NumberValue(Value(args, "--max-hit-addresses"), 8);
        if (needlesPath == null) { WriteFatal("--needles is required"); return 2; }
        if (pidsArg == null) { WriteFatal("--pids is required"); return 2; }

        List<Needle> needles = LoadNeedles(needlesPath);
        Automaton automaton = Automaton.Build(needles);
        List<int> pids = ParsePids(pidsArg);
        StringBuilder json = new StringBuilder();
        // The whole report is built in memory and written only at the end, so a failure part way
        // through leaves just the fatal error object.
        json.Append("{\"reader\":\"zenrivik-memory-reader\",\"chunkBytes\":" + CHUNK);
        json.Append(",\"maxBytesPerProcess\":" + maxBytes.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"needleCount\":" + needles.Count.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"processes\":[");
        bool first = true;
        foreach (int pid in pids)
        {
            ProcessResult result = ScanProcess(pid, automaton, needles, maxBytes, maxAddresses);
            if (!first) json.Append(',');
            first = false;
            AppendProcess(json, result, needles);
        }
        json.Append("]}");
        string document = json.ToString();
        // UTF8Encoding(false) writes the file without a byte order mark; without --out the report
        // goes to standard output.
        if (outPath != null) File.WriteAllText(outPath, document, new UTF8Encoding(false));
        else Console.Out.Write(document);
        return 0;
    }

    /// <summary>
    /// Flags are matched case-insensitively and only the first occurrence counts; a flag given as
    /// the last argument yields null, just like a missing flag.
    /// </summary>
    private static string Value(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (String.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args.Length) return null;
                return args[i + 1];
            }
        }
        return null;
    }

    private static long NumberValue(string value, long fallback)
    {
        if (value == null) return fallback;
        long parsed;
        return Int64.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Entries that do not parse, zeros, negative ids and repeated ids are dropped silently while
    /// the given order is kept, so "12, 7,12,x" gives [12, 7].
    /// </summary>
    private static List<int> ParsePids(string value)
    {
        List<int> pids = new List<int>();
        foreach (string part in value.Split(','))
        {
            int parsed;
            if (Int32.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0 && !pids.Contains(parsed))
                pids.Add(parsed);
        }
        return pids;
    }

    // Format: id<TAB>baza64(octeti)[<TAB>wide].
    private static List<Needle> LoadNeedles(string path)
    {
        // Blank lines, lines beginning with '#', lines without a tab, bad base64, empty ids and
        // patterns under 4 bytes are all skipped without error.
        List<Needle> needles = new List<Needle>();
        foreach (string raw in File.ReadAllLines(path))
        {
            if (raw.Length == 0 || raw[0] == '#') continue;
            string[] parts = raw.Split('\t');
            if (parts.Length < 2) continue;
            string id = parts[0].Trim();
            byte[] ascii;
            try { ascii = Convert.FromBase64String(parts[1].Trim()); }
            catch (FormatException) { continue; }
            if (id.Length == 0 || ascii.Length < 4) continue;
            // The third field must be exactly "wide" after trimming; any other value makes the
            // line a plain ASCII needle.
            bool widen = parts.Length > 2 && parts[2].Trim() == "wide";
            if (widen)
            {
                byte[] wide = Widen(ascii);
                if (wide.Length > 0) needles.Add(new Needle(id, wide, true));
            }
            else
            {
                // Aceeasi secventa poate aparea ASCII sau UTF-16LE. Motivele
                // mai scurte de 6 octeti raman numai ASCII.
                needles.Add(new Needle(id, ascii, false));
                // A pattern of 6 or more bytes also gets a wide twin, so a 6-byte pattern gives
                // one 6-byte needle and one 12-byte needle.
                if (ascii.Length >= 6)
                {
                    byte[] wide = Widen(ascii);
                    if (wide.Length > 0) needles.Add(new Needle(id, wide, true));
                }
            }
        }
        return needles;
    }

    /// <summary>
    /// Puts each byte into the low half of a UTF-16LE code unit with a zero high byte, so the bytes
    /// 61 62 become 61 00 62 00.
    /// </summary>
    private static byte[] Widen(byte[] ascii)
    {
        byte[] wide = new byte[ascii.Length * 2];
        for (int i = 0; i < ascii.Length; i++) wide[i * 2] = ascii[i];
        return wide;
    }

    /// <summary>
    /// A process that cannot be opened still gets a result, with Opened false and a note carrying
    /// the Win32 error code. The handle is closed in every case once opening succeeded.
    /// </summary>
    private static ProcessResult ScanProcess(int pid, Automaton automaton, List<Needle> needles, long maxBytes, int maxAddresses)
    {
        ProcessResult result = new ProcessResult();
        result.Pid = pid;
        result.Hits = new HitTable(maxAddresses);
        IntPtr handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
        if (handle == IntPtr.Zero)
        {
            int error = Marshal.GetLastWin32Error();
            result.Opened = false;
            result.Note = "OpenProcess a eșuat (cod " + error.ToString(CultureInfo.InvariantCulture) + "): proces protejat sau al altui utilizator";
            return result;
        }
        result.Opened = true;
        try
        {
            long address = 0;
            // The upper bound of the walk depends on whether this reader runs as a 64-bit process.
            long limit = Environment.Is64BitProcess ? Int64.MaxValue : Int32.MaxValue;
            // Keeping Longest - 1 bytes from the previous block is enough for any needle that
            // starts there to finish in the next block.
            int overlap = automaton.Longest > 1 ? automaton.Longest - 1 : 0;
            byte[] carry = new byte[0];
            // Where the bytes in carry end; a region that starts anywhere else is not joined to them.
            long carryEnd = 0;
            while (address >= 0 && address < limit && result.Bytes < maxBytes)
            {
                MEMORY_BASIC_INFORMATION info;
                int returned = VirtualQueryEx(handle, new IntPtr(address), out info, Marshal.SizeOf(typeof(MEMORY_BASIC_INFORMATION)));
                // The walk stops when VirtualQueryEx fails, when a region reports no size, or when
                // the next base address does not move past the current one. The last check
                // prevents an endless loop.
                if (returned == 0) break;
                long regionBase = info.BaseAddress.ToInt64();
                long regionSize = info.RegionSize.ToInt64();
                if (regionSize <= 0) break;
                long next = regionBase + regionSize;
                if (next <= address) break;
                address = next;

                // The cursor has already moved past the region, so a skipped region still moves
                // the walk forward.
                if (info.State != MEM_COMMIT) continue;
                if ((info.Protect & PAGE_GUARD) != 0) continue;
                if ((info.Protect & PAGE_NOACCESS) != 0) continue;
                if ((info.Protect & READABLE) == 0) continue;
                string region = RegionClass(info.Type, info.Protect);
                if (regionBase != carryEnd) carry = new byte[0];

                result.Regions++;
                long offset = 0;
                while (offset < regionSize && result.Bytes < maxBytes)
                {
                    // The byte budget is checked only between blocks, so the total can go past
                    // maxBytes by less than one CHUNK.
                    int chunk = (int)Math.Min(CHUNK, regionSize - offset);
                    int consumed = ReadRegion(handle, regionBase + offset, chunk, ref carry, overlap, automaton, result, region);
                    if (consumed <= 0) break;
                    offset += consumed;
                }
                carryEnd = regionBase + offset;
            }
            // With maxBytes at zero or below, no block is read and this note is set straight away.
            if (result.Bytes >= maxBytes)
                result.Note = "Limita de " + (maxBytes / (1024L * 1024)).ToString(CultureInfo.InvariantCulture) + " MB pe proces a fost atinsă; restul memoriei nu a fost citit";
        }
        finally { CloseHandle(handle); }
        return result;
    }

    /// <summary>
    /// Image and mapped regions are reported by type only. Private regions are split by whether
    /// their protection shares a bit with EXECUTABLE, and every other type is reported as
    /// "unknown".
    /// </summary>
    private static string RegionClass(uint type, uint protect)
    {
        if (type == MEM_IMAGE) return "image";
        if (type == MEM_MAPPED) return "mapped";
        if (type != MEM_PRIVATE) return "unknown";
        if ((protect & EXECUTABLE) != 0) return "private-exec";
        return "private";
    }

    /// <summary>
    /// Returns how many bytes the caller may advance. A partial read returns only the bytes
    /// actually read, so the caller resumes right after them.
    /// </summary>
    private static int ReadRegion(IntPtr handle, long address, int size, ref byte[] carry, int overlap, Automaton automaton, ProcessResult result, string region)
    {
        byte[] buffer = new byte[size];
        IntPtr read;
        bool ok = ReadProcessMemory(handle, new IntPtr(address), buffer, new IntPtr(size), out read);
        // A block of one page or less that cannot be read is passed over as consumed, but it is
        // not added to Bytes and is not scanned, and the carry before it is dropped.
        if (!ok)
        {
            // O citire esuata se reincearca pe prima jumatate a blocului;
            // blocurile de cel mult o pagina se sar.
            if (size <= 4096)
            {
                carry = new byte[0];
                return size;
            }
            // Only the first half is retried here, and the caller moves on by what that half
            // consumed; for example, a failed 1 MiB read retries 512 KiB and moves on by at most
            // that much.
            int half = ReadRegion(handle, address, size / 2, ref carry, overlap, automaton, result, region);
            return half > 0 ? half : 0;
        }
        int length = (int)read.ToInt64();
        // A successful read that returned nothing is treated as consumed in full, so the caller
        // does not ask for the same block again.
        if (length <= 0) return size;

        byte[] window;
        long windowBase = address;
        if (carry.Length > 0)
        {
            window = new byte[carry.Length + length];
            Buffer.BlockCopy(carry, 0, window, 0, carry.Length);
            Buffer.BlockCopy(buffer, 0, window, carry.Length, length);
            // Shifting the base back by the carried length keeps the address calculation in Feed
            // correct for bytes that came from the previous block.
            windowBase = address - carry.Length;
        }
        else
        {
            window = new byte[length];
            Buffer.BlockCopy(buffer, 0, window, 0, length);
        }
        // The carried bytes are fed again but counted only once in Bytes, because only the newly
        // read length is added.
        automaton.Feed(window, window.Length, windowBase, region, result.Hits, carry.Length);
        result.Bytes += length;
        // The tail is kept only when the window is longer than the overlap; otherwise the carry is
        // cleared, and the next block starts with no history.
        if (overlap > 0 && window.Length > overlap)
        {
            byte[] tail = new byte[overlap];
            Buffer.BlockCopy(window, window.Length - overlap, tail, 0, overlap);
            carry = tail;
        }
        else
        {
            carry = new byte[0];
        }
        return length;
    }

    /// <summary>
    /// Groups hits by pattern id and region class, so the same needle found in two kinds of region
    /// gives two report entries.
    /// </summary>
    private sealed class HitTable
    {
        private readonly int maxAddresses;
        private readonly Dictionary<string, Hit> hits = new Dictionary<string, Hit>();
        public HitTable(int maxAddresses) { this.maxAddresses = maxAddresses; }
        public void Record(int patternId, long address, string region)
        {
            string key = patternId.ToString(CultureInfo.InvariantCulture) + "|" + region;
            Hit hit;
            if (!hits.TryGetValue(key, out hit))
            {
                hit = new Hit();
                hit.Id = patternId;
                hit.Region = region;
                hits[key] = hit;
            }
            hit.Count++;
            // Count includes every match, but only the first maxAddresses addresses in scan order
            // are kept; a zero or negative limit keeps none.
            if (hit.Addresses.Count < maxAddresses)
                hit.Addresses.Add(address);
        }
        public IEnumerable<KeyValuePair<string, Hit>> Entries { get { return hits; } }
    }

    /// <summary>
    /// The Region default is always replaced in Record, which sets it when the entry is created.
    /// </summary>
    private sealed class Hit
    {
        public int Id;
        public int Count;
        public readonly List<long> Addresses = new List<long>();
        public string Region = "unknown";
    }

    /// <summary>
    /// Note starts empty, so the report always carries a string, even when nothing noteworthy
    /// happened.
    /// </summary>
    private sealed class ProcessResult
    {
        public int Pid;
        public bool Opened;
        public int Regions;
        public long Bytes;
        public HitTable Hits;
        public string Note = "";
    }

    /// <summary>
    /// Writes one process object with its counters, note and hit entries; each hit gets its
    /// needle's text id and wide flag through the pattern id index.
    /// </summary>
    private static void AppendProcess(StringBuilder json, ProcessResult result, List<Needle> needles)
    {
        json.Append("{\"pid\":" + result.Pid.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"opened\":" + (result.Opened ? "true" : "false"));
        json.Append(",\"regions\":" + result.Regions.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"bytesScanned\":" + result.Bytes.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"note\":\"" + Escape(result.Note) + "\"");
        json.Append(",\"hits\":[");
        bool first = true;
        foreach (KeyValuePair<string, Hit> entry in result.Hits.Entries)
        {
            if (!first) json.Append(',');
            first = false;
            // This lookup works because Build gave each needle its position in this same list as
            // its pattern id.
            Needle needle = needles[entry.Value.Id];
            json.Append("{\"id\":\"" + Escape(needle.Id) + "\"");
            json.Append(",\"wide\":" + (needle.Wide ? "true" : "false"));
            json.Append(",\"region\":\"" + Escape(entry.Value.Region) + "\"");
            json.Append(",\"count\":" + entry.Value.Count.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"addresses\":[");
            for (int i = 0; i < entry.Value.Addresses.Count; i++)
            {
                if (i > 0) json.Append(',');
                // Addresses are written as strings in uppercase hexadecimal with a 0x prefix, for
                // example 0x7FF6A000.
                json.Append('"' + "0x" + entry.Value.Addresses[i].ToString("X", CultureInfo.InvariantCulture) + '"');
            }
            json.Append("]}");
        }
        json.Append("]}");
    }

    /// <summary>
    /// Quotes and backslashes get a backslash, and control characters below 0x20 become spaces, so
    /// every value stays a valid single-line JSON string. Null or empty input gives an empty
    /// string.
    /// </summary>
    private static string Escape(string value)
    {
        if (String.IsNullOrEmpty(value)) return "";
        StringBuilder builder = new StringBuilder(value.Length + 8);
        foreach (char symbol in value)
        {
            if (symbol == '"' || symbol == '\\') builder.Append('\\').Append(symbol);
            else if (symbol < 0x20) builder.Append(' ');
            else builder.Append(symbol);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Error objects always go to standard output, even when --out was given, and include an empty
    /// processes array so the report keeps the same shape.
    /// </summary>
    private static void WriteFatal(string message)
    {
        string json = "{\"reader\":\"zenrivik-memory-reader\",\"error\":\"" + Escape(message) + "\",\"processes\":[]}";
        Console.Out.Write(json);
        Console.Out.Flush();
    }
}
