/*
 * Drives an AT-command device over a serial port: Open configures and opens the port, Send writes
 * commands, and the GetResponse family reads text back until a status word or marker ends the
 * reply. Each reader builds the reply in a StringBuilder, retries a bounded number of times after
 * read failures with a sleep between tries, logs the text, raises a received-text event and then
 * discards what is left in the input buffer. Route download reads byte by byte, hands each framed
 * segment to an IProtocolHandler to pre-treat and parse, stores the positions through a route
 * object, and then sends the handler's delete command. All methods share one SerialPort field, so
 * Open must run before any read or write, and Close leaves it null. The event callbacks come from
 * the constructor, and any of them may be null.
 */
using System;
using System.Text.RegularExpressions;
using SRODL.ClassDefinition.SafetyProtocols;
using SRODL.Exceptions.ModemProtocols;
using SRODL.Interfaces;
using SRODL.Interfaces.SafetyProtocols;
using System.IO.Ports;
using System.Threading;
using SafetyRally.Logger;
using SRODL.Interfaces.Rotas;
using SRODL.Events;
using SRODL.ClassDefinition.Rotas;
using SRBL.Rotas;
using System.Text;

namespace HandlerDevice
{
    /// <summary>
    /// Abstract base that holds the port, the log, the timeout and five event callbacks; derived
    /// classes use its public read and write methods to talk to a particular device.
    /// </summary>
    public abstract class SerialDriver
    {
        #region Constants
        /// <summary>
        /// Size in bytes given to both the driver read and write buffers in Open.
        /// </summary>
        private const int BUFFER_SIZE = 16384;
        /// <summary>
        /// Number of 200 ms polls ClearBuffer makes before it gives up waiting for the first byte.
        /// </summary>
        private const int WAIT_DATA_RETRIES = 5;
        #endregion
        #region Pattern Definition - Static
        /// <summary>
        /// Every status pattern is unanchored, so the leading ASCII run adds nothing to a match;
        /// what counts is whitespace, then the keyword, then one whitespace character. Because the
        /// readers append "\n" after each line, a line "OK\r" that follows earlier text gives
        /// "...\nOK\r\n", which matches.
        /// </summary>
        private static readonly Regex rxOK =
           new Regex(@"\s*[\x00-\x7F]*\s+OK\s",
                     RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Plain error reply; needs whitespace before ERROR, so a buffer that starts with the word
        /// does not match.
        /// </summary>
        private static readonly Regex rxERROR1 =
            new Regex(@"\s*[\x00-\x7F]*\s+ERROR\s",
                     RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Numbered error reply, for example " ERROR: 10\r", where the space before ERROR supplies
        /// the required whitespace.
        /// </summary>
        private static readonly Regex rxERROR2 =
            new Regex(@"\s*[\x00-\x7F]*\s+ERROR: \d+\s",
                     RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// READY and SIM PIN replies also end a read in GetResponse and GetResponseIMEI, just as OK
        /// and ERROR do.
        /// </summary>
        private static readonly Regex rxREADY =
            new Regex(@"\s*[\x00-\x7F]*\s+READY\s",
                     RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex rxPIN =
            new Regex(@"\s*[\x00-\x7F]*\s+SIM PIN\s",
                     RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #endregion
        #region Private fields
        /// <summary>
        /// Value in milliseconds, used as both the read and write timeout; it is 30000 when the
        /// shorter constructor is used.
        /// </summary>
        private int Timeout;//timeout usado na comunicação com o modem
        /// <summary>
        /// Baud rate handed to the SerialPort in Open.
        /// </summary>
        private int baud;

        /// <summary>
        /// Name of the port to open, as given to the constructor.
        /// </summary>
        private String portName = "";
        /// <summary>
        /// Null until Open and again after Close; every read, write and buffer method dereferences
        /// it.
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// Debug log that receives the connect, disconnect, sent and received messages.
        /// </summary>
        private ISRLog log;
        //EVENTOS
        private CommandReceivedEventHandler CommandReceivedEvent;
        /// <summary>
        /// Raised by Send before the write, so listeners see a command even when the write then
        /// fails.
        /// </summary>
        private CommandSentEventHandler CommandSentEvent;
        /// <summary>
        /// Raised with raw data lines and route progress text, not with AT replies.
        /// </summary>
        private DataReceivedEventHandler DataReceivedEvent;
        /// <summary>
        /// Only DespoletaDadosEnviados raises this one.
        /// </summary>
        private DataSentEventHandler DataSentEvent;
        /// <summary>
        /// Raised once for each parsed position, both in line reads and in route downloads.
        /// </summary>
        private PositionReceivedEventHandler PositionReceivedEvent;

        #endregion
        #region Public interfaces

        #region Constructors
        /// <summary>
        /// Chains to the full constructor with a 30000 ms timeout.
        /// </summary>
        public SerialDriver(string portName, int baudrate, ISRLog log, CommandReceivedEventHandler CommandReceivedEvent, CommandSentEventHandler CommandSentEvent, DataSentEventHandler DataSentEvent, DataReceivedEventHandler DataReceivedEvent, PositionReceivedEventHandler PosicaoEvent)
            : this(portName, baudrate, log, 30000, CommandReceivedEvent, CommandSentEvent, DataSentEvent, DataReceivedEvent, PosicaoEvent) { }
        /// <summary>
        /// Only stores its arguments; the port itself is not created until Open.
        /// </summary>
        public SerialDriver(string portName, int baudrate, ISRLog log, int timeout, CommandReceivedEventHandler CommandReceivedEvent, CommandSentEventHandler CommandSentEvent, DataSentEventHandler DataSentEvent, DataReceivedEventHandler DataReceivedEvent, PositionReceivedEventHandler PosicaoEvent) {
            this.portName = portName;
            this.baud = baudrate;
            this.log = log;
            this.Timeout = timeout;
            this.CommandReceivedEvent = CommandReceivedEvent;
            this.CommandSentEvent = CommandSentEvent;
            this.DataReceivedEvent = DataReceivedEvent;
            this.DataSentEvent = DataSentEvent;
            this.PositionReceivedEvent = PosicaoEvent;
        }
        #endregion

        #region Device control
        /// <summary>
        /// Opens the serial port and makes the device ready to work.
        /// </summary>
        public void Open() {
            // Builds a new SerialPort each time with 8 data bits, no parity and one stop bit.
            log.Debug("SerialDriver(): Connecting...");
            port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One);
            //LED TURN ON
            port.DtrEnable = true;
            // Keeps zero bytes in the input, so binary route data reaches the byte reader intact.
            port.DiscardNull = false;
            port.ReadBufferSize = BUFFER_SIZE;
            port.WriteBufferSize = BUFFER_SIZE;
            // The read timeout bounds each ReadLine, ReadTo and ReadByte call; when it runs out,
            // the TimeoutException is what the retry loops in the readers catch.
            port.ReadTimeout = Timeout;
            port.WriteTimeout = Timeout;
            // Uses RTS/CTS hardware flow control, so writes wait while the device holds CTS low,
            // up to the write timeout.
            port.Handshake = Handshake.RequestToSend;
            port.Open();
        }
        /// <summary>
        /// Released the serial port and terminate device control.
        /// </summary>
        public void Close() {
            // Close must follow a successful Open; with no port the call fails on the null field.
            log.Debug("SerialDriver(): Disconnecting...");
            // The port is set to null after closing, so any later read or write fails until Open
            // runs again.
            port.Close();
            port = null;
        }
        /// <summary>
        /// Discard procesec data in the buffer.
        /// </summary>
        public void EmptyBuffer() {
            // Drops every byte that has arrived but not been read; each reader calls this last, so
            // anything sent after the terminating line is lost.
            port.DiscardInBuffer();
        }
        /// <summary>
        /// Wait for data and then clears the buffer.
        /// </summary>
        public void ClearBuffer() {
            // Polls every 200 ms and throws after the fifth empty check, so it waits about one
            // second in all for the first byte.
            int retries = WAIT_DATA_RETRIES;
            while (port.BytesToRead == 0) {
                Thread.Sleep(200);
                if (--retries == 0)
                    throw new NoResponseException();
            }
            // A further 200 ms pause lets the rest of a reply arrive before everything is
            // discarded.
            Thread.Sleep(200);
            EmptyBuffer();
        }
        /// <summary>
        /// Skips the indicated number of bytes.
        /// </summary>
        /// <param name="bytes"></param>
        public void SkipBytes(int bytes) {
            // Each ReadByte blocks up to the read timeout, so a short stream stops with a
            // TimeoutException rather than returning early.
            for (int i = 0; i < bytes; ++i) {
                port.ReadByte();
            }
        }
        /// <summary>
        /// Returns true if there is some information awaiting.
        /// </summary>
        /// <returns></returns>
        public Boolean DataAvailable() {
            // Counts only bytes already in the driver buffer; it does not wait.
            return port.BytesToRead != 0;
        }
        /// <summary>
        /// Send a command string to the device.
        /// </summary>
        /// <param name="s"></param>
        public void Send(String s) {
            try
            {
                // The command is logged, then shown to listeners, then written, in that order.
                log.Debug(String.Format("Envia: {0}", s));
                if (CommandSentEvent != null)
                {
                    // "\r\n" is replaced before a lone "\r"; the other order would turn each CRLF
                    // into ".\n" and no "»" would appear.
                    CommandSentEvent(new CommandSentEventArgs(s.Replace("\r\n", "»").Replace("\r", ".")));
                }
                // No line ending is added, so the caller must put the device's terminator in s.
                port.Write(s);
            }
            catch (InvalidOperationException)
            {
                // Passes the error on unchanged, as when the port is closed or null.
                throw;
            }
        }
        /// <summary>
        /// Obtains response from serial port.
        /// </summary>
        /// <returns></returns>
        public string GetResponse()
        {
            // Reads lines until the reply holds an OK, ERROR, READY or SIM PIN status line; after
            // a first failure it waits one second and tries once more.
            StringBuilder sb = new StringBuilder();
            // Counts failures: 0 allows one more try, and a second failure is rethrown.
            int retries = 0;
            while (retries <= 1)
            {
                try
                {
                    string s;
                    while (true)
                    {

                        // ReadLine strips the SerialPort NewLine (by default "\n"), so "\n" is put
                        // back to keep the whitespace the patterns need; a "\r" sent by the device
                        // stays in the line.
                        sb.Append(port.ReadLine() + "\n");
                        s = sb.ToString();
                        // This cheap test runs before the regexes; IndexOf must be above 0, so a
                        // keyword at the very start of the buffer does not count, while a buffer
                        // that starts with "+" is always checked.
                        if (s.IndexOf("OK") > 0 || s.IndexOf("ERROR") > 0 || s.IndexOf("READY") > 0 || s.IndexOf("SIM PIN") > 0 || s.StartsWith("+"))
                        {
                            // Example: lines "\r" and "OK\r" build "\r\nOK\r\n"; IndexOf("OK") is
                            // 2, and rxOK matches with "\r\n" before and "\r" after, so the read
                            // ends.
                            if (rxOK.Match(s).Success ||
                                rxREADY.Match(s).Success ||
                                rxERROR1.Match(s).Success ||
                                rxERROR2.Match(s).Success ||
                                rxPIN.Match(s).Success)
                            {
                                // Ends the read; the whole text built so far is the reply.
                                break;
                            }
                            else
                                if (s.StartsWith("+"))
                                    sb = new StringBuilder();
                        }    
                    }
                    // Stops the outer loop after a successful read.
                    retries = 1;
                    break;
                }
                catch (Exception e)
                {
                    // The StringBuilder is not cleared between tries, so text read before a
                    // timeout is kept and the second try adds to it.
                    if (retries < 1)
                    {
                        // One-second pause before the second and last try.
                        Thread.Sleep(1000);
                        retries++;
                    }
                    else
                    {
                        // A second failure, often a TimeoutException from ReadLine, is passed to
                        // the caller.
                        throw e;
                    }
                }
            }

            // The full reply is logged and sent to CommandReceivedEvent before the rest of the
            // input is dropped.
            log.DebugFormat("Recebe: {0}", sb.ToString());
            DespoletaEventoRecebido(sb.ToString());
            EmptyBuffer();

            // An empty reply counts as no response.
            if (sb.ToString().Length == 0)
                throw new NoResponseException();
            return sb.ToString();
        }
        /// <summary>
        /// Obtains response from serial port.
        /// </summary>
        /// <returns></returns>
        public string GetResponseIMEI()
        {
            // Uses the same reading and end tests as GetResponse, but makes no retry and raises no
            // CommandReceivedEvent.
            StringBuilder sb = new StringBuilder();
            try
            {
                while (true)
                {
                    // Each line gets "\n" back so the status patterns can find whitespace around
                    // the keyword.
                    sb.Append(port.ReadLine() + "\n");
                    string s = sb.ToString();
                    // A keyword at position 0 does not count, except for a leading "+".
                    if (s.IndexOf("OK") > 0 || s.IndexOf("ERROR") > 0 || s.IndexOf("READY") > 0 || s.IndexOf("SIM PIN") > 0 || s.StartsWith("+"))
                    {
                        // Any one of the five status patterns ends the read.
                        if (rxOK.Match(s).Success ||
                            rxREADY.Match(s).Success ||
                            rxERROR1.Match(s).Success ||
                            rxERROR2.Match(s).Success ||
                            rxPIN.Match(s).Success)
                        {
                            // Ends the read with the text gathered so far.
                            break;
                        }
                        else
                            if (s.StartsWith("+"))
                                sb = new StringBuilder();
                    }

                }
            }
            catch (TimeoutException)
            {
                // A timeout after some text has arrived is not an error: the partial text falls
                // through and is returned as the reply.
                if (sb.ToString().Length == 0)
                    throw new NoResponseException();
            }
            catch (Exception)
            {
                // Any other failure reaches the caller without the log or the buffer flush.
                throw;
            }

            // The reply is logged and leftover input is dropped before the empty check.
            log.DebugFormat("Recebe: {0}", sb.ToString());
            EmptyBuffer();

            // Empty text counts as no response here too.
            if (sb.ToString().Length == 0)
                throw new NoResponseException();
            return sb.ToString();
        }

        /// <summary>
        /// Waits for the reply to a voice dial: connection failures throw CannotConnectException at
        /// once, and other read failures are retried up to five times, two seconds apart.
        /// </summary>
        public string GetResponseVoz()
        {
            StringBuilder sb = new StringBuilder();
            int retries = 0;
            // Up to six tries in all; the sixth failure is rethrown.
            while (retries <= 5)
            {
                try
                {
                    string s;
                    while (true)
                    {

                        // Lines pile up, so each test below checks all the text read so far, not
                        // just the newest line.
                        sb.Append(port.ReadLine() + "\n");
                        s = sb.ToString();
                        // Tests run in order on lower-cased text: "no carrier", "busy", "no
                        // answer" and "error" each abort, and "ok" is tested last, so a failure
                        // word always wins when both are present.
                        if (s.ToLower().Contains("no carrier"))
                            throw new CannotConnectException("No Carrier");
                        else if (s.ToLower().Contains("busy"))
                            throw new CannotConnectException("Busy");
                        else if (s.ToLower().Contains("no answer"))
                            throw new CannotConnectException("Busy");
                        else if (s.ToLower().Contains("error"))
                            throw new CannotConnectException("Error");
                        else if (s.ToLower().Contains("ok"))
                            break;
                        else if (s.StartsWith("+"))
                            sb = new StringBuilder();
                    }
                    // Stops the outer loop after a successful read.
                    retries = 5;
                    break;
                }
                catch (CannotConnectException e)
                {
                    // Call failures skip the retry loop so the caller hears about them at once.
                    throw e;
                }
                catch (Exception e)
                {
                    // Failures 1 to 5 each wait two seconds and read again, keeping the text
                    // gathered so far.
                    if (retries < 5)
                    {
                        Thread.Sleep(2000);
                        retries++;
                    }
                    else
                    {
                        // The last failure reaches the caller without the log or the buffer flush.
                        throw e;
                    }
                }
            }

            // The reply is logged, sent to listeners, and leftover input is dropped.
            log.DebugFormat("Recebe: {0}", sb.ToString());
            DespoletaEventoRecebido(sb.ToString());
            EmptyBuffer();

            // Empty text counts as no response.
            if (sb.ToString().Length == 0)
                throw new NoResponseException();
            return sb.ToString();
        }

        /// <summary>
        /// Waits for a data-call CONNECT: "no carrier", "busy" or "no answer" throw
        /// NotConnectedException, and other read failures are retried twice, one second apart.
        /// </summary>
        public string GetResponseConnect()
        {
            StringBuilder sb = new StringBuilder();
            int retries = 0;
            // Up to three tries in all; the third failure is logged and rethrown.
            while (retries <= 2)
            {
                try
                {
                    string s = "";
                    while (true)
                    {
                        // ReadTo drops the NewLine itself and nothing is put back, so pieces join
                        // with no separator.
                        sb.Append(port.ReadTo(port.NewLine));
                        s = sb.ToString();
                        if (s.Length > 0)
                        {
                            // A buffer that starts with "+" is thrown away; any other text that
                            // does not match stays in sb, so the later tests search everything
                            // read so far.
                            if (s.StartsWith("+"))
                            {
                                // Later pieces start a new buffer.
                                sb = new StringBuilder();
                            }
                            else if (s.Contains("CONNECT"))
                                break;
                            else if (s.ToLower().Contains("no carrier"))
                                throw new NotConnectedException();
                            else if (s.ToLower().Contains("busy"))
                                throw new NotConnectedException();
                            else if (s.ToLower().Contains("no answer"))
                                throw new NotConnectedException();
                            else
                                s = "";
                        }
                    }
                    // Stops the outer loop once CONNECT is seen.
                    retries = 2;
                    break;
                }
                catch (NotConnectedException)
                {
                    // Before a refused call is rethrown, the text is logged, sent to listeners,
                    // and leftover input is dropped.
                    log.DebugFormat("Recebe: {0}", sb.ToString());
                    DespoletaEventoRecebido(sb.ToString());
                    EmptyBuffer();
                    throw;
                }
                catch (Exception e)
                {
                    // Failures one and two wait one second and try again, keeping the text read so
                    // far.
                    if (retries < 2)
                    {
                        Thread.Sleep(1000);
                        retries++;
                    }
                    else
                    {
                        // The last failure logs and clears the buffer, but no received event is
                        // raised, and then it rethrows.
                        log.DebugFormat("Recebe: {0}", sb.ToString());
                        EmptyBuffer();
                        throw e;
                    }
                }
            }

            // After CONNECT the reply is logged, sent to listeners, and leftover input is dropped.
            log.DebugFormat("Recebe: {0}", sb.ToString());
            DespoletaEventoRecebido(sb.ToString());
            EmptyBuffer();

            // Empty text counts as no response.
            if (sb.ToString().Length == 0)
                throw new NoResponseException();
            return sb.ToString();
        }

        /// <summary>
        /// Reads one data line ended by newLineVar, has the protocol handler pre-treat and parse
        /// it, and sets nova to the parsed position when there is one.
        /// </summary>
        public string GetResponseLinha(string newLineVar, IProtocolHandler iProto, out IPosition nova)
        {
            // nova stays null unless the parse returns a position.
            nova = null;

            StringBuilder sb = new StringBuilder();
            int retries = 0;
            // Each failed read waits one second before the next try.
            while (retries < 3)
            {
                try
                {
                    string s;
                    do
                    {
                        // ReadTo strips the delimiter, so it is added back to keep the line in raw
                        // form.
                        sb.Append(port.ReadTo(newLineVar));
                        sb.Append(newLineVar);
                        s = sb.ToString();
                        // CRLF pairs are removed only for this test, so blank lines are read past,
                        // while sb keeps the raw text.
                        s = s.Replace("\r\n", "");
                    }
                    while (s.Length <= 0);
                    // Stops the outer loop once a non-blank line is in hand.
                    retries = 3;
                    break;
                }

                catch (Exception e)
                {
                    if (retries < 3)
                    {
                        Thread.Sleep(1000);
                        retries++;
                    }
                    else
                    {
                        throw e;
                    }
                }
            }

            // The raw line is logged, then raised as received data before it is parsed.
            log.DebugFormat("Recebe: {0}", sb.ToString());

            this.DespoletaDadosRecebidos(sb.ToString());

            // The handler pre-treats the raw text before Parse, so Parse gets the cleaned form.
            var processed = iProto.PreTreatmentDataCall(sb.ToString()); //Tratamento de protocolos
            ReturnableType resultado = iProto.Parse(processed);
            // Only POSITION and POSITIONCELLID results carry an IPosition; other result types
            // leave nova null.
            if (resultado.ReturningType == RetType.POSITION
                || resultado.ReturningType == RetType.POSITIONCELLID)
            {
                nova = (IPosition)resultado.ReturningObject;

            }

            // The position event fires only when a position was parsed.
            if (nova != null)
            {
                DespoletaPosicaoRecebida(nova);
            }

            // Leftover input is dropped before the empty check.
            EmptyBuffer();

            if (sb.ToString().Length == 0)
                throw new NoResponseException();
            return sb.ToString();
        }

        /// <summary>
        /// Downloads a stored route by reading bytes until a segment ends with the handler's
        /// EndCharRota; each segment is a position to store or the end marker. Returns true only
        /// when the handler's MessageEndRota is seen.
        /// </summary>
        public bool GetRotaPositions(IProtocolHandler iProto, IBLRotaGPS rotaObj)
        {
            StringBuilder sb = new StringBuilder();
            int retries = 0;
            // Counts segments that parsed and were stored without error; it is also the count
            // passed to DeleteRota at the end.
            int posicoesLidas = 0;
            // Holds the latest cleaned segment, so the end handler can report the marker text.
            string auxStr = "";

            // Idle poll budget; each empty poll costs one unit and two seconds, so 10 empty polls
            // add up to about 20 seconds.
            int retrySleepTime = 10;

            bool fimRota = false;
            while (retries < 3)
            {
                try
                {
                    while (true)
                    {
                        if (port.BytesToRead > 0)
                        {
                            // One byte at a time, so a segment's end can be found even inside a
                            // burst of data.
                            int i = port.ReadByte();
                            sb.Append((char)i);
                            // EndsWith must check the whole buffer each time; a multi-character
                            // EndCharRota can only match once all of its characters have arrived.
                            if (sb.ToString().EndsWith(iProto.EndCharRota))
                            {
                                string seg = sb.ToString();
                                // A segment that starts with "+" ends the download without an end
                                // marker, so the method returns false.
                                if (seg.StartsWith("+"))
                                {
                                    sb = new StringBuilder();
                                    break;
                                }

                                // The framing characters are removed, and StartCharRota only when
                                // the handler sets one.
                                auxStr = seg.Replace(iProto.EndCharRota, "");
                                if (!String.IsNullOrEmpty(iProto.StartCharRota))
                                    auxStr = auxStr.Replace(iProto.StartCharRota, "");

                                //pretreatment
                                auxStr = iProto.PreTreatmentDataCall(auxStr);

                                //Terminou de receber
                                if (auxStr.ToLower().Contains(iProto.MessageEndRota.ToLower()))
                                {
                                    // The device is told how many positions were read, so it can
                                    // delete them; an empty command skips this step.
                                    string cmdDelete = iProto.DeleteRota(posicoesLidas);
                                    if (cmdDelete != string.Empty)
                                    {
                                        // Wraps the command in the handler's framing, waits a
                                        // second for the reply, then drains it so it is not read
                                        // as route data.
                                        port.Write(iProto.StartCharCommand + cmdDelete + iProto.EndCharCommand);
                                        Thread.Sleep(1000);
                                        port.ReadExisting();
                                        port.DiscardInBuffer();
                                    }

                                    // Thrown to leave both loops; the catch below turns it into a
                                    // true result.
                                    throw new RotaEndException();
                                }
                                else
                                {

                                    try
                                    {
                                        IPosition nova = null;
                                        // A parse that throws is caught below, and the segment is
                                        // then reported with an error marker and not counted.
                                        ReturnableType resultado = iProto.Parse(auxStr);
                                        if (resultado.ReturningType == RetType.POSITION
                                            || resultado.ReturningType == RetType.POSITIONCELLID)
                                        {
                                            nova = (IPosition)resultado.ReturningObject;
                                        }

                                        if (nova != null)
                                        {
                                            // The event fires before the status is parsed and the
                                            // position stored, so a later failure still leaves the
                                            // event raised but not counted.
                                            DespoletaPosicaoRecebida(nova);

                                            int statusPosicao = 0;
                                            //verifica se o status de de rota completa
                                            if (nova.GeneralData1 != null)
                                                statusPosicao = nova.GeneralData1.Length > 0 ? Int32.Parse(nova.GeneralData1) : 0; 

                                            // With no RotaIDs every position goes to the route;
                                            // otherwise only positions whose Razao is in the list
                                            // do, and the rest are saved as extra positions.
                                            if ((iProto.RotaIDs != null && iProto.RotaIDs.Contains(nova.Razao)) || iProto.RotaIDs == null)
                                                rotaObj.InsertRotaGPS(nova.Data, (double)nova.Latitude, (double)nova.Longitude, nova.Velocidade,
                                                    nova.Rumo, (double)nova.Altitude, nova.Satelites, nova.Inputs, nova.Outputs, statusPosicao, 0, nova.Cobertura, nova.Razao);
                                            else
                                            {
                                                //Posição que não faz parte da Rota, inseri no RotaSMS como posição extra
                                                IRotaSMS posrota = new RotaSMS();
                                                // Copies the position into a route SMS record,
                                                // taking the stage, test, box and vehicle ids from
                                                // rotaObj.
                                                posrota.Altitude = (double)nova.Altitude;
                                                posrota.CustomInput_1 = (int)nova.AnalogInput1;
                                                posrota.CustomInput_2 = (int)nova.AnalogInput2;
                                                posrota.Data = nova.Data;
                                                posrota.EtapaID = rotaObj.Rota_EtapaID;
                                                posrota.Inputs = nova.Inputs;
                                                posrota.Latitude = (double)nova.Latitude;
                                                posrota.Longitude = (double)nova.Longitude;
                                                posrota.Outputs = nova.Outputs;
                                                posrota.ProvaID = rotaObj.Rota_ProvaID;
                                                posrota.RazaoSMSID = nova.Razao;
                                                posrota.Rumo = nova.Rumo;
                                                posrota.SafetyBoxID = rotaObj.Rota_SafetyID;
                                                posrota.Satelites = nova.Satelites;
                                                posrota.VeiculoID = rotaObj.Rota_VeiculoID;
                                                posrota.Velocidade = nova.Velocidade;

                                                //insere posicao na tabela temporária
                                                IBLRotaSMS sms = new BLRotaSMS(posrota);
                                                // Saves the extra position at once through the
                                                // business layer.
                                                sms.Insert();

                                                // Marks extra positions separately in the data feed.
                                                DespoletaDadosRecebidos(String.Format("POSICAO NÃO ROTA {0} - {1}", rotaObj.Rota_VeiculoID, auxStr));
                                            }

                                        }
                                        // Reached only when parsing and storage did not throw.
                                        posicoesLidas++;
                                    }
                                    catch (Exception)
                                    {
                                        // The marker reaches the data feed below, so a bad segment
                                        // can still be seen.
                                        auxStr = "ERRO.PARSE.SERIAL->" + auxStr;
                                    }
                                    // Every non-end segment is reported, and the buffer is cleared
                                    // for the next segment.
                                    DespoletaDadosRecebidos(String.Format("{0} - {1}", rotaObj.Rota_VeiculoID, auxStr));
                                    sb = new StringBuilder();
                                }
                            }
                        }
                        else
                        {
                            // The idle budget is not refilled when bytes arrive, only when it
                            // reaches zero, so it counts empty polls over the whole call.
                            --retrySleepTime;
                            Thread.Sleep(2000);
                            if (retrySleepTime == 0)
                            {
                                // After the budget runs out, one more two-second check gives late
                                // data a chance; if any is waiting the budget is refilled,
                                // otherwise reading stops.
                                Thread.Sleep(2000);
                                if (port.BytesToRead > 0)
                                    retrySleepTime = 10;
                                else
                                    break;
                            }
                        }
                    }
                    // A stop for idleness or a "+" segment ends the call with fimRota false.
                    retries = 3;
                    break;
                }
                catch (RotaEndException)
                {
                    // The end marker text is reported, and the method will return true.
                    DespoletaDadosRecebidos(String.Format("{0} - {1}", rotaObj.Rota_VeiculoID, auxStr));
                    fimRota = true;
                    break;
                }
                catch (Exception e)
                {
                    // Each failure waits one second, and reading goes on with the counts and
                    // buffer as they were.
                    if (retries < 3)
                    {
                        Thread.Sleep(1000);
                        retries++;
                    }
                    else
                    {
                        throw e;
                    }
                    fimRota = false;
                }
            }

            // Logs and reports how many positions were read, then drops leftover input.
            log.DebugFormat("Recebe: {0} posições", posicoesLidas);
            this.DespoletaDadosRecebidos(String.Format("{1} - Recebe: {0} posições", posicoesLidas, rotaObj.Rota_VeiculoID));
            EmptyBuffer();

            return fimRota;
        }

        #endregion

        /// <summary>
        /// Same download loop as the overload above, but positions go to InsertRotaRAW, with Razao
        /// passed before Cobertura, and parse failures are marked "ERRO.PARSE-&gt;".
        /// </summary>
        public bool GetRotaPositions(IProtocolHandler iProto, IBLRotaRaw rotaObj)
        {
            StringBuilder sb = new StringBuilder();
            int retries = 0;
            // Positions parsed and stored; DeleteRota gets this count.
            int posicoesLidas = 0;
            string auxStr = "";

            // Idle budget of 10 two-second polls, refilled only when data is found after it runs
            // out.
            int retrySleepTime = 10;

            bool fimRota = false;
            while (retries < 3)
            {
                try
                {
                    while (true)
                    {
                        if (port.BytesToRead > 0)
                        {
                            int i = port.ReadByte();
                            sb.Append((char)i);
                            // A segment ends once the buffer ends with EndCharRota.
                            if (sb.ToString().EndsWith(iProto.EndCharRota))
                            {
                                string seg = sb.ToString();
                                // A "+" segment ends the download, and the result is false.
                                if (seg.StartsWith("+"))
                                {
                                    sb = new StringBuilder();
                                    break;
                                }

                                auxStr = seg.Replace(iProto.EndCharRota, "");
                                if (!String.IsNullOrEmpty(iProto.StartCharRota))
                                    auxStr = auxStr.Replace(iProto.StartCharRota, "");

                                //pretreatment
                                auxStr = iProto.PreTreatmentDataCall(auxStr);

                                //Terminou de receber
                                if (auxStr.ToLower().Contains(iProto.MessageEndRota.ToLower()))
                                {
                                    // Has the device delete the positions that were read, then
                                    // drains its reply.
                                    string cmdDelete = iProto.DeleteRota(posicoesLidas);
                                    if (cmdDelete != string.Empty)
                                    {
                                        port.Write(iProto.StartCharCommand + cmdDelete + iProto.EndCharCommand);
                                        Thread.Sleep(1000);
                                        port.ReadExisting();
                                        port.DiscardInBuffer();
                                    }

                                    // Leaves both loops to the end handler, which returns true.
                                    throw new RotaEndException();
                                }
                                else
                                {

                                    try
                                    {
                                        IPosition nova = null;
                                        // Parse failures, a bad status number or an insert failure
                                        // all land in the catch below.
                                        ReturnableType resultado = iProto.Parse(auxStr);
                                        if (resultado.ReturningType == RetType.POSITION
                                            || resultado.ReturningType == RetType.POSITIONCELLID)
                                        {
                                            nova = (IPosition)resultado.ReturningObject;
                                        }

                                        if (nova != null)
                                        {
                                            DespoletaPosicaoRecebida(nova);

                                            int statusPosicao = 0;
                                            //verifica se o status de de rota completa
                                            if (nova.GeneralData1 != null)
                                                statusPosicao = nova.GeneralData1.Length > 0 ? Int32.Parse(nova.GeneralData1) : 0; 

                                            // With a RotaIDs list, positions whose reason is not
                                            // in it are saved as extra route SMS records.
                                            if ((iProto.RotaIDs != null && iProto.RotaIDs.Contains(nova.Razao)) || iProto.RotaIDs == null)
                                                rotaObj.InsertRotaRAW(nova.Data, (double)nova.Latitude, (double)nova.Longitude, nova.Velocidade,
                                                    nova.Rumo, (double)nova.Altitude, nova.Satelites, nova.Inputs, nova.Outputs, statusPosicao, 0, nova.Razao, nova.Cobertura);
                                            else
                                            {
                                                //Posição que não faz parte da Rota, inseri no RotaSMS como posição extra
                                                IRotaSMS posrota = new RotaSMS();
                                                posrota.Altitude = (double)nova.Altitude;
                                                posrota.CustomInput_1 = (int)nova.AnalogInput1;
                                                posrota.CustomInput_2 = (int)nova.AnalogInput2;
                                                posrota.Data = nova.Data;
                                                posrota.EtapaID = rotaObj.Rota_EtapaID;
                                                posrota.Inputs = nova.Inputs;
                                                posrota.Latitude = (double)nova.Latitude;
                                                posrota.Longitude = (double)nova.Longitude;
                                                posrota.Outputs = nova.Outputs;
                                                posrota.ProvaID = rotaObj.Rota_ProvaID;
                                                posrota.RazaoSMSID = nova.Razao;
                                                posrota.Rumo = nova.Rumo;
                                                posrota.SafetyBoxID = rotaObj.Rota_SafetyID;
                                                posrota.Satelites = nova.Satelites;
                                                posrota.VeiculoID = rotaObj.Rota_VeiculoID;
                                                posrota.Velocidade = nova.Velocidade;

                                                //insere posicao na tabela temporária
                                                IBLRotaSMS sms = new BLRotaSMS(posrota);
                                                sms.Insert();

                                                DespoletaDadosRecebidos(String.Format("POSICAO NÃO ROTA {0} - {1}", rotaObj.Rota_VeiculoID, auxStr));
                                            }

                                        }
                                        // Counted only after parsing and storage succeed.
                                        posicoesLidas++;
                                    }
                                    catch (Exception)
                                    {
                                        // Prefixed so a failed segment stands out in the data
                                        // feed.
                                        auxStr = "ERRO.PARSE->" + auxStr;
                                    }
                                    DespoletaDadosRecebidos(String.Format("{0} - {1}", rotaObj.Rota_VeiculoID, auxStr));
                                    sb = new StringBuilder();
                                }
                            }
                        }
                        else
                        {
                            // Two seconds per empty poll; after 10 of them one last check decides
                            // whether to stop.
                            --retrySleepTime;
                            Thread.Sleep(2000);
                            if (retrySleepTime == 0)
                            {
                                Thread.Sleep(2000);
                                if (port.BytesToRead > 0)
                                    retrySleepTime = 10;
                                else
                                    break;
                            }
                        }
                    }
                    // An idle stop or a "+" segment returns false.
                    retries = 3;
                    break;
                }
                catch (RotaEndException)
                {
                    // Reports the end marker, and the result is true.
                    DespoletaDadosRecebidos(String.Format("{0} - {1}", rotaObj.Rota_VeiculoID, auxStr));
                    fimRota = true;
                    break;
                }
                catch (Exception e)
                {
                    // A failed read waits one second, then reading resumes with the current
                    // buffer.
                    if (retries < 3)
                    {
                        Thread.Sleep(1000);
                        retries++;
                    }
                    else
                    {
                        throw e;
                    }
                    fimRota = false;
                }
            }

            // Logs and reports the count read, then drops leftover input.
            log.DebugFormat("Recebe: {0} posições", posicoesLidas);
            this.DespoletaDadosRecebidos(String.Format("{1} - Recebe: {0} posições", posicoesLidas, rotaObj.Rota_VeiculoID));
            EmptyBuffer();

            return fimRota;
        }

        /// <summary>
        /// The four Despoleta methods check for a null callback before invoking it, so a missing
        /// handler is skipped without error.
        /// </summary>
        public void DespoletaPosicaoRecebida(IPosition posicao)
        {
            if (PositionReceivedEvent != null)
                PositionReceivedEvent(new PositionReceivedEventArgs(posicao));
        }
        /// <summary>
        /// Shows AT replies with "\r\n" as "»" and a lone "\r" as "."; the CRLF swap must come
        /// first.
        /// </summary>
        public void DespoletaEventoRecebido(string s)
        {
            if (CommandReceivedEvent != null)
                CommandReceivedEvent(new CommandReceivedEventArgs(s.Replace("\r\n", "»").Replace("\r", ".")));
        }
        /// <summary>
        /// Same display swap as the others, for data lines and route progress text.
        /// </summary>
        public void DespoletaDadosRecebidos(string s)
        {
            if (DataReceivedEvent != null)
                DataReceivedEvent(new DataReceivedEventArgs(s.Replace("\r\n","»").Replace("\r",".")));
        }
        /// <summary>
        /// Same swap for sent data; Send itself raises CommandSentEvent, not this one.
        /// </summary>
        public void DespoletaDadosEnviados(string s)
        {
            if (DataSentEvent != null)
                DataSentEvent(new DataSentEventArgs(s.Replace("\r\n", "»").Replace("\r", ".")));
        }
        #endregion
    }
}
