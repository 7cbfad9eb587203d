/*
 * Controls a radio over a serial CAT link. It opens and configures the port, polls the rig every
 * 250 ms, sends frequency and mode changes, and turns replies into events. When IsIcomCat is true,
 * traffic uses binary frames (FE FE, radio address, E0, command, data, FD); otherwise it uses
 * ASCII commands from StringTable, with IsYaesuCat and IsKenwoodCat choosing variants. Writes and
 * port reads serialize on txLock, while inbound text and bytes gather under receiveLock until
 * whole lines or frames are parsed. A hold window after each frequency change pauses polling and
 * incoming frequency reports, and a link watch counts silent poll ticks to report LinkLost and
 * later Online.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App.Text;

namespace ZalreLor
{
    /// <summary>
    /// Status values passed to LinkStateChanged. Online is raised after a port opens and again when
    /// data returns after a loss. PortUnavailable is raised when Connect fails, Disconnected by
    /// Disconnect, and LinkLost by CheckLinkWatch.
    /// </summary>
    public enum CatLinkStatus
    {
        Online,
        PortUnavailable,
        Disconnected,
        LinkLost
    }

    /// <summary>
    /// Final CAT authority for radio state changes.
    /// It applies rig protocol detection, then sends a frequency command followed by the matching mode command.
    /// </summary>
    public sealed class CatEngine : IDisposable
    {
        /// <summary>
        /// Read again on every protocol check and never cached, so a changed answer takes effect on
        /// the next poll. ProtocolFamily turns a null result or an exception into StringAt52.
        /// </summary>
        public Func<string> ProtocolFamilyProvider { get; set; }
        /// <summary>
        /// Read through RigModel for protocol detection, and directly for the Yaesu digit count and
        /// the default binary radio address.
        /// </summary>
        public Func<string> RigModelProvider { get; set; }
        /// <summary>
        /// The poll timer compares this value with DateTime.UtcNow and skips its queries while the
        /// value is in the future. A UTC value is what lines up with that comparison.
        /// </summary>
        public Func<DateTime> UserFrequencyHoldUntil { get; set; }
        public Func<bool> CanTransmit { get; set; }

        /// <summary>
        /// Arguments are the status, the port name and the baud rate. EmitLinkState replaces a null
        /// port name with StringAt52.
        /// </summary>
        public event Action<CatLinkStatus,string,int> LinkStateChanged;
        /// <summary>
        /// Raised only for values between 10,000 and 500,000,000 Hz. It fires from OnSerialData,
        /// which SerialPort calls on a secondary thread, so UI handlers have to marshal their work
        /// themselves.
        /// </summary>
        public event Action<long> FrequencyReceived;
        public event Action<string> ModeReceived;
        /// <summary>
        /// Level clamped to 0..70 by the two meter branches in HandleAsciiLine.
        /// </summary>
        public event Action<int> SMeterReceived;
        /// <summary>
        /// Receives a StringTable message and the caught exception for each failure that the engine
        /// swallows.
        /// </summary>
        public event Action<string,Exception> Diagnostic;
        /// <summary>
        /// ASCII commands arrive as the text that was sent. Binary frames arrive as BytesForLog
        /// text, which is cut off at 32 bytes.
        /// </summary>
        public event Action<string> CommandTransmitted;

        SerialPort serialPort;
        /// <summary>
        /// A WinForms timer, so its ticks run on the thread that owns the message loop and never
        /// overlap each other.
        /// </summary>
        System.Windows.Forms.Timer radioPollTimer;
        /// <summary>
        /// Set by SendFrequencyAndMode and cleared by that call's one-shot timer. While it is set,
        /// OnRadioPollTimer sends nothing.
        /// </summary>
        bool spotClickHolding;
        /// <summary>
        /// Guards writes and also the reads in OnSerialData and the input discards. Because of
        /// this, a query and the reading of its reply never run at the same moment on two threads.
        /// </summary>
        readonly object txLock = new object();
        /// <summary>
        /// Guards rxBuffer and icomRxBuffer, which OnSerialData, DiscardReceiveBuffer,
        /// OnSerialError and Connect all touch.
        /// </summary>
        readonly object receiveLock = new object();
        /// <summary>
        /// Holds the incomplete tail of ASCII text between DataReceived events. It is capped at
        /// 4096 characters.
        /// </summary>
        readonly StringBuilder rxBuffer = new StringBuilder();
        /// <summary>
        /// Holds bytes that have not yet formed a complete binary frame.
        /// </summary>
        readonly List<byte> icomRxBuffer = new List<byte>(512);

        // Icom ICF command bytes are framed as:
        // FE FE [radio address] E0 [command] [data...] FD
        // E0 is the controller/PC address, not the radio address.
        const byte ICOM_PC_CONTROLLER_ADDRESS = 0xE0;
        const byte ICOM_PREAMBLE = 0xFE;
        const byte ICOM_END_OF_MESSAGE = 0xFD;

        /// <summary>
        /// Learned from the sender byte of incoming frames and cleared on every Connect. While it
        /// is zero, EnsureIcomRadioAddressUnsafe falls back to the model default.
        /// </summary>
        byte detectedIcomRadioAddress; // 0 = not locked yet
        /// <summary>
        /// Cleared on Connect and set by LearnYaesuFrequencyDigits from the length of replies.
        /// </summary>
        int yaesuFrequencyDigits; // 8 or 9; 0 = not learned yet from radio/model.
        /// <summary>
        /// Counts consecutive poll ticks with no line activity. Reaching 20 reports LinkLost.
        /// </summary>
        int idlePollTicks;
        /// <summary>
        /// The int flags are used as 0/1 values through Interlocked, so the serial thread and the
        /// UI timer can set and consume them without a lock.
        /// </summary>
        int validReplySeen;
        int dataSeen;
        /// <summary>
        /// Set to 1 once LinkLost has been emitted. Swapping it back to 0 decides which single
        /// caller emits the restored Online.
        /// </summary>
        int linkLostReported;
        /// <summary>
        /// The identity hash of the last BaseStream seen. A different stream means the port was
        /// reopened, so the counters start over.
        /// </summary>
        int lastBaseStreamHash;
        /// <summary>
        /// Frequency replies, and the timer's queries, are ignored until this UTC time. The
        /// background send moves it to now just before the read-back query.
        /// </summary>
        DateTime spotClickHoldUntilUtc;
        bool disposed;

        /// <summary>True when the CAT serial port is open.</summary>
        public bool IsOpen
        {
            // Any exception from SerialPort.IsOpen is reported as closed.
            get { try { return serialPort != null && serialPort.IsOpen; } catch { return false; } }
        }

        /// <summary>
        /// Creates the port and the poll timer only once, so handlers are attached once however
        /// often Connect runs. The timer is created on the calling thread.
        /// </summary>
        public void Setup()
        {
            if (serialPort == null)
            {
                serialPort = new SerialPort();
                serialPort.DataReceived += OnSerialData;
                serialPort.ErrorReceived += OnSerialError;
                serialPort.PinChanged += OnSerialPinChanged;
            }
            if (radioPollTimer == null)
            {
                radioPollTimer = new System.Windows.Forms.Timer { Interval = 250 };
                radioPollTimer.Tick += OnRadioPollTimer;
            }
        }

        /// <summary>
        /// Closes any open port first. A blank port name becomes StringAt75, and a baud rate below
        /// 300 becomes 115200; both adjusted values reach the events. Any failure closes the port
        /// and reports PortUnavailable.
        /// </summary>
        public void Connect(string port, int baud)
        {
            try
            {
                Setup();
                if (serialPort.IsOpen) serialPort.Close();
                if (string.IsNullOrWhiteSpace(port)) port = StringTable.StringAt75();
                if (baud < 300) baud = 115200;

                serialPort.PortName = port;
                serialPort.BaudRate = baud;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.Handshake = Handshake.None;
                // Raises DTR and RTS after the framing settings; Handshake is set to None once
                // more here.
                ConfigureSerialLineSafeDefaults();
                serialPort.ReadTimeout = 1000;
                serialPort.WriteTimeout = 1000;

                // Forgets the learned radio address and digit count, so a different rig on the
                // same port is learned again from its own replies.
                detectedIcomRadioAddress = 0;
                yaesuFrequencyDigits = 0;
                lock (receiveLock)
                {
                    rxBuffer.Clear();
                    icomRxBuffer.Clear();
                }
                // Open can throw, for example when the port is missing or busy. Control then jumps
                // to the catch block, and Online is never emitted.
                serialPort.Open();
                // Reported as soon as the port opens, before any reply proves the radio is there;
                // CheckLinkWatch later reports LinkLost if nothing arrives.
                EmitLinkState(CatLinkStatus.Online, port, baud);

                if (IsIcomCat())
                {
                    // The address is resolved before any reply, so it comes from the model table
                    // unless a learned address survives, which Connect has just cleared.
                    byte addr = EnsureIcomRadioAddressUnsafe();
                    lock (txLock)
                    {
                        // Sends the preamble burst and waits, then queries frequency and mode;
                        // txLock keeps other writers out of the middle of this sequence.
                        EnsureIcomReceiveSyncUnsafe();
                        RequestIcomFrequencyUnsafe(addr);
                        RequestIcomModeUnsafe(addr);
                        // With no learned address, the frequency query is also sent to address 0.
                        // Any reply's sender byte is then stored by HandleIcomFrame, so a rig that
                        // does not sit at the model default can still be found.
                        if (detectedIcomRadioAddress == 0) RequestIcomFrequencyUnsafe(0);
                    }
                }
                else
                {
                    // These are the same first two queries OnRadioPollTimer sends on each tick.
                    WriteRawCatCommand(StringTable.StringAt76());
                    WriteRawCatCommand(StringTable.StringAt77());
                }

                // Polling starts only after a successful open; the catch path leaves the timer as
                // it was.
                radioPollTimer.Start();
            }
            catch (Exception ex)
            {
                EmitDiagnostic(StringTable.StringAt78(), ex);
                try { if (serialPort != null && serialPort.IsOpen) serialPort.Close(); } catch {}
                EmitLinkState(CatLinkStatus.PortUnavailable, port, baud);
            }
        }

        /// <summary>
        /// Clears the link-watch counters before stopping, so a later Connect does not inherit a
        /// pending LinkLost. Reports Disconnected with StringAt52 and baud 0.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                ResetLinkWatch();
                if (radioPollTimer != null) radioPollTimer.Stop();
                if (serialPort != null && serialPort.IsOpen) serialPort.Close();
                EmitLinkState(CatLinkStatus.Disconnected, StringTable.StringAt52(), 0);
            }
            catch (Exception ex) { EmitDiagnostic(StringTable.StringAt79(), ex); }
        }

        /// <summary>
        /// Does nothing while the port is closed and reports write failures through Diagnostic. C#
        /// locks are re-entrant, so SendMode can call this while it already holds txLock.
        /// </summary>
        public void WriteRawCatCommand(string cmd)
        {
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    lock (txLock)
                    {
                        Write(cmd);
                    }
                }
            }
            catch (Exception ex) { EmitDiagnostic(StringTable.StringAt80(), ex); }
        }

        /// <summary>
        /// Takes no lock and lets exceptions through, so callers hold txLock and catch errors
        /// themselves. Encoding.ASCII replaces non-ASCII characters with '?'.
        /// </summary>
        void Write(string cmd)
        {
            if (string.IsNullOrEmpty(cmd) || serialPort == null || !serialPort.IsOpen) return;
            byte[] data = Encoding.ASCII.GetBytes(cmd);
            serialPort.Write(data, 0, data.Length);
            Action<string> transmitted = CommandTransmitted;
            if (transmitted != null) transmitted(cmd);
        }

        /// <summary>
        /// The locking, exception-reporting wrapper around WriteBinaryUnsafe, used when the caller
        /// does not already hold txLock.
        /// </summary>
        void Write(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            try
            {
                lock (txLock)
                {
                    WriteBinaryUnsafe(data);
                }
            }
            catch (Exception ex) { EmitDiagnostic(StringTable.StringAt81(), ex); }
        }

        /// <summary>
        /// Silently skips empty data or a closed port. Exceptions from SerialPort.Write reach the
        /// caller.
        /// </summary>
        void WriteBinaryUnsafe(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            if (serialPort == null || !serialPort.IsOpen) return;
            serialPort.Write(data, 0, data.Length);
            Action<string> transmitted = CommandTransmitted;
            if (transmitted != null) transmitted(BytesForLog(data));
        }

        /// <summary>
        /// Formats at most 32 bytes, each with StringAt82 and separated by spaces, and appends
        /// StringAt83 when more were sent. For example, a 40-byte write logs 32 values plus the
        /// marker. Null or empty data gives StringAt52.
        /// </summary>
        static string BytesForLog(byte[] data)
        {
            if (data == null || data.Length == 0) return StringTable.StringAt52();
            int n = Math.Min(data.Length, 32);
            var sb = new StringBuilder(n * 3);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString(StringTable.StringAt82(), CultureInfo.InvariantCulture));
            }
            if (data.Length > n) sb.Append(StringTable.StringAt83());
            return sb.ToString();
        }

        void ConfigureSerialLineSafeDefaults()
        {
            serialPort.DtrEnable = true;
            serialPort.RtsEnable = true;
            serialPort.Handshake = Handshake.None;
        }

        /// <summary>
        /// Counts the error as line activity, so the link is not called lost. It then throws away
        /// the driver's input and any partial binary frame, so corrupted bytes are not joined to
        /// the next frame.
        /// </summary>
        void OnSerialError(object sender, SerialErrorReceivedEventArgs e)
        {
            try
            {
                NoteDataReceived();
                lock (txLock)
                {
                    if (serialPort != null && serialPort.IsOpen)
                    {
                        serialPort.DiscardInBuffer();
                    }
                }
                lock (receiveLock)
                {
                    icomRxBuffer.Clear();
                }
            }
            catch (Exception ex) { EmitDiagnostic(StringTable.StringAt84(), ex); }
        }

        /// <summary>
        /// A control-line change also counts as activity for the link watch.
        /// </summary>
        void OnSerialPinChanged(object sender, SerialPinChangedEventArgs e)
        {
            NoteDataReceived();
        }

        /// <summary>
        /// Flush stale inbound CAT lines and frames before a new value is requested from the rig.
        /// </summary>
        public void DiscardReceiveBuffer()
        {
            // The driver discard runs under txLock, so it cannot cut into a read that OnSerialData
            // is doing. Both parse buffers are emptied under receiveLock.
            try
            {
                lock (txLock)
                {
                    if (serialPort != null && serialPort.IsOpen)
                    {
                        serialPort.DiscardInBuffer();
                    }
                }
                lock (receiveLock)
                {
                    rxBuffer.Clear();
                    icomRxBuffer.Clear();
                }
            }
            catch (Exception ex) { EmitDiagnostic(StringTable.StringAt85(), ex); }
        }

        /// <summary>
        /// Writes ten FE bytes and then blocks for 50 ms. The caller already holds txLock, because
        /// this goes through WriteBinaryUnsafe.
        /// </summary>
        void EnsureIcomReceiveSyncUnsafe()
        {
            byte[] preamble = new byte[10];
            for (int i = 0; i < preamble.Length; i++)
            {
                preamble[i] = ICOM_PREAMBLE;
            }
            WriteBinaryUnsafe(preamble);
            Thread.Sleep(50);
        }

        /// <summary>
        /// With no mode, the hold lasts 750 ms.
        /// </summary>
        public void SendFrequency(long hz)
        {
            SendFrequencyAndMode(hz, null);
        }

        public void SendFrequencyAndMode(long hz, string mode)
        {
            // The hold flag and timestamp stop the poll timer and incoming frequency reports from
            // reverting the display while the new frequency takes effect. The hold is 750 ms for a
            // frequency alone and 1200 ms when a mode follows; the timestamp ends early once the
            // read-back is requested, so the radio's reply to it is taken.
            spotClickHolding = true;
            int clickHoldMs = string.IsNullOrWhiteSpace(mode) ? 750 : 1200;
            spotClickHoldUntilUtc = DateTime.UtcNow.AddMilliseconds(clickHoldMs);
            // Clears input queued before the change, so an old report is not read as the new
            // state.
            DiscardReceiveBuffer();
            lock (receiveLock)
            {
                rxBuffer.Clear();
            }

            if (IsIcomCat())
            {
                // The writes run on a pool thread, so the 50 ms pauses do not block the caller.
                // Holding txLock keeps the frequency frame, the mode frame and the read-back
                // together with nothing in between.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        lock (txLock)
                        {
                            byte addr = EnsureIcomRadioAddressUnsafe();
                            WriteBinaryUnsafe(IcomFrequencyFrame(addr, hz));
                            if (!string.IsNullOrWhiteSpace(mode))
                            {
                                // Leaves 50 ms between the frequency frame and the mode frame.
                                Thread.Sleep(50);
                                // Any non-blank mode gets a code here, because IcomModeCode falls
                                // back to 1 for names it does not know.
                                byte? code = IcomModeCode(mode);
                                if (code.HasValue)
                                    WriteBinaryUnsafe(IcomModeFrame(addr, code.Value));
                            }
                            Thread.Sleep(50);
                            // Ends the timestamp hold just before the read-back query, so the
                            // radio's answer passes the check in HandleIcomFrame. spotClickHolding
                            // stays set, so the poll timer keeps quiet until the one-shot timer
                            // fires.
                            spotClickHoldUntilUtc = DateTime.UtcNow;
                            RequestIcomFrequencyUnsafe(addr);
                        }
                    }
                    catch (Exception ex)
                    {
                        EmitDiagnostic(StringTable.StringAt2930(), ex);
                    }
                });
            }
            else
            {
                // Both commands are built on the calling thread, so the providers and the digit
                // count are read there and not on the pool thread.
                string frequencyCommand = FormatFrequencyCommand(hz);
                string modeCommand = string.IsNullOrWhiteSpace(mode) ? null : FormatModeCommand(mode);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        lock (txLock)
                        {
                            Write(frequencyCommand);
                            if (!string.IsNullOrEmpty(modeCommand))
                            {
                                Thread.Sleep(50);
                                Write(modeCommand);
                            }
                            Thread.Sleep(50);
                            spotClickHoldUntilUtc = DateTime.UtcNow;
                            // The read-back uses the same query that Connect and each poll send
                            // first. Its reply is accepted now that spotClickHoldUntilUtc has
                            // passed.
                            Write(StringTable.StringAt76());
                        }
                    }
                    catch (Exception ex)
                    {
                        EmitDiagnostic(StringTable.StringAt2930(), ex);
                    }
                });
            }

            // A one-shot UI timer clears spotClickHolding and disposes itself after the hold.
            // spotClickHoldUntilUtc expires by time or at the read-back request.
            System.Windows.Forms.Timer holdTimer = new System.Windows.Forms.Timer { Interval = clickHoldMs };
            // Runs on the UI thread that created the timer. The closure captures holdTimer so the
            // handler can stop and dispose its own timer.
            holdTimer.Tick += delegate
            {
                try
                {
                    spotClickHolding = false;
                    holdTimer.Stop();
                    holdTimer.Dispose();
                }
                catch (Exception ex)
                {
                    EmitDiagnostic(StringTable.StringAt2931(), ex);
                }
            };
            holdTimer.Start();
        }

        /// <summary>
        /// Changes only the mode and sets no hold window. It returns early when FormatModeCommand
        /// yields null, which happens for a blank mode on either path.
        /// </summary>
        public void SendMode(string mode)
        {
            string command = FormatModeCommand(mode);
            if (string.IsNullOrEmpty(command))
                return;

            if (IsIcomCat())
            {
                byte? code = IcomModeCode(mode);
                if (!code.HasValue)
                    return;

                // The address is resolved before txLock is taken; the binary frame is then written
                // through the locking Write overload.
                byte addr = EnsureIcomRadioAddressUnsafe();
                lock (txLock)
                {
                    Write(IcomModeFrame(addr, code.Value));
                }
                return;
            }

            lock (txLock)
            {
                WriteRawCatCommand(command);
            }
        }

        /// <summary>
        /// With IsYaesuCat true, hz is formatted with StringAt87 followed by the digit count, so
        /// the field width follows GetYaesuFrequencyDigitCount. All other ASCII rigs use the fixed
        /// format StringAt89. Both are wrapped in StringAt86 and StringAt88.
        /// </summary>
        string FormatFrequencyCommand(long hz)
        {
            if (IsYaesuCat())
            {
                int digits = GetYaesuFrequencyDigitCount();
                return StringTable.StringAt86() + hz.ToString(StringTable.StringAt87() + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + StringTable.StringAt88();
            }
            return StringTable.StringAt86() + hz.ToString(StringTable.StringAt89(), CultureInfo.InvariantCulture) + StringTable.StringAt88();
        }

        /// <summary>
        /// Yaesu ASCII frequency digit count: 8 for models that use the short frequency field, 9 for other Yaesu CAT rigs.
        /// </summary>
        public static int GetYaesuFrequencyDigitCount(string rigModel)
        {
            string model = (rigModel ?? StringTable.StringAt52()).Trim().ToUpperInvariant();
            if (model.Length == 0) return 9;

            if (model.Contains(StringTable.StringAt90()) || model.Contains(StringTable.StringAt91())
                || model.Contains(StringTable.StringAt92()) || model.Contains(StringTable.StringAt93())
                || model.Contains(StringTable.StringAt94()) || model.Contains(StringTable.StringAt95())
                || model.Contains(StringTable.StringAt96()) || model.Contains(StringTable.StringAt97())
                || model.Contains(StringTable.StringAt98()) || model.Contains(StringTable.StringAt99())
                || model.Contains(StringTable.StringAt100()) || model.Contains(StringTable.StringAt101())
                || model.Contains(StringTable.StringAt102()) || model.Contains(StringTable.StringAt103())
                || model.Contains(StringTable.StringAt104()) || model.Contains(StringTable.StringAt105())
                || model.Contains(StringTable.StringAt106()))
                return 8;

            return 9;
        }

        /// <summary>
        /// A digit count learned from the rig wins over the model table. Any other stored value,
        /// including 0, falls through to the lookup, and a provider exception gives 9.
        /// </summary>
        int GetYaesuFrequencyDigitCount()
        {
            if (yaesuFrequencyDigits == 8 || yaesuFrequencyDigits == 9)
                return yaesuFrequencyDigits;

            try
            {
                string model = RigModelProvider != null ? (RigModelProvider() ?? StringTable.StringAt52()) : StringTable.StringAt52();
                return GetYaesuFrequencyDigitCount(model);
            }
            catch
            {
                return 9;
            }
        }

        /// <summary>
        /// Learns from the length of a stripped frequency field. For example, an 8-character field
        /// sets 8, and 9 or more sets 9. Shorter fields, and non-Yaesu rigs, leave the value
        /// unchanged.
        /// </summary>
        void LearnYaesuFrequencyDigits(string vfoField)
        {
            if (!IsYaesuCat() || string.IsNullOrEmpty(vfoField)) return;
            if (vfoField.Length == 8)
            {
                yaesuFrequencyDigits = 8;
                return;
            }
            if (vfoField.Length >= 9)
                yaesuFrequencyDigits = 9;
        }

        /// <summary>
        /// Trims and upper-cases the mode, then computes all the flags and checks them in a fixed
        /// order; the first match chooses the command. Blank input returns null, and every other
        /// input returns a command.
        /// </summary>
        string FormatModeCommand(string mode)
        {
            string normalized = (mode ?? StringTable.StringAt52()).Trim().ToUpperInvariant();
            if (normalized.Length == 0)
                return null;

            bool isLsb = normalized == StringTable.StringAt107();
            bool isCw = normalized.Contains(StringTable.StringAt108());
            bool isFm = normalized == StringTable.StringAt109();
            bool isAm = normalized == StringTable.StringAt110();
            bool isRtty = normalized.Contains(StringTable.StringAt111()) || normalized == StringTable.StringAt112();
            bool isData = normalized.Contains(StringTable.StringAt113()) || normalized.Contains(StringTable.StringAt114())
                || normalized.Contains(StringTable.StringAt115()) || normalized.Contains(StringTable.StringAt116())
                || normalized.Contains(StringTable.StringAt117());
            // The lower-sideband RTTY variant is chosen when StringAt107 appears, or when neither
            // StringAt118 nor StringAt119 appears. A bare RTTY name therefore counts as the lower
            // variant.
            bool isRttyLower = isRtty && (normalized.Contains(StringTable.StringAt107())
                || !normalized.Contains(StringTable.StringAt118()) && !normalized.Contains(StringTable.StringAt119()));
            bool isDataFm = isData && isFm;

            // The Yaesu table checks CW with StringAt121 before plain CW, and FM without data
            // before the data forms. An unmatched name falls back to StringAt131.
            if (IsYaesuCat())
            {
                if (isLsb) return StringTable.StringAt120();
                if (isCw && normalized.Contains(StringTable.StringAt121())) return StringTable.StringAt122();
                if (isCw) return StringTable.StringAt123();
                if (isFm && !isData) return StringTable.StringAt124();
                if (isAm) return StringTable.StringAt125();
                if (isRttyLower) return StringTable.StringAt126();
                if (isRtty) return StringTable.StringAt127();
                if (isDataFm) return StringTable.StringAt128();
                if (isData && isLsb) return StringTable.StringAt129();
                if (isData) return StringTable.StringAt130();
                return StringTable.StringAt131();
            }

            // Other rigs ignore the data flags and the sideband split, and an unmatched name falls
            // back to StringAt137.
            if (isLsb) return StringTable.StringAt132();
            if (isCw) return StringTable.StringAt133();
            if (isFm) return StringTable.StringAt134();
            if (isAm) return StringTable.StringAt135();
            if (isRtty) return StringTable.StringAt136();
            return StringTable.StringAt137();
        }

        /// <summary>
        /// Runs only once. Each step sits in its own try block, so a failure in one does not stop
        /// the rest. Disconnect raises a Disconnected event during disposal.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { Disconnect(); } catch {}
            try { if (radioPollTimer != null) { radioPollTimer.Tick -= OnRadioPollTimer; radioPollTimer.Dispose(); radioPollTimer = null; } } catch {}
            try
            {
                if (serialPort != null)
                {
                    serialPort.DataReceived -= OnSerialData;
                    serialPort.ErrorReceived -= OnSerialError;
                    serialPort.PinChanged -= OnSerialPinChanged;
                    if (serialPort.IsOpen) serialPort.Close();
                    serialPort.Dispose();
                    serialPort = null;
                }
            }
            catch {}
        }

        /// <summary>
        /// Every 250 ms, a closed port resets the link watch. While a hold is active the tick is
        /// skipped entirely, so hold time never counts as silence. After that, the link watch runs
        /// and the queries go out under txLock.
        /// </summary>
        void OnRadioPollTimer(object sender, EventArgs e)
        {
            try
            {
                if (serialPort == null || !serialPort.IsOpen)
                {
                    ResetLinkWatch();
                    return;
                }

                if (spotClickHolding || DateTime.UtcNow < spotClickHoldUntilUtc)
                    return;

                // A null provider means no user hold.
                DateTime holdUntil = UserFrequencyHoldUntil != null ? UserFrequencyHoldUntil() : DateTime.MinValue;
                if (DateTime.UtcNow < holdUntil)
                    return;

                // The watch runs before this tick's queries, so it judges the replies to the
                // previous tick's queries.
                CheckLinkWatch();

                lock (txLock)
                {
                    if (IsIcomCat())
                    {
                        byte addr = EnsureIcomRadioAddressUnsafe();
                        RequestIcomFrequencyUnsafe(addr);
                        RequestIcomModeUnsafe(addr);
                        if (detectedIcomRadioAddress == 0) RequestIcomFrequencyUnsafe(0);
                    }
                    else
                    {
                        // ASCII rigs get the same two queries on every tick, plus StringAt138 for
                        // Yaesu or StringAt139 for Kenwood. Yaesu is tested first.
                        Write(StringTable.StringAt76());
                        Write(StringTable.StringAt77());
                        if (IsYaesuCat())
                            Write(StringTable.StringAt138());
                        else if (IsKenwoodCat())
                            Write(StringTable.StringAt139());
                    }
                }
            }
            catch (Exception ex)
            {
                EmitDiagnostic(StringTable.StringAt140(), ex);
            }
        }

        /// <summary>
        /// Never returns null: a missing provider, a null result or an exception gives StringAt52.
        /// </summary>
        string ProtocolFamily()
        {
            try
            {
                return ProtocolFamilyProvider != null ? (ProtocolFamilyProvider() ?? StringTable.StringAt52()) : StringTable.StringAt52();
            }
            catch
            {
                return StringTable.StringAt52();
            }
        }

        /// <summary>
        /// Matches StringAt141 anywhere in the protocol family or the model, or StringAt142 in the
        /// model, ignoring case.
        /// </summary>
        bool IsYaesuCat()
        {
            if (ProtocolFamily().IndexOf(StringTable.StringAt141(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            string model = RigModel();
            if (model.IndexOf(StringTable.StringAt141(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (model.IndexOf(StringTable.StringAt142(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Looks only at the protocol family, using three exact matches and two substring matches,
        /// all ignoring case.
        /// </summary>
        bool IsKenwoodCat()
        {
            string protocol = ProtocolFamily();
            if (string.Equals(protocol, StringTable.StringAt143(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(protocol, StringTable.StringAt144(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (protocol.IndexOf(StringTable.StringAt145(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (protocol.IndexOf(StringTable.StringAt146(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (string.Equals(protocol, StringTable.StringAt147(), StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// Callers test this before the ASCII families, so a rig that also matches IsYaesuCat still
        /// takes the binary path.
        /// </summary>
        bool IsIcomCat()
        {
            if (ProtocolFamily().IndexOf(StringTable.StringAt148(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            string model = RigModel();
            if (model.IndexOf(StringTable.StringAt148(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (model.IndexOf(StringTable.StringAt149(), StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        string RigModel()
        {
            try
            {
                return RigModelProvider != null ? (RigModelProvider() ?? StringTable.StringAt52()) : StringTable.StringAt52();
            }
            catch
            {
                return StringTable.StringAt52();
            }
        }

        /// <summary>
        /// The first matching substring wins, so the order matters when one model name contains
        /// another's key. An unmatched or empty model gets 0x94.
        /// </summary>
        byte DefaultIcomAddressForModel(string rigModel)
        {
            string model = (rigModel ?? StringTable.StringAt52()).Trim().ToUpperInvariant();
            if (model.Contains(StringTable.StringAt150())) return 0xB2;
            if (model.Contains(StringTable.StringAt151())) return 0x98;
            if (model.Contains(StringTable.StringAt152())) return 0x94;
            if (model.Contains(StringTable.StringAt153())) return 0xA2;
            if (model.Contains(StringTable.StringAt154())) return 0xAC;
            if (model.Contains(StringTable.StringAt155())) return 0xA4;
            if (model.Contains(StringTable.StringAt156())) return 0x8E;
            if (model.Contains(StringTable.StringAt157())) return 0x7A;
            if (model.Contains(StringTable.StringAt158())) return 0x80;
            if (model.Contains(StringTable.StringAt159())) return 0x76;
            if (model.Contains(StringTable.StringAt160())) return 0x88;
            if (model.Contains(StringTable.StringAt161())) return 0x7C;
            return 0x94;
        }

        /// <summary>
        /// Never returns 0, because every table default is non-zero; address 0 only goes out where
        /// Connect and the poll timer pass it on purpose.
        /// </summary>
        byte EnsureIcomRadioAddressUnsafe()
        {
            if (detectedIcomRadioAddress != 0)
                return detectedIcomRadioAddress;
            return DefaultIcomAddressForModel(RigModel());
        }

        /// <summary>
        /// A six-byte query with no data, command 0x03. HandleIcomFrame accepts its reply.
        /// </summary>
        void RequestIcomFrequencyUnsafe(byte radioAddr)
        {
            WriteBinaryUnsafe(new byte[] { ICOM_PREAMBLE, ICOM_PREAMBLE, radioAddr, ICOM_PC_CONTROLLER_ADDRESS, 0x03, ICOM_END_OF_MESSAGE });
        }

        /// <summary>
        /// The matching mode query, command 0x04, also with no data.
        /// </summary>
        void RequestIcomModeUnsafe(byte radioAddr)
        {
            WriteBinaryUnsafe(new byte[] { ICOM_PREAMBLE, ICOM_PREAMBLE, radioAddr, ICOM_PC_CONTROLLER_ADDRESS, 0x04, ICOM_END_OF_MESSAGE });
        }

        /// <summary>
        /// Clamps hz to 0..9,999,999,999, the largest value that fits in ten BCD digits. For
        /// example, 14,074,000 Hz splits from the lowest pair upward into 00 40 07 14 00, which
        /// gives FE FE addr E0 05 00 40 07 14 00 FD.
        /// </summary>
        static byte[] IcomFrequencyFrame(byte radioAddr, long hz)
        {
            if (hz < 0L) hz = 0L;
            if (hz > 9999999999L) hz = 9999999999L;

            byte[] frame = new byte[11];
            frame[0] = ICOM_PREAMBLE;
            frame[1] = ICOM_PREAMBLE;
            frame[2] = radioAddr;
            frame[3] = ICOM_PC_CONTROLLER_ADDRESS;
            frame[4] = 0x05;

            // Icom frequency payload is little-endian BCD, 5 bytes.
            long n = hz;
            for (int i = 0; i < 5; i++)
            {
                int pair = (int)(n % 100L);
                n /= 100L;
                int tens = pair / 10;
                int units = pair % 10;
                frame[5 + i] = (byte)((tens << 4) | units);
            }
            frame[10] = ICOM_END_OF_MESSAGE;
            return frame;
        }

        static byte[] IcomModeFrame(byte radioAddr, byte modeCode)
        {
            return new byte[] { ICOM_PREAMBLE, ICOM_PREAMBLE, radioAddr, ICOM_PC_CONTROLLER_ADDRESS, 0x06, modeCode, ICOM_END_OF_MESSAGE };
        }

        /// <summary>
        /// Reads the five bytes from offset+4 down to offset, so the most significant pair comes
        /// first. For example, 00 40 07 14 00 builds 0, 14, 1407, 140740 and then 14,074,000. Any
        /// nibble above 9 returns -1, which the caller's range check rejects.
        /// </summary>
        static long ParseIcomBcdFrequency(byte[] frame, int offset)
        {
            long hz = 0L;
            for (int i = 4; i >= 0; i--)
            {
                byte b = frame[offset + i];
                int high = (b >> 4) & 0x0F;
                int low = b & 0x0F;
                if (high > 9 || low > 9)
                    return -1L;
                hz = hz * 100L + high * 10 + low;
            }
            return hz;
        }

        /// <summary>
        /// Uses exact matches for most names, a substring match for StringAt108 and a
        /// substring-or-exact test for the RTTY names. Any other non-blank name gives 1, and only
        /// blank input gives null.
        /// </summary>
        static byte? IcomModeCode(string mode)
        {
            string n = (mode ?? StringTable.StringAt52()).Trim().ToUpperInvariant();
            if (n.Length == 0) return null;
            if (n == StringTable.StringAt107()) return 0;
            if (n == StringTable.StringAt118()) return 1;
            if (n == StringTable.StringAt110()) return 2;
            if (n.Contains(StringTable.StringAt108())) return 3;
            if (n.Contains(StringTable.StringAt111()) || n == StringTable.StringAt112()) return 4;
            if (n == StringTable.StringAt109()) return 5;
            return 1;
        }

        /// <summary>
        /// Maps codes 0 to 8. Codes 6, 7 and 8 fold into the names of 5, 3 and 1, and anything else
        /// returns StringAt52.
        /// </summary>
        static string IcomModeName(byte code)
        {
            switch (code)
            {
                case 0: return StringTable.StringAt107();
                case 1: return StringTable.StringAt118();
                case 2: return StringTable.StringAt110();
                case 3: return StringTable.StringAt108();
                case 4: return StringTable.StringAt111();
                case 5: return StringTable.StringAt109();
                case 6: return StringTable.StringAt109();
                case 7: return StringTable.StringAt108();
                case 8: return StringTable.StringAt118();
                default: return StringTable.StringAt52();
            }
        }

        /// <summary>
        /// Clears every counter. Setting lastBaseStreamHash to 0 makes the next check treat the
        /// stream as new.
        /// </summary>
        void ResetLinkWatch()
        {
            try
            {
                Interlocked.Exchange(ref idlePollTicks, 0);
                Interlocked.Exchange(ref validReplySeen, 0);
                Interlocked.Exchange(ref linkLostReported, 0);
                lastBaseStreamHash = 0;
            }
            catch {}
        }

        /// <summary>
        /// Always counts as activity, but marks a valid reply only while the port is open.
        /// </summary>
        void NoteValidReply()
        {
            NoteDataReceived();
            try
            {
                if (serialPort == null || !serialPort.IsOpen)
                    return;
                Interlocked.Exchange(ref validReplySeen, 1);
            }
            catch {}
        }

        /// <summary>
        /// Clears the idle count at once. If LinkLost had been reported, Online is emitted straight
        /// away without waiting for a tick, and the Exchange makes sure only one caller emits it.
        /// </summary>
        void NoteDataReceived()
        {
            try
            {
                Interlocked.Exchange(ref dataSeen, 1);
                Interlocked.Exchange(ref idlePollTicks, 0);
                if (Interlocked.Exchange(ref linkLostReported, 0) == 1)
                    EmitLinkRestored();
            }
            catch {}
        }

        /// <summary>
        /// Runs once per poll tick. A reply or any data since the last tick resets the count;
        /// otherwise the count rises by one.
        /// </summary>
        void CheckLinkWatch()
        {
            try
            {
                // An exception or a zero hash skips the tick without counting it as silent.
                int streamHash = 0;
                try
                {
                    if (serialPort != null && serialPort.IsOpen && serialPort.BaseStream != null)
                        streamHash = RuntimeHelpers.GetHashCode(serialPort.BaseStream);
                }
                catch
                {
                    return;
                }
                if (streamHash == 0)
                    return;

                // A new BaseStream identity means the port was reopened, so the idle count and the
                // lost flag start over.
                if (streamHash != lastBaseStreamHash)
                {
                    lastBaseStreamHash = streamHash;
                    Interlocked.Exchange(ref idlePollTicks, 0);
                    Interlocked.Exchange(ref linkLostReported, 0);
                }

                // Both flags are read and cleared in the same step, so each tick only sees
                // activity since the previous tick.
                bool replied = Interlocked.Exchange(ref validReplySeen, 0) == 1;
                bool received = Interlocked.Exchange(ref dataSeen, 0) == 1;
                if (replied || received)
                {
                    Interlocked.Exchange(ref idlePollTicks, 0);
                    if (Interlocked.Exchange(ref linkLostReported, 0) == 1)
                        EmitLinkRestored();
                }
                else if (Interlocked.Increment(ref idlePollTicks) >= 20 && Interlocked.Exchange(ref linkLostReported, 1) == 0)
                {
                    // 20 silent polling ticks (5 s) report the link lost once, while the port
                    // stays open. The next reply or data restores it.
                    EmitLinkState(CatLinkStatus.LinkLost, serialPort.PortName, serialPort.BaudRate);
                }
            }
            catch {}
        }

        /// <summary>
        /// Uses the open port's name and baud rate. If the port is closed or cannot be read, it
        /// falls back to StringAt52 and 0.
        /// </summary>
        void EmitLinkRestored()
        {
            string port = StringTable.StringAt52();
            int baud = 0;
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    port = serialPort.PortName;
                    baud = serialPort.BaudRate;
                }
            }
            catch {}
            EmitLinkState(CatLinkStatus.Online, port, baud);
        }

        void EmitLinkState(CatLinkStatus status, string port, int baud)
        {
            // Copying the delegate first keeps an unsubscribe between the check and the call from
            // causing a null invocation.
            Action<CatLinkStatus,string,int> handler = LinkStateChanged;
            if (handler != null) handler(status, port ?? StringTable.StringAt52(), baud);
        }

        void EmitDiagnostic(string message, Exception ex)
        {
            Action<string,Exception> handler = Diagnostic;
            if (handler != null) handler(message, ex);
        }

        /// <summary>
        /// Runs on SerialPort's event thread. The IsIcomCat path reads raw bytes and the other path
        /// reads text. Both read under txLock, then parse under receiveLock, and raise events only
        /// after the locks are released.
        /// </summary>
        void OnSerialData(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                if (serialPort == null || !serialPort.IsOpen)
                    return;

                if (IsIcomCat())
                {
                    byte[] data;
                    lock (txLock)
                    {
                        try
                        {
                            // Reads exactly the bytes reported as available. Zero, or a read
                            // timeout, ends the event with nothing parsed.
                            int available = serialPort.BytesToRead;
                            if (available <= 0)
                                return;
                            data = new byte[available];
                            serialPort.Read(data, 0, available);
                        }
                        catch (TimeoutException)
                        {
                            return;
                        }
                    }
                    if (data == null || data.Length == 0)
                        return;

                    // Any received bytes count as activity, even if they never form a valid frame.
                    NoteDataReceived();
                    List<byte[]> frames;
                    // Frames are taken out under receiveLock, then handled outside it, so event
                    // handlers never run while the buffer is locked.
                    lock (receiveLock)
                    {
                        frames = ExtractIcomFrames(data);
                    }
                    foreach (byte[] frame in frames)
                    {
                        HandleIcomFrame(frame);
                    }
                    return;
                }

                string text;
                lock (txLock)
                {
                    try
                    {
                        text = serialPort.ReadExisting();
                    }
                    catch (TimeoutException)
                    {
                        return;
                    }
                }
                if (string.IsNullOrEmpty(text))
                    return;

                NoteDataReceived();
                var lines = new List<string>();
                lock (receiveLock)
                {
                    // Once the buffer passes 4096 characters, only the newest 2048 are kept.
                    rxBuffer.Append(text);
                    if (rxBuffer.Length > 4096)
                        rxBuffer.Remove(0, rxBuffer.Length - 2048);

                    string buffered = rxBuffer.ToString();
                    int start = 0;
                    // Splits on ';', CR and LF and skips empty pieces. For example, "AB12;CD"
                    // yields the line "AB12" and keeps "CD" for the next event.
                    for (int i = 0; i < buffered.Length; i++)
                    {
                        char ch = buffered[i];
                        if (ch == ';' || ch == '\r' || ch == '\n')
                        {
                            if (i > start)
                                lines.Add(buffered.Substring(start, i - start));
                            start = i + 1;
                        }
                    }
                    rxBuffer.Clear();
                    if (start < buffered.Length)
                        rxBuffer.Append(buffered.Substring(start));
                }
                foreach (string line in lines)
                {
                    // Each line is trimmed before dispatch.
                    HandleAsciiLine(line.Trim());
                }
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                EmitDiagnostic(StringTable.StringAt162(), ex);
            }
        }

        /// <summary>
        /// Appends the new bytes. If the buffer passes 4096, SalvageIcomOverflow shrinks it, and
        /// then complete frames are taken until none are left.
        /// </summary>
        List<byte[]> ExtractIcomFrames(byte[] data)
        {
            var frames = new List<byte[]>();
            icomRxBuffer.AddRange(data);
            if (icomRxBuffer.Count > 4096)
                frames.AddRange(SalvageIcomOverflow());

            byte[] frame;
            while (TryTakeIcomFrame(out frame))
            {
                frames.Add(frame);
            }
            return frames;
        }

        /// <summary>
        /// Keeps at most the last complete frame and drops everything up to its FD, leaving only
        /// bytes that may start a new frame. Any earlier complete frames in the buffer are lost.
        /// </summary>
        List<byte[]> SalvageIcomOverflow()
        {
            var frames = new List<byte[]>();
            int end = -1;
            for (int i = icomRxBuffer.Count - 1; i >= 0; i--)
            {
                if (icomRxBuffer[i] == ICOM_END_OF_MESSAGE)
                {
                    end = i;
                    break;
                }
            }
            // With no FD anywhere, only the last 512 bytes remain. The count is above 4096 here,
            // so the removal length is positive.
            if (end < 0)
            {
                icomRxBuffer.RemoveRange(0, icomRxBuffer.Count - 512);
                return frames;
            }

            int start = -1;
            // Searches backward from the last FD for an FE FE pair. The frame is kept only if it
            // spans at least 6 bytes, the smallest full frame.
            for (int i = end - 2; i >= 0; i--)
            {
                if (icomRxBuffer[i] == ICOM_PREAMBLE && i + 1 < icomRxBuffer.Count && icomRxBuffer[i + 1] == ICOM_PREAMBLE)
                {
                    start = i;
                    break;
                }
            }
            if (start >= 0 && end - start + 1 >= 6)
                frames.Add(icomRxBuffer.GetRange(start, end - start + 1).ToArray());

            icomRxBuffer.RemoveRange(0, end + 1);
            return frames;
        }

        /// <summary>
        /// Drops leading bytes until the buffer starts with FE FE, needs at least 6 bytes, and
        /// searches for FD from index 4 on. For example, 00 FE FE 94 E0 03 FD loses the 00 and
        /// yields a 6-byte frame. Without an FD, the bytes wait for the next event.
        /// </summary>
        bool TryTakeIcomFrame(out byte[] frame)
        {
            frame = null;
            while (icomRxBuffer.Count >= 2 && (icomRxBuffer[0] != ICOM_PREAMBLE || icomRxBuffer[1] != ICOM_PREAMBLE))
            {
                icomRxBuffer.RemoveAt(0);
            }
            if (icomRxBuffer.Count < 6)
                return false;

            int end = -1;
            for (int i = 4; i < icomRxBuffer.Count; i++)
            {
                if (icomRxBuffer[i] == ICOM_END_OF_MESSAGE)
                {
                    end = i;
                    break;
                }
            }
            if (end < 0)
                return false;

            frame = icomRxBuffer.GetRange(0, end + 1).ToArray();
            icomRxBuffer.RemoveRange(0, end + 1);
            return true;
        }

        /// <summary>
        /// Frames that fail the length or framing checks are dropped before any address learning.
        /// </summary>
        void HandleIcomFrame(byte[] frame)
        {
            if (frame == null || frame.Length < 6)
                return;
            if (frame[0] != ICOM_PREAMBLE || frame[1] != ICOM_PREAMBLE || frame[frame.Length - 1] != ICOM_END_OF_MESSAGE)
                return;

            byte to = frame[2];
            byte from = frame[3];
            byte command = frame[4];

            // The sender byte of every frame that does not come from E0 or 0 becomes the learned
            // radio address.
            if (from != ICOM_PC_CONTROLLER_ADDRESS && from != 0)
                detectedIcomRadioAddress = from;
            byte radioAddr = EnsureIcomRadioAddressUnsafe();

            // Echo of our own command on the shared CI-V bus.
            if (from == ICOM_PC_CONTROLLER_ADDRESS)
            {
                // Echoes count as activity but are never parsed as radio state.
                if (to == radioAddr || to == 0)
                {
                    NoteDataReceived();
                    return;
                }
            }

            if (command == 0xFA)
                return;

            // Accepts only frames from the current radio address that are sent to the controller
            // or to address 0.
            bool toController = to == ICOM_PC_CONTROLLER_ADDRESS && from == radioAddr;
            bool broadcast = to == 0 && from == radioAddr;
            if (!toController && !broadcast)
                return;

            // 0x03 and 0x04 answer the queries this class sends; 0x00 and 0x01 are handled the
            // same way.
            bool isFrequency = command == 0x03 || command == 0x00;
            bool isMode = command == 0x04 || command == 0x01;
            if (!isFrequency && !isMode)
                return;

            if (isFrequency)
            {
                // During the hold, frequency frames are dropped, but mode frames still pass.
                if (DateTime.UtcNow < spotClickHoldUntilUtc)
                    return;
                // A frequency frame needs 11 bytes: five header bytes, five BCD bytes and FD.
                if (frame.Length < 11)
                    return;
                long hz = ParseIcomBcdFrequency(frame, 5);
                // Keeps 10 kHz to 500 MHz; a BCD error of -1 falls out here as well.
                if (hz < 10000L || hz > 500000000L)
                    return;
                NoteValidReply();
                Action<long> frequencyHandler = FrequencyReceived;
                if (frequencyHandler != null) frequencyHandler(hz);
                return;
            }

            // Only byte 5, the mode code, is read; any later bytes are ignored.
            if (frame.Length < 7)
                return;
            string modeName = IcomModeName(frame[5]);
            if (string.IsNullOrEmpty(modeName))
                return;
            NoteValidReply();
            Action<string> modeHandler = ModeReceived;
            if (modeHandler != null) modeHandler(modeName);
        }

        /// <summary>
        /// Lines matching the StringTable skip entries are dropped first. The rest are dispatched
        /// by prefix: frequency, mode, two meter forms and a long status line. Each accepted value
        /// marks a valid reply.
        /// </summary>
        void HandleAsciiLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return;
            if (line == StringTable.StringAt163() || line.StartsWith(StringTable.StringAt164(), StringComparison.Ordinal))
                return;
            if (line.StartsWith(StringTable.StringAt165(), StringComparison.OrdinalIgnoreCase) && IsYaesuCat())
                return;

            // This is the same prefix FormatFrequencyCommand writes, so a reply can be recognized
            // by it.
            if (line.StartsWith(StringTable.StringAt86(), StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.UtcNow < spotClickHoldUntilUtc)
                    return;
                // Removes everything after the prefix that matches the StringAt166 pattern. Fewer
                // than five characters left means the line is ignored.
                string digits = Regex.Replace(line.Substring(2), StringTable.StringAt166(), StringTable.StringAt52());
                if (digits.Length < 5)
                    return;
                // Yaesu replies teach the digit count from the full field, and only the last nine
                // characters are kept.
                if (IsYaesuCat())
                {
                    LearnYaesuFrequencyDigits(digits);
                    if (digits.Length > 9)
                        digits = digits.Substring(digits.Length - 9);
                }
                long hz;
                if (!long.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out hz))
                    return;
                // For non-Yaesu rigs, eight digits below 10,000,000 are multiplied by ten. For
                // example, "01407400" parses to 1,407,400 and becomes 14,074,000.
                if (!IsYaesuCat() && digits.Length == 8 && hz < 10000000L)
                    hz *= 10L;
                if (hz < 10000L || hz > 500000000L)
                    return;
                NoteValidReply();
                Action<long> frequencyHandler = FrequencyReceived;
                if (frequencyHandler != null) frequencyHandler(hz);
                return;
            }

            // For Yaesu, a body of two or more characters starting with '0' keeps only its last
            // character, and only if it is 0-9 or A-F. Otherwise the stripped code keeps its last
            // two characters. For example, Yaesu "012" gives "2".
            if (line.StartsWith(StringTable.StringAt167(), StringComparison.OrdinalIgnoreCase))
            {
                string body = line.Substring(2).Trim();
                string code;
                if (IsYaesuCat() && body.Length >= 2 && body[0] == '0')
                {
                    char last = char.ToUpperInvariant(body[body.Length - 1]);
                    code = char.IsDigit(last) || (last >= 'A' && last <= 'F')
                        ? last.ToString(CultureInfo.InvariantCulture)
                        : StringTable.StringAt52();
                }
                else
                {
                    code = Regex.Replace(body, StringTable.StringAt166(), StringTable.StringAt52());
                    if (code.Length < 1)
                        return;
                    if (code.Length > 2)
                        code = code.Substring(code.Length - 2);
                }
                if (code.Length < 1)
                    return;
                // The reply counts as valid before the mapping, so an unknown code still keeps the
                // link alive, even though no event is raised for it.
                NoteValidReply();
                string modeName = AsciiModeName(code);
                Action<string> modeHandler = ModeReceived;
                if (modeHandler != null && !string.IsNullOrEmpty(modeName)) modeHandler(modeName);
                return;
            }

            // Needs at least seven characters. Takes the first four characters left after
            // stripping from index 3, so a remainder of "0042" gives 42, clamped to 0..70.
            if (line.StartsWith(StringTable.StringAt168(), StringComparison.OrdinalIgnoreCase) && line.Length >= 7)
            {
                string raw = Regex.Replace(line.Substring(3), StringTable.StringAt166(), StringTable.StringAt52());
                if (raw.Length >= 4)
                    raw = raw.Substring(0, 4);
                int level;
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
                    EmitSMeter(Math.Min(70, Math.Max(0, level)));
                return;
            }

            // Scales a three-digit reading from 0..255 to 0..70. For example, 128 gives
            // round(35.14), which is 35.
            if (line.StartsWith(StringTable.StringAt169(), StringComparison.OrdinalIgnoreCase) && line.Length >= 6)
            {
                string raw = Regex.Replace(line.Substring(3), StringTable.StringAt166(), StringTable.StringAt52());
                int level;
                if (raw.Length >= 3 && int.TryParse(raw.Substring(0, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out level))
                    EmitSMeter(Math.Min(70, Math.Max(0, (int)Math.Round(level / 255d * 70d))));
                return;
            }

            // Only lines of at least 24 characters on Kenwood or Yaesu rigs are used. The mode
            // code is taken from characters 21 to 23, and the frequency hold applies here too.
            if (line.StartsWith(StringTable.StringAt170(), StringComparison.OrdinalIgnoreCase) && line.Length >= 24)
            {
                if (IsKenwoodCat() || IsYaesuCat())
                {
                    if (DateTime.UtcNow < spotClickHoldUntilUtc)
                        return;
                    string code = Regex.Replace(line.Substring(21, 3).Trim(), StringTable.StringAt166(), StringTable.StringAt52());
                    if (code.Length >= 1)
                    {
                        string modeName = AsciiModeName(code.Length > 2 ? code.Substring(code.Length - 2) : code);
                        if (!string.IsNullOrEmpty(modeName))
                        {
                            NoteValidReply();
                            Action<string> modeHandler = ModeReceived;
                            if (modeHandler != null) modeHandler(modeName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A two-character code with a leading '0' loses it, so "07" and "7" match the same case.
        /// Several codes fold into one name, and unlisted codes return StringAt52.
        /// </summary>
        static string AsciiModeName(string code)
        {
            string c = (code ?? StringTable.StringAt52()).Trim();
            if (c.Length == 2 && c[0] == '0')
                c = c.Substring(1);
            switch (c)
            {
                case "1": return StringTable.StringAt107();
                case "2": return StringTable.StringAt118();
                case "3": return StringTable.StringAt108();
                case "4": return StringTable.StringAt109();
                case "5": return StringTable.StringAt110();
                case "6": return StringTable.StringAt111();
                case "7": return StringTable.StringAt108();
                case "8": return StringTable.StringAt118();
                case "9": return StringTable.StringAt111();
                case "A": return StringTable.StringAt109();
                case "C": return StringTable.StringAt118();
                default: return StringTable.StringAt52();
            }
        }

        /// <summary>
        /// Raised from the serial event thread with an already clamped level.
        /// </summary>
        void EmitSMeter(int level)
        {
            Action<int> handler = SMeterReceived;
            if (handler != null) handler(level);
        }
    }
}
