/*
 * Bridges a filter driver's message port and a controlling process over standard input and output.
 * Run connects to the port and repeatedly issues an overlapped FilterGetMessage. It decodes each
 * message's fixed little-endian layout, converts the NT device path to a drive-letter path, and
 * prints the message as one JSON line. Messages that expect a reply block the loop in
 * AwaitVerdict, which takes lines that a background ReadStdin thread queues in Inbound, and Reply
 * packs the chosen verdict back to the driver. The shared _stopping flag is set once standard
 * input ends or carries a stop line, and it ends both the read loop and any pending verdict wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

static class Program
{
    /// <summary>
    /// ERROR_IO_PENDING as a Win32 code; FilterGetMessage reports it as an HRESULT, so the loop
    /// compares against HResultFromWin32(997), which is 0x800703E5.
    /// </summary>
    const int ErrorIoPending = 997;
    /// <summary>
    /// Return values of WaitForSingleObject for a signalled event and for an expired timeout.
    /// </summary>
    const uint WaitObject0 = 0;
    const uint WaitTimeout = 258;

    // Message layout: FILTER_MESSAGE_HEADER (ReplyLength, MessageId) followed by
    // the driver's typed payload and a UTF-16 path of up to MaxPathChars.
    const int HeaderSize = 16;
    /// <summary>
    /// Payload fields are consecutive 4-byte values starting right after the 16-byte header;
    /// SelfTest checks that spacing through CheckContiguous.
    /// </summary>
    const int ProtocolVersionOffset = 16;
    const int MessageTypeOffset = 20;
    const int SequenceOffset = 24;
    const int ProcessIdOffset = 28;
    const int ThreadIdOffset = 32;
    const int DesiredAccessOffset = 36;
    const int ShareAccessOffset = 40;
    const int CreateDispositionOffset = 44;
    const int PathLengthOffset = 48;
    const int PathOffset = 52;
    const int MaxPathChars = 1024;
    /// <summary>
    /// Size of everything after the header: PathOffset 52 plus 1024 UTF-16 chars (2048 bytes) gives
    /// 2100, and 2100 minus the 16-byte header gives 2084. ReadBufferSize is the full 2100 bytes
    /// including the header.
    /// </summary>
    const int MessageSize = 2084;
    const int ReadBufferSize = 2100;

    // Reply layout: FILTER_REPLY_HEADER (Status, MessageId) followed by
    // version, status, verdict, threat id and the driver's sequence.
    const int ReplyHeaderSize = 16;
    /// <summary>
    /// The reply status sits at ReplyHeaderSize + 4, so the fields run 16, 20, 24, 28, 32, and the
    /// 4-byte sequence ends at ReplySize 36.
    /// </summary>
    const int ReplyVerdictOffset = 24;
    const int ReplyThreatIdOffset = 28;
    const int ReplySequenceOffset = 32;
    const int ReplySize = 36;
    const int ProtocolVersion = 2;

    /// <summary>
    /// NTSTATUS-style codes written into the reply's status field; the internal-error code goes
    /// with an allow verdict when no verdict arrived in time.
    /// </summary>
    const int DxStatusOk = 0;
    const int DxStatusInternalError = unchecked((int)0xC00000E5);
    const int DxStatusInvalidParameter = unchecked((int)0xC000000D);
    const int DxMsgFileOpen = 1;
    const int DxVerdictAllow = 0;
    const int DxVerdictBlock = 1;
    const int DxVerdictQuarantine = 2;
    /// <summary>
    /// Set only by ReadStdin and read by the main thread; volatile so the polling loops see the
    /// change without a lock.
    /// </summary>
    static volatile bool _stopping;
    /// <summary>
    /// Counters updated only on the main thread and printed in the final stats line.
    /// </summary>
    static long _scanned;
    static long _blocked;
    static long _timedOut;
    static long _notified;

    [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
    static extern int FilterConnectCommunicationPort(string lpPortName, uint dwOptions, IntPtr lpContext, ushort wSizeOfContext, IntPtr lpSecurityAttributes, out IntPtr hPort);
    [DllImport("fltlib.dll")]
    static extern int FilterGetMessage(IntPtr hPort, byte[] lpMessageBuffer, uint dwMessageBufferSize, ref OVERLAPPED lpOverlapped);
    [DllImport("fltlib.dll")]
    static extern int FilterReplyMessage(IntPtr hPort, byte[] lpReplyBuffer, uint dwReplyBufferSize);
    [DllImport("fltlib.dll", SetLastError = true)]
    static extern int FilterCloseHandle(IntPtr hPort);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, IntPtr lpName);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr hObject);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ResetEvent(IntPtr hEvent);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetOverlappedResult(IntPtr hFile, ref OVERLAPPED lpOverlapped, out uint lpNumberOfBytesTransferred, bool bWait);
    [DllImport("kernel32.dll")]
    static extern uint GetCurrentProcessId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

    /// <summary>
    /// Any exception escaping Run becomes one JSON error line with code "fatal" and exit code 1, so
    /// the controller still receives JSON.
    /// </summary>
    static int Main(string[] args)
    {
        try { return Run(args); }
        catch (Exception error) { WriteError("fatal", error.GetType().Name + ": " + error.Message); return 1; }
    }

    /// <summary>
    /// Exit codes: 0 normal stop, 2 port missing, 4 other connection failure, 5 wait or read
    /// failure, 6 protocol mismatch or failed self-test.
    /// </summary>
    static int Run(string[] args)
    {
        string port = Value(args, "--port");
        if (string.IsNullOrEmpty(port)) port = "\\ZenriVikFilterPort";
        // The verdict budget is clamped to 100..4500 ms; for example --budget-ms 50 becomes 100,
        // 9000 becomes 4500, and a missing or unparsable value gives 2500.
        long budgetMs = Long(Value(args, "--budget-ms"), 2500);
        if (budgetMs < 100) budgetMs = 100;
        if (budgetMs > 4500) budgetMs = 4500;
        _budgetMs = budgetMs;
        // The self-test returns before the stdin reader starts and before any port is opened.
        if (HasFlag(args, "--self-test")) return SelfTest();

        // Started before connecting so that verdict lines and a stop line are queued from the
        // start; as a background thread it cannot keep the process alive while blocked in
        // ReadLine.
        Thread reader = new Thread(ReadStdin);
        reader.IsBackground = true;
        reader.Start();

        IntPtr driver;
        int connect = FilterConnectCommunicationPort(port, 0, IntPtr.Zero, 0, IntPtr.Zero, out driver);
        if (connect < 0)
        {
            // FilterConnectCommunicationPort returns an HRESULT; ERROR_FILE_NOT_FOUND (2) wraps to
            // 0x80070002, which is reported as port-not-found with exit 2.
            bool missing = connect == HResultFromWin32(2);
            WriteError(missing ? "port-not-found" : "connect-failed", "FilterConnectCommunicationPort 0x" + connect.ToString("X8", CultureInfo.InvariantCulture));
            return missing ? 2 : 4;
        }
        WriteLine("{\"type\":\"connected\",\"port\":" + Json(port) + ",\"pid\":" + GetCurrentProcessId().ToString(CultureInfo.InvariantCulture) + ",\"budgetMs\":" + _budgetMs.ToString(CultureInfo.InvariantCulture) + "}");
        // One reusable event-backed OVERLAPPED read, polled so a stop request is noticed.
        IntPtr waitEvent = CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero);
        byte[] buffer = new byte[ReadBufferSize];
        // The driver fills the buffer after FilterGetMessage has returned pending, so it stays
        // pinned at one address until the port is closed.
        GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        long seq = 0;
        int exit = 0;
        try
        {
            while (!_stopping)
            {
                // A fresh OVERLAPPED each pass clears the Internal fields left from the previous
                // read, while the event handle is reused.
                OVERLAPPED overlapped = new OVERLAPPED();
                overlapped.hEvent = waitEvent;
                // The event is manual-reset, so it stays signalled after a completed read; without
                // this reset the next wait would return at once, before a new message arrived.
                ResetEvent(waitEvent);
                int read = FilterGetMessage(driver, buffer, (uint)buffer.Length, ref overlapped);
                // A pending read is polled in 200 ms slices so that a stop is seen within about
                // 200 ms; a read that completes at once skips this block and uses the buffer
                // directly.
                if (read == HResultFromWin32(ErrorIoPending))
                {
                    bool ready = false;
                    while (!_stopping)
                    {
                        uint wait = WaitForSingleObject(waitEvent, 200);
                        if (wait == WaitObject0) { ready = true; break; }
                        if (wait != WaitTimeout)
                        {
                            WriteError("wait-failed", "WaitForSingleObject returned 0x" + wait.ToString("X", CultureInfo.InvariantCulture));
                            exit = 5; break;
                        }
                    }
                    // ready stays false when a stop was observed or the wait failed; both leave
                    // the outer loop, with exit already set to 5 in the failure case.
                    if (!ready) break;
                    uint transferred;
                    // bWait is false because the event has already signalled; a failure seen after
                    // a stop request is treated as shutdown rather than as an error.
                    if (!GetOverlappedResult(driver, ref overlapped, out transferred, false))
                    {
                        if (_stopping) break;
                        WriteError("read-failed", "GetOverlappedResult failed");
                        exit = 5; break;
                    }
                }
                else if (read < 0) { if (_stopping) break; WriteError("read-failed", "FilterGetMessage 0x" + read.ToString("X8", CultureInfo.InvariantCulture)); exit = 5; break; }
                // seq counts every message, notifications included, so request lines can skip
                // numbers; for example a request, a notification and a request get seq 1 and 3.
                seq++;
                // The header's ReplyLength is at offset 0 and the 64-bit MessageId at offset 8;
                // MessageId is echoed in the reply header.
                uint replyLength = BitConverter.ToUInt32(buffer, 0);
                ulong messageId = BitConverter.ToUInt64(buffer, 8);
                int version = BitConverter.ToInt32(buffer, ProtocolVersionOffset);
                int messageType = BitConverter.ToInt32(buffer, MessageTypeOffset);
                uint driverSequence = BitConverter.ToUInt32(buffer, SequenceOffset);
                int pid = BitConverter.ToInt32(buffer, ProcessIdOffset);
                int threadId = BitConverter.ToInt32(buffer, ThreadIdOffset);
                int desiredAccess = BitConverter.ToInt32(buffer, DesiredAccessOffset);
                int shareAccess = BitConverter.ToInt32(buffer, ShareAccessOffset);
                int pathLength = BitConverter.ToInt32(buffer, PathLengthOffset);
                // A version mismatch stops the loop with exit 6, and no reply is sent for that
                // message.
                if (version != ProtocolVersion)
                {
                    WriteError("protocol-mismatch", "driver speaks v" + version + ", helper speaks v" + ProtocolVersion);
                    exit = 6; break;
                }
                // The byte count is clamped to 0..2046 so the decoded text stays inside the
                // 2100-byte buffer: 52 + 2046 = 2098. A negative length yields an empty path.
                if (pathLength < 0) pathLength = 0;
                if (pathLength > 2046) pathLength = 2046;
                string path = Encoding.Unicode.GetString(buffer, PathOffset, pathLength);
                path = ToDosPath(path);
                if (replyLength == 0)
                {
                    // The driver expects no reply for notifications.
                    _notified++;
                    // Notification lines carry no seq, so the controller has nothing to answer;
                    // they are counted in _notified.
                    WriteLine("{\"type\":\"notify\",\"messageType\":" + messageType + ",\"pid\":" + pid + ",\"threadId\":" + threadId + ",\"path\":" + Json(path) + "}");
                }
                else
                {
                    _scanned++;
                    WriteLine("{\"type\":\"request\",\"seq\":" + seq + ",\"driverSeq\":" + driverSequence + ",\"messageType\":" + messageType
                        + ",\"pid\":" + pid + ",\"threadId\":" + threadId + ",\"desiredAccess\":" + desiredAccess
                        + ",\"shareAccess\":" + shareAccess + ",\"path\":" + Json(path) + "}");
                    // Blocks the read loop until the controller answers, the budget expires or a
                    // stop arrives, so at most one request is outstanding at a time.
                    int verdict = AwaitVerdict(seq);
                    int status = DxStatusOk;
                    // On timeout or stop the driver still receives a reply: allow with the
                    // internal-error status, counted as timed out rather than blocked.
                    if (verdict < 0)
                    {
                        _timedOut++;
                        verdict = DxVerdictAllow;
                        status = DxStatusInternalError;
                    }
                    else if (verdict == DxVerdictBlock || verdict == DxVerdictQuarantine) _blocked++;
                    int replied = Reply(driver, messageId, verdict, driverSequence, status);
                    if (replied < 0) WriteError("reply-failed", "FilterReplyMessage 0x" + replied.ToString("X8", CultureInfo.InvariantCulture));
                }
            }
        }
        finally
        {
            // Runs after any break or exception, so the port handle is closed and the buffer
            // unpinned even when the loop exits during a pending read.
            if (waitEvent != IntPtr.Zero) CloseHandle(waitEvent);
            FilterCloseHandle(driver);
            pinned.Free();
        }
        // The stats and stopped lines are written only when the loop ends without an exception; an
        // exception reaches Main, which prints a fatal error instead.
        WriteLine("{\"type\":\"stats\",\"scanned\":" + _scanned + ",\"blocked\":" + _blocked + ",\"timedOut\":" + _timedOut + ",\"notified\":" + _notified + "}");
        WriteLine("{\"type\":\"stopped\"}");
        return exit;
    }

    // Bounded wait for the controller's verdict on the given request.
    // Returns -1 when the deadline expires or a stop is requested.
    static int AwaitVerdict(long seq)
    {
        // The deadline is fixed once per request, so lines that don't match still use up the
        // budget.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(_budgetMs);
        string needle = "\"seq\":" + seq.ToString(CultureInfo.InvariantCulture);
        string line;
        while (true)
        {
            if (_stopping) return -1;
            // Each TryTake waits at most 200 ms, or less near the deadline, so _stopping is
            // checked at least that often; with a 2500 ms budget and no input there are about 13
            // waits.
            int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            if (remaining <= 0) return -1;
            if (!Inbound.TryTake(out line, Math.Min(remaining, 200))) continue;
            if (line == null) continue;
            // A line that mentions stop ends the wait even when it also carries this request's
            // seq; ReadStdin sets _stopping after queuing it.
            if (line.IndexOf("\"stop\"", StringComparison.Ordinal) >= 0) return -1;
            // Lines without this request's seq are taken off the queue and dropped.
            if (line.IndexOf(needle, StringComparison.Ordinal) >= 0) break;
        }
        // The verdict is chosen by substring: a matched line containing "block" blocks, otherwise
        // one containing "quarantine" quarantines, and anything else, including an unrecognised
        // word, allows.
        if (line.IndexOf("\"block\"", StringComparison.Ordinal) >= 0) return DxVerdictBlock;
        if (line.IndexOf("\"quarantine\"", StringComparison.Ordinal) >= 0) return DxVerdictQuarantine;
        return DxVerdictAllow;
    }

    /// <summary>
    /// Builds the reply: FILTER_REPLY_HEADER with status 0 and the echoed MessageId, then version,
    /// status, verdict, a zero threat id and the driver's sequence. The HRESULT from
    /// FilterReplyMessage is returned.
    /// </summary>
    static int Reply(IntPtr port, ulong messageId, int verdict, uint driverSequence, int status)
    {
        byte[] reply = new byte[ReplySize];
        BitConverter.GetBytes(0).CopyTo(reply, 0); // FILTER_REPLY_HEADER status
        BitConverter.GetBytes(messageId).CopyTo(reply, 8);
        BitConverter.GetBytes(ProtocolVersion).CopyTo(reply, ReplyHeaderSize);
        BitConverter.GetBytes(status).CopyTo(reply, ReplyHeaderSize + 4);
        BitConverter.GetBytes(verdict).CopyTo(reply, ReplyVerdictOffset);
        BitConverter.GetBytes(0).CopyTo(reply, ReplyThreatIdOffset);
        BitConverter.GetBytes(driverSequence).CopyTo(reply, ReplySequenceOffset);
        return FilterReplyMessage(port, reply, (uint)reply.Length);
    }

    /// <summary>
    /// Returns an empty string when offsets[i] equals start + 4*i for every i, otherwise "label:i;"
    /// for the first index that breaks the pattern; for example {16, 20, 28} with start 16 gives
    /// "label:2;".
    /// </summary>
    static string CheckContiguous(string label, int start, int[] offsets)
    {
        for (int index = 0; index < offsets.Length; index++)
        {
            if (offsets[index] != start + index * 4) return label + ":" + index + ";";
        }
        return "";
    }

    // --self-test: check the message and reply packing without opening a port.
    // Emits one line; exit 0 only when every check holds.
    static int SelfTest()
    {
        // Problem codes accumulate separated by semicolons; the JSON line reports them as one
        // string, which is empty when every check passed.
        StringBuilder problems = new StringBuilder();
        const string samplePath = "\\Device\\HarddiskVolume3\\Users\\a\\x.exe";
        byte[] message = new byte[ReadBufferSize];
        // Writes a sample request at the live offsets and reads each field back, so a shifted
        // constant shows up as a named problem.
        BitConverter.GetBytes(5u).CopyTo(message, 0); // ReplyLength
        BitConverter.GetBytes(1234605616436508552UL).CopyTo(message, 8);
        BitConverter.GetBytes(ProtocolVersion).CopyTo(message, ProtocolVersionOffset);
        BitConverter.GetBytes(DxMsgFileOpen).CopyTo(message, MessageTypeOffset);
        BitConverter.GetBytes(123456u).CopyTo(message, SequenceOffset);
        BitConverter.GetBytes(4321).CopyTo(message, ProcessIdOffset);
        BitConverter.GetBytes(99).CopyTo(message, ThreadIdOffset);
        BitConverter.GetBytes(7).CopyTo(message, ShareAccessOffset);
        BitConverter.GetBytes(3).CopyTo(message, CreateDispositionOffset);
        int pathBytes = Encoding.Unicode.GetByteCount(samplePath);
        BitConverter.GetBytes(pathBytes).CopyTo(message, PathLengthOffset);
        Encoding.Unicode.GetBytes(samplePath).CopyTo(message, PathOffset);
        if (BitConverter.ToUInt32(message, 0) != 5u) problems.Append("reply-length;");
        if (BitConverter.ToUInt64(message, 8) != 1234605616436508552UL) problems.Append("message-id;");
        if (BitConverter.ToInt32(message, ProtocolVersionOffset) != ProtocolVersion) problems.Append("version;");
        if (BitConverter.ToInt32(message, MessageTypeOffset) != DxMsgFileOpen) problems.Append("type;");
        if (BitConverter.ToUInt32(message, SequenceOffset) != 123456u) problems.Append("sequence;");
        if (BitConverter.ToInt32(message, ProcessIdOffset) != 4321) problems.Append("pid;");
        if (BitConverter.ToInt32(message, ShareAccessOffset) != 7) problems.Append("share;");
        if (BitConverter.ToInt32(message, CreateDispositionOffset) != 3) problems.Append("disposition;");
        if (Encoding.Unicode.GetString(message, PathOffset, BitConverter.ToInt32(message, PathLengthOffset)) != samplePath) problems.Append("path;");
        if (message.Length != ReadBufferSize) problems.Append("struct-size;");
        // Sequential layout of four fields plus a pointer gives 32 bytes only with an 8-byte
        // IntPtr (8+8+4+4+8), so this check passes only in a 64-bit process; in a 32-bit process
        // it is 20.
        if (Marshal.SizeOf(typeof(OVERLAPPED)) != 32) problems.Append("overlapped-size;");
        problems.Append(CheckContiguous("message-layout", HeaderSize, new int[] { ProtocolVersionOffset, MessageTypeOffset, SequenceOffset, ProcessIdOffset, ThreadIdOffset, DesiredAccessOffset, ShareAccessOffset, CreateDispositionOffset, PathLengthOffset, PathOffset }));
        problems.Append(CheckContiguous("reply-layout", ReplyHeaderSize, new int[] { ReplyHeaderSize, ReplyHeaderSize + 4, ReplyVerdictOffset, ReplyThreatIdOffset, ReplySequenceOffset }));
        byte[] reply = new byte[ReplySize];
        BitConverter.GetBytes(ProtocolVersion).CopyTo(reply, ReplyHeaderSize);
        BitConverter.GetBytes(DxVerdictBlock).CopyTo(reply, ReplyVerdictOffset);
        BitConverter.GetBytes(123456u).CopyTo(reply, ReplySequenceOffset);
        if (BitConverter.ToInt32(reply, ReplyHeaderSize) != ProtocolVersion) problems.Append("reply-version;");
        if (BitConverter.ToInt32(reply, ReplyVerdictOffset) != DxVerdictBlock) problems.Append("reply-verdict;");
        if (BitConverter.ToUInt32(reply, ReplySequenceOffset) != 123456u) problems.Append("reply-sequence;");
        if (reply.Length < ReplySize) problems.Append("reply-size;");
        StringBuilder volume = new StringBuilder(MaxPathChars);
        // Checks path translation against the machine's real C: mapping, so this part of the test
        // depends on the host having a C: drive.
        if (QueryDosDevice("C:", volume, volume.Capacity) == 0) problems.Append("dos-device-query;");
        else
        {
            string device = volume.ToString();
            int nul = device.IndexOf('\0');
            // QueryDosDevice fills a NUL-separated list; only the first target is kept.
            if (nul >= 0) device = device.Substring(0, nul);
            if (device.Length == 0) problems.Append("dos-device-empty;");
            else if (ToDosPath(device + "\\Windows\\System32\\kernel32.dll") != "C:\\Windows\\System32\\kernel32.dll") problems.Append("path-translation;");
        }
        bool ok = problems.Length == 0;
        WriteLine("{\"type\":\"self-test\",\"ok\":" + (ok ? "true" : "false") + ",\"messageSize\":" + MessageSize + ",\"replySize\":" + ReplySize + ",\"problems\":" + Json(problems.ToString()) + "}");
        // Failure exits with 6, the same code used for a protocol mismatch.
        return ok ? 0 : 6;
    }

    static readonly BlockingCollection<string> Inbound = new BlockingCollection<string>();
    static long _budgetMs = 2500;
    /// <summary>
    /// Forwards each stdin line to Inbound until a line containing "stop" or the end of input; a
    /// read error is swallowed, and all three cases end by setting _stopping.
    /// </summary>
    static void ReadStdin()
    {
        try
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                Inbound.Add(line);
                if (line.IndexOf("\"stop\"", StringComparison.Ordinal) >= 0) break;
            }
        }
        catch { }
        _stopping = true;
    }

    // NT path -> DOS path using mounted volumes (cached). Leaves anything unmapped intact.
    static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mirrors the Win32 OVERLAPPED; FilterGetMessage signals hEvent when the read completes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct OVERLAPPED { public IntPtr Internal; public IntPtr InternalHigh; public uint Offset; public uint OffsetHigh; public IntPtr hEvent; }

    /// <summary>
    /// Packs a Win32 code into an HRESULT with facility 7 and the failure bit: 2 gives 0x80070002,
    /// and 997 gives 0x800703E5.
    /// </summary>
    static int HResultFromWin32(int code) { return (code & 0xFFFF) | unchecked((int)0x80070000); }

    /// <summary>
    /// Only an argument followed by another can supply a value, so a trailing "--port" yields null;
    /// names compare case-insensitively and the first match wins.
    /// </summary>
    static string Value(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
    static bool HasFlag(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// Null or unparsable text, for example "2.5s", returns the fallback.
    /// </summary>
    static long Long(string text, long fallback)
    {
        long value;
        return text != null && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    /// <summary>
    /// For "\Device\HarddiskVolume3\Users\a\x.exe" the device is "\Device\HarddiskVolume3" and the
    /// tail is "\Users\a\x.exe"; if C: maps to that device the result is "C:\Users\a\x.exe".
    /// </summary>
    static string ToDosPath(string ntPath)
    {
        if (string.IsNullOrEmpty(ntPath)) return ntPath;
        if (ntPath.StartsWith("\\\\", StringComparison.Ordinal)) return ntPath; // already UNC
        int root = ntPath.IndexOf('\\', 1);
        // Paths with fewer than two separators after the first character, such as a bare device
        // name, come back unchanged.
        if (root < 0) return ntPath;
        int second = ntPath.IndexOf('\\', root + 1);
        if (second < 0) return ntPath;
        string device = ntPath.Substring(0, second);
        string tail = ntPath.Substring(second);
        string drive;
        // Only successful lookups are cached in Map, so an unmapped device is rescanned across all
        // 26 letters on every message; Map is used only from the main thread, by Run and SelfTest.
        if (Map.TryGetValue(device, out drive)) return drive + tail;
        for (char letter = 'A'; letter <= 'Z'; letter++)
        {
            string probe = letter + ":";
            StringBuilder target = new StringBuilder(MaxPathChars);
            uint rc = QueryDosDevice(probe, target, target.Capacity);
            if (rc == 0) continue;
            string letterDevice = target.ToString();
            int nul = letterDevice.IndexOf('\0');
            if (nul >= 0) letterDevice = letterDevice.Substring(0, nul);
            // The comparison ignores case, matching Map's comparer.
            if (string.Equals(letterDevice, device, StringComparison.OrdinalIgnoreCase))
            {
                Map[device] = probe;
                return probe + tail;
            }
        }
        return ntPath;
    }

    static void WriteError(string code, string message) { WriteLine("{\"type\":\"error\",\"code\":" + Json(code) + ",\"message\":" + Json(message) + "}"); }
    /// <summary>
    /// Flushing after every line lets the controller read each event immediately.
    /// </summary>
    static void WriteLine(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }
    static string Json(string value)
    {
        if (value == null) return "null";
        StringBuilder b = new StringBuilder(value.Length + 2);
        b.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default: if (c < 0x20) b.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture)); else b.Append(c); break;
            }
        }
        b.Append('"');
        return b.ToString();
    }
}
