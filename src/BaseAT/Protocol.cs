/*
 * Drives a GSM modem over a serial line using AT commands, covering identity queries, SIM PIN
 * entry, SMS storage and PDU sending, message listing and deletion, and voice and data calls. Most
 * methods follow the same pattern: empty the SerialDriver input buffer, send one command, read the
 * reply, and either return the raw text or test it for an OK. The serialDriver and log passed to
 * the constructor are shared by every call. SendMessage expects the modem to be in PDU mode, which
 * SetPduMode selects.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SafetyRally.Logger;
using SRODL.Interfaces;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;
using SRODL.Interfaces.SafetyProtocols;
using SRODL.Exceptions.ModemProtocols;
using SRODL.Interfaces.Rotas;

namespace HandlerDevice
{
    /// <summary>
    /// Base for modem-specific protocols; here IsProtocolToBeUsed answers false and
    /// ProtocolIdentification answers 1, so subclasses override these virtual members to claim a
    /// modem and change command details.
    /// </summary>
    public abstract class Protocol
    {
        /// <summary>
        /// Static, so one value is shared by every Protocol instance and every subclass.
        /// </summary>
        protected static string Version = "BaseAT";

        /// <summary>
        /// Needs whitespace, OK, then one whitespace character, with any ASCII text allowed before;
        /// "AT\r\r\nOK\r\n" matches, so a reply carrying an echoed command still counts as success.
        /// </summary>
        protected static readonly Regex rxOK_1 = new Regex(@"\s*[\x00-\x7F]*\s+OK\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Needs at least one whitespace character on each side of OK, as in "\r\nOK\r\n"; a bare
        /// "OK" with nothing around it does not match.
        /// </summary>
        protected static readonly Regex rxOK_2 = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public SerialDriver serialDriver;
        protected ISRLog log;

        /// <summary>
        /// In SendMessage a wait loop gives up when its counter reaches 4, after three waits of
        /// 2000 ms (about 6 s); an ERROR reply is retried after 10000 ms, and the fourth ERROR
        /// gives -1.
        /// </summary>
        protected static readonly int RETRIES_NO_RESPONSE = 4;
        protected static readonly int DELAY_NO_RESPONSE = 2000;
        protected static readonly int RETRIES_CMS_ERRORS = 4;
        protected static readonly int DELAY_CMS_ERRORS = 10000;

        /// <summary>
        /// Defaults to "SM" (SIM storage) in the constructor and is exposed read-only through
        /// MemoryLocations; being protected, subclasses can change it.
        /// </summary>
        protected string memoryLocations;

        internal string MemoryLocations
        {
            get { return memoryLocations; }
        }
        public Protocol(SerialDriver serialDriver, ISRLog log)
        {
            this.serialDriver = serialDriver;
            this.log = log;
            this.memoryLocations = "SM"; // default
        }

        public virtual bool IsProtocolToBeUsed()
        {
            return false;
        }
        public virtual int ProtocolIdentification()
        {
            return (1);
        }


        /// <summary>
        /// Standard AT+CNMI with mode 3 and no SMS, broadcast or status-report indications pushed
        /// to the line, so unsolicited messages do not mix into later replies.
        /// </summary>
        public virtual bool DisableIndications()
        {
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CNMI=3,0,0,0,1\r");
            Match mtc = rxOK_2.Match(this.serialDriver.GetResponse());
            return (mtc.Success);
        }
        /// <summary>
        /// Synchronize communications with the target modem
        /// </summary>
        internal void Sync()
        {
            // Two bare AT commands let the modem settle its baud and framing; their replies are
            // thrown away by EmptyBuffer, and the pauses give the line time on both sides.
            Thread.Sleep(500);

            this.serialDriver.Send("AT\r");
            this.serialDriver.Send("AT\r");
            this.serialDriver.EmptyBuffer();

            Thread.Sleep(500);
        }
        /// <summary>
        /// Ask modem to turn off responsiveness to the serial line (echo)
        /// </summary>
        internal void EchoOff()
        {
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("ATE0\r");
            // The reply is read only to consume it, so the OK does not leak into the next
            // command's response.
            this.serialDriver.GetResponse();
        }

        /// <summary>
        /// Simple heartbeat
        /// </summary>
        internal bool IsAlive()
        {
            bool retVal;

            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT\r");
            string rxMsg = this.serialDriver.GetResponse();
            // Uses the looser rxOK_1, so an echoed "AT" in front of the OK still counts as alive.
            Match mtc = rxOK_1.Match(rxMsg);
            retVal = mtc.Success;
            return (retVal);
        }
        /// <summary>
        /// Ask the modem if it is waiting for a PIN code insertion
        /// </summary>
        /// <returns>control it is waiting for a PIN or not</returns>
        internal bool WaitingForPin()
        {
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CPIN?\r");
            string rxMsg = this.serialDriver.GetResponse();
            // True only when the reply holds "SIM PIN"; a READY reply or an empty one gives false.
            return (rxMsg.IndexOf("SIM PIN") >= 0);
        }
        /// <summary>
        /// Sends a PIN code to be inserted into the modem
        /// </summary>
        /// <param name="pin">the PIN code</param>
        /// <returns>control if the operation went well or not</returns>
        internal bool EnterPin(string pin)
        {
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send(string.Format("AT+CPIN=\"{0}\"\r", pin));

            Thread.Sleep(10000);       // wait until the SIM is ready

            String rxMsg = this.serialDriver.GetResponse();
            // On success the call blocks about 20 s in total (10 s above plus 10 s here); on
            // failure it returns after the first 10 s.
            if (rxMsg.IndexOf("OK") > 0)
            {
                Thread.Sleep(10000);       // wait until the network is connected

                return (true);
            }

            return (false);
        }
        internal bool SetVerboseErrors()
        {
            this.serialDriver.EmptyBuffer();
            // AT+CMEE=1 asks for numeric +CME ERROR codes instead of a bare ERROR.
            this.serialDriver.Send("AT+CMEE=1\r");
            string rxMsg = this.serialDriver.GetResponse();
            Match mtc = rxOK_2.Match(rxMsg);
            return (mtc.Success);
        }
        internal bool SetPduMode()
        {
            this.serialDriver.EmptyBuffer();
            // AT+CMGF=0 selects PDU mode, which the length-plus-PDU exchange in SendMessage
            // depends on.
            this.serialDriver.Send("AT+CMGF=0\r");
            string rxMsg = this.serialDriver.GetResponse();
            Match mtc = rxOK_2.Match(rxMsg);
            return (mtc.Success);
        }
        /// <summary>
        /// Like the other Get methods below, returns the whole reply unparsed, including any OK and
        /// line breaks; callers extract the value themselves.
        /// </summary>
        public virtual string GetManufacturer ()
        {
            string rxMsg = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CGMI\r");
            rxMsg = this.serialDriver.GetResponse();
            return (rxMsg);
        }
        public virtual string GetModel()
        {
            string rxMsg = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CGMM\r");
            rxMsg = this.serialDriver.GetResponse();
            return (rxMsg);
        }
        public virtual string GetSerialNo() 
        {
            string rxMsg = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CGSN\r");
            rxMsg = this.serialDriver.GetResponse();
            return (rxMsg);
        }
        public virtual string GetImsi() // It is the Subscriber Identification Code
        {
            string rxMsg = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CIMI\r");
            rxMsg = this.serialDriver.GetResponse();
            return (rxMsg);
        }
        public virtual string GetSwVersion()
        {
            string rxMsg = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CGMR\r");
            rxMsg = this.serialDriver.GetResponse();
            return (rxMsg);
        }
        public virtual string GetBatteryLevel()
        {
            string rxMsg = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CBC\r");
            rxMsg = this.serialDriver.GetResponse();
            return (rxMsg);
        }
        public virtual string GetSignalLevel()
        {
            string rsp = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CSQ\r");
            rsp = this.serialDriver.GetResponse();
            return (rsp);
        }
        public virtual string GetNetworkRegistration()
        {
            string rsp = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CREG?\r");
            rsp = this.serialDriver.GetResponse();
            return (rsp);
        }
        /// <summary>
        /// Sends the same AT+CSQ as GetSignalLevel, so both return the same kind of reply.
        /// </summary>
        public virtual string GetNetworkSignal()
        {
            string rsp = "";
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CSQ\r");
            rsp = this.serialDriver.GetResponse();
            return (rsp);
        }
        public virtual string GetImei()
        {
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CGSN\r");
            // Same command as GetSerialNo, but the reply is read through GetResponseIMEI instead
            // of GetResponse.
            return (this.serialDriver.GetResponseIMEI());
        }
        /// <summary>
        /// Sets messages to be stored in the modem memory
        /// </summary>
        /// <returns>controls if it went well or not</returns>
        internal bool SetStorageMEM()
        {
            bool retVal = false;
            this.serialDriver.EmptyBuffer();
            // Switches SMS storage to the modem memory; checked with rxOK_1 because the AT+CPMS
            // reply carries counts before the OK.
            this.serialDriver.Send("AT+CPMS=\"ME\"\r");            // modem memory
            string rxMsg = this.serialDriver.GetResponse();
            Match mtc = rxOK_1.Match(rxMsg);
            retVal = mtc.Success;
            return (retVal);
        }
        /// <summary>
        /// Sets messages to be stored in SIM
        /// </summary>
        /// <returns>controls if it went well or not</returns>
        internal bool SetStorageSIM()
        {
            bool retVal = false;
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CPMS=\"SM\"\r");            // SIM memory
            string rxMsg = this.serialDriver.GetResponse();
            Match mtc = rxOK_1.Match(rxMsg);
            retVal = mtc.Success;
            return (retVal);
        }
        /// <summary>
        /// The name goes into the quotes unchanged, so "ME" sends AT+CPMS="ME"; it is not compared
        /// with memoryLocations.
        /// </summary>
        internal bool SetMemoryLocation(string mem)
        {
            bool retVal = false;
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("AT+CPMS=\"" + mem + "\"\r");
            string rxMsg = this.serialDriver.GetResponse();
            Match mtc = rxOK_1.Match(rxMsg);
            retVal = mtc.Success;
            return (retVal);
        }
        /// <summary>
        /// changes from the GSM mode to the Command mode
        /// </summary>
        /// 
        internal void SwitchToCmdMode()
        {
            this.serialDriver.EmptyBuffer();
            // The escape sequence is sent without a carriage return; the 1 s pause that follows
            // gives the guard time the modem needs before it will accept commands.
            this.serialDriver.Send("+++");
            Thread.Sleep(1000);
        }

        internal bool KeepGsmLinkOpen()
        {
            bool retVal = false;
            this.serialDriver.EmptyBuffer();
            // AT+CMMS=1 asks the modem to keep the SMS relay link open between consecutive
            // messages.
            this.serialDriver.Send("AT+CMMS=1\r");
            string rxMsg = this.serialDriver.GetResponse();
            Match mtc = rxOK_2.Match(rxMsg);
            retVal = mtc.Success;
            return (retVal);
        }
        /// <summary>
        /// Returns the reference number the network assigns to the sent SMS, or -1 when the modem
        /// reports ERROR four times or gives any other reply; throws NoResponseException when it
        /// stays silent.
        /// </summary>
        public virtual int SendMessage(int size, string pdu)
        {
            string rxMsg;
            int res;

            int errorsCms = 0;
            int noResponse;

            while (true)
            {
                noResponse = 0;
                this.serialDriver.EmptyBuffer();
                Thread.Sleep(100);
                // size is the length argument AT+CMGS takes in PDU mode; the pause lets the modem
                // answer with its prompt before the buffer is polled.
                this.serialDriver.Send(string.Format("AT+CMGS={0}\r", size));
                Thread.Sleep(300);

                // Any input, normally the prompt, ends this wait; the prompt is then thrown away
                // by the EmptyBuffer that follows.
                while (!serialDriver.DataAvailable())
                {
                    noResponse++;
                    if (noResponse == RETRIES_NO_RESPONSE)
                    {
                        throw new NoResponseException();
                    }
                    log.Debug("ATHandler().SendMessage(): Still waiting for response (I) (" + noResponse + ")...");
                    Thread.Sleep(DELAY_NO_RESPONSE);
                }

                noResponse = 0;
                this.serialDriver.EmptyBuffer();
                // Character 26 (Ctrl-Z) ends the PDU and tells the modem to transmit.
                this.serialDriver.Send(pdu + (char)26);
                rxMsg = this.serialDriver.GetResponse();

                // An empty read is retried up to three times, 2 s apart, before the call gives up
                // with an exception.
                while (rxMsg.Length == 0)
                {
                    noResponse++;
                    if (noResponse == RETRIES_NO_RESPONSE)
                    {
                        throw new NoResponseException();
                    }
                    log.Debug("ATHandler().SendMessage(): Still waiting for response (II) (" + noResponse + ")...");
                    Thread.Sleep(DELAY_NO_RESPONSE);
                    rxMsg = this.serialDriver.GetResponse();
                }

                int pos;
                // The number is read from the first digits after the first colon; for "\r\n+CMGS:
                // 42\r\n\r\nOK\r\n" the space is skipped and "42" is parsed as a 16-bit integer,
                // giving 42.
                if (rxMsg.IndexOf("OK\r") >= 0)
                {
                    string refNo = "";
                    pos = rxMsg.IndexOf(":");
                    while (!Char.IsDigit(rxMsg[pos]))
                    {
                        pos++;
                    }
                    while (Char.IsDigit(rxMsg[pos]))
                    {
                        refNo = refNo + rxMsg[pos];
                        pos++;
                    }
                    res = Int16.Parse(refNo);
                    break;
                }
                else if (rxMsg.IndexOf("ERROR") >= 0)
                {
                    // Each ERROR restarts the whole exchange from AT+CMGS, resetting the
                    // no-response counter; with a 10 s wait between tries, up to four attempts are
                    // made.
                    errorsCms++;
                    if (errorsCms == RETRIES_CMS_ERRORS)
                    {
                        log.Error("GSM CMS Errors: Quit retrying, message lost...");
                        res = -1;
                        break;
                    }
                    log.Warn("GSM CMS Errors: Possible collision, retrying...");
                    Thread.Sleep(DELAY_CMS_ERRORS);
                }
                else
                {
                    // Neither OK nor ERROR: the reply is not understood, so the message is
                    // reported as not sent without a retry.
                    res = -1;
                    break;
                }
            }
            return (res);
        }
        internal void HangUpVoiceCall()
        {
            this.serialDriver.EmptyBuffer();
            this.serialDriver.Send("ATH\r");

            string response = this.serialDriver.GetResponse();
            if (response.Length == 0)
                throw new NoResponseException();
        }
        internal void MakeVoiceCall(string numero)
        {
            this.serialDriver.EmptyBuffer();
            // In ATD a trailing semicolon marks a voice call; the reply is read through
            // GetResponseVoz and only its emptiness is checked.
            this.serialDriver.Send(String.Format("ATD{0};\r", numero));

            string response = this.serialDriver.GetResponseVoz();
            if (response.Length == 0)
                throw new NoResponseException();
        }

        internal void HangUpDataCall()
        {
            this.serialDriver.EmptyBuffer();
            // The escape sequence returns the modem from data to command mode; ATH is sent only if
            // that produces an OK, otherwise the escape reply itself is what gets checked below.
            this.serialDriver.Send("+++");

            Thread.Sleep(1500);

            string response = this.serialDriver.GetResponse();
            if (response.Contains("OK"))
            {
                this.serialDriver.Send("ATH" + "\r\n");

                response = this.serialDriver.GetResponse();
            }

            if (response.Length == 0)
                throw new NoResponseException();
        }
        internal void MakeDataCall (string numero)
        {
            // ATD without a semicolon starts a data call; GetResponseConnect collects the reply,
            // and only an empty one is treated as failure.
            this.serialDriver.Send(String.Format("ATD{0}\r", numero));

            string response = this.serialDriver.GetResponseConnect();
            if (response.Length == 0)
                throw new NoResponseException();
        }
        internal string SendCommandDataCall(string cmd, string newLineSeparator, IProtocolHandler iProto, out IPosition nova)
        {
            // cmd is sent as given, so the caller supplies its terminator; replies are split on
            // newLineSeparator, and GetResponseLinha may hand back a position through nova.
            this.serialDriver.Send(cmd);
            string response = this.serialDriver.GetResponseLinha (newLineSeparator, iProto, out nova);
            if (response.Length == 0)
                throw new NoResponseException();

            // Runs only after a non-empty reply, to drop leftover input before the next command on
            // the same call.
            this.serialDriver.EmptyBuffer();
            Thread.Sleep(100);

            return response;
        }
        internal Boolean SendCommandRota(string cmd, IProtocolHandler iProto,
                                         IBLRotaGPS rotaObj)
        {
            this.serialDriver.Send(cmd);
            // Returns whatever GetRotaPositions reports; the two overloads differ only in the
            // route object type passed through.
            return this.serialDriver.GetRotaPositions (iProto, rotaObj);
        }
        internal Boolean SendCommandRota(string cmd, IProtocolHandler iProto,
                                         IBLRotaRaw rotaObj)
        {
            this.serialDriver.Send(cmd);
            return this.serialDriver.GetRotaPositions(iProto, rotaObj);
        }

        internal string ListMessages(int messageClass)
        {
            this.serialDriver.EmptyBuffer();
            Thread.Sleep(100);

            // Standard PDU-mode AT+CMGL status codes: class 0 lists all messages (4), 1 received
            // unread (0), 2 received read (1), 3 stored unsent (2), 4 stored sent (3); any other
            // value sends nothing and only reads what is pending.
            switch (messageClass)
            {
                case 0: this.serialDriver.Send("AT+CMGL=4\r"); break;
                case 1: this.serialDriver.Send("AT+CMGL=0\r"); break;
                case 2: this.serialDriver.Send("AT+CMGL=1\r"); break;
                case 3: this.serialDriver.Send("AT+CMGL=2\r"); break;
                case 4: this.serialDriver.Send("AT+CMGL=3\r"); break;
            }
            return this.serialDriver.GetResponse();
        }
        internal bool DeleteMessage(int memIndex, string memLocation)
        {
            bool retVal = false;
            this.serialDriver.EmptyBuffer();
            // AT+CMGD deletes the message at this index in the storage most recently chosen with
            // AT+CPMS; memLocation is not sent to the modem.
            this.serialDriver.Send(string.Format("AT+CMGD={0}\r",memIndex));
            string xx = this.serialDriver.GetResponse();
            Regex reg = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled );
            Match mtc = reg.Match(xx);
            retVal = mtc.Success;
            return (retVal);
        }
    }
}
