/* ************************************************************** *
 * Connection:  classe abstracta mãe do protocolo Modem           * 
 * Nome:        Connection.cs                                     *
 * Descrição:   Define uma interface para                         *
 *              as operações possíveis de efectuar sobre um       *
 *              modem AT                                          *
 * Protocolos:  A classe mãe não suporta implementação de nenhum  *
 *              protocolo em concreto.  Para suportar os diferentes*
 *              protocolos utilizam-se as interfaces IConnection, *
 *              IHandler, IModemHandler, IInput e IOutput.        *
 *              Para a implementação do ProtocolCommunication é   *
 *              utilizada a classe Protocol.cs no BaseAT.         *
 *              Para a implemnetação das SMS´s é utilizada apenas *
 *              a classe mãe.                                     *
 * **************************************************************/


using log4net;
using SafetyRally.Logger;
using SRODL.ClassDefinition;
using SRODL.ClassDefinition.SMS;
using SRODL.Events;
using SRODL.Exceptions.ModemProtocols;
using SRODL.Interfaces;
using SRODL.Interfaces.ModemProtocols;
using SRODL.Interfaces.Rotas;
using SRODL.Interfaces.SafetyProtocols;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace HandlerDevice
{
    /// <summary>
    /// Drives a GSM modem over AT commands, with every modem exchange going through the public
    /// atHandler and serialDriver fields, which the base class never assigns: InitDeviceData
    /// returns false here, so Connect and GetIMEI can only proceed when a subclass overrides it.
    /// Connect opens the port, syncs, turns echo off, handles the PIN, optionally waits for network
    /// registration, enables verbose errors and PDU mode, and only then sets the connected flag.
    /// SMS, storage and delete operations check that flag and throw NotConnectedException when it
    /// is false. The query methods strip OK and whitespace from raw replies and map error replies
    /// to 0 or "N.A.". ReadMessages parses listed PDUs, joins multipart messages, reports status
    /// reports through DataReceivedEvent and deletes what it handles, while SendMessage builds PDUs
    /// and shares one multipart reference counter across calls.
    /// </summary>
    public abstract class Connection : IModemHandler
    {
        #region Fields

        /// <summary>
        /// Set to true by every SimPin assignment, even a null one, and never cleared.
        /// </summary>
        private bool pPinEnabled;
        /// <summary>
        /// Becomes true in Connect only after PDU mode is accepted, and false in Disconnect only if
        /// closing the serial driver does not throw.
        /// </summary>
        private bool pConnected;
        /// <summary>
        /// Defaults to true; while true, Connect blocks in WaitForNetworkRegistration, which may
        /// take about 20 seconds or throw.
        /// </summary>
        private bool waitForNetworkRegistry;
        /// <summary>
        /// Stays null until SimPin is set; Connect throws NoPinException if the modem asks for a
        /// PIN while this is null.
        /// </summary>
        private string pPin;
        /// <summary>
        /// Passed to GetPDU and also used by SendMessage to work out how many PDU octets to leave
        /// out of the length it hands to atHandler.
        /// </summary>
        private string pSmscNumber;
        private string port;
        /// <summary>
        /// Reference number shared by all parts of one outgoing multipart message; kept in 0..65535
        /// and advanced after each multipart message is sent.
        /// </summary>
        private int outMpRefNo;
        private int baud;
        private int timeout;

        /// <summary>
        /// Nothing in this class assigns it, so it has to be set before Connect, GetIMEI or any
        /// query method runs.
        /// </summary>
        public Protocol atHandler;
        /// <summary>
        /// Opened by Connect and GetIMEI and closed by Disconnect and GetIMEI; its EmptyBuffer
        /// discards pending input around calls and hang-ups.
        /// </summary>
        public SerialDriver serialDriver;
        /// <summary>
        /// Null after construction and called without null checks in Connect, Disconnect,
        /// ReadMessages and the registration parsing, so it has to be assigned through Log before
        /// those run.
        /// </summary>
        public ISRLog log;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Returned by the manufacturer, model, serial, IMSI and software-version getters when the
        /// modem answers with an error.
        /// </summary>
        public static string VALUE_NOT_REPORTED = "N.A.";

        #region inherits Events

        /// <summary>
        /// GSMEvent is raised by GetSignalLevel, NetworkStatusEvent by GetNetworkRegistry,
        /// DataReceivedEvent by ManualDespoletaDadosRecebidos, DataSentEvent by the SendCommand
        /// methods and PositionReceivedEvent by ManualDespoletaPosicaoRecebida. The command events
        /// are only handed to InitDeviceData. Because delegates are immutable, InitDeviceData gets
        /// the invocation lists as they stand at that call, so handlers added afterwards are not in
        /// what it receives.
        /// </summary>
        public event GSMLevelEventHandler GSMEvent;
        public event NetworkRegistryEventHandler NetworkStatusEvent;
        public event CommandReceivedEventHandler CommandReceivedEvent;
        public event CommandSentEventHandler CommandSentEvent;
        public event DataReceivedEventHandler DataReceivedEvent;
        public event DataSentEventHandler DataSentEvent;
        public event PositionReceivedEventHandler PositionReceivedEvent;

        #endregion inherits Events

        /// <summary>
        /// Setting any value, null included, marks the PIN as enabled.
        /// </summary>
        public string SimPin
        {
            get { return pPin; }
            set
            {
                pPin = value;
                pPinEnabled = true;
            }
        }

        public string SmscNumber
        {
            get { return pSmscNumber; }
            set { pSmscNumber = value; }
        }

        public bool Connected
        {
            get { return pConnected; }
        }

        public bool PinEnabled
        {
            get { return pPinEnabled; }
        }

        public string Port
        {
            get { return port; }
            set { port = value; }
        }

        public int Baud
        {
            get { return baud; }
            set { baud = value; }
        }

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public ISRLog Log
        {
            get { return log; }
            set { log = value; }
        }

        public bool WaitForNetworkRegistry
        {
            get { return waitForNetworkRegistry; }
            set { waitForNetworkRegistry = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The starting multipart reference is random so that consecutive runs are less likely to
        /// reuse one. Random.Next is never negative, so the modulo gives 0..65535, the same range
        /// the wraparound in SendMessage uses.
        /// </summary>
        public Connection()
        {
            pSmscNumber = "+351911616161";
            pPin = null;
            pConnected = false;
            outMpRefNo = new Random().Next();
            outMpRefNo = outMpRefNo % 65536;
            log = null;
            port = "";
            baud = 0;
            timeout = 0;
            waitForNetworkRegistry = true;
        }

        /// <summary>
        /// Polls the registration state until the modem reports home (1) or roaming (5) and then
        /// returns true. It throws OopsException on states 0, 3 and 4, or after five replies that
        /// show no registration or have no comma. It returns false only when "ERROR" appears after
        /// the first character of the reply. Connect discards the return value, so only the
        /// exceptions stop a connection.
        /// </summary>
        private bool WaitForNetworkRegistration()
        {
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);
            Regex regCmd = new Regex(@"\+CREG:", RegexOptions.IgnoreCase);
            string response;
            int tryNumber = 5;

            while (true)
            {
                // Get response from atHandler
                response = atHandler.GetNetworkRegistration();  // issue "AT+CREG?"

                // Check for failures
                if (response.IndexOf("ERROR") > 0)
                    return false;

                // Take push off response (extract "<n,stat>")
                response = regCmd.Replace(crlfPattern.Replace(okPattern.Replace(response, ""), ""), "");

                // Split "<n,stat>" by ","
                string[] split = response.Split(',');
                // Decide on state
                if (split.Length > 1)
                {
                    // A non-numeric state field makes Int16.Parse throw FormatException, which
                    // leaves this method and, through Connect, closes the connection.
                    switch (Int16.Parse(split[1]))
                    {
                        case 0: //autoreg disabled
                            log.Error("GSM: Auto-registration disabled!");
                            throw new OopsException("GSM Network Auto-Registration disabled!");
                        case 1:     //registro ok ( rede principal )
                            log.Info("GSM: Registered to home network.");
                            return true;
                        // State 2 and any code not listed share the retry path. Each such reply
                        // uses up one of the five tries, and the method throws only when the
                        // counter reaches zero.
                        case 2:     //n?o registrado - met?r em pesquisa
                        default:
                            log.Info("GSM: Not registered, searching for network...");
                            tryNumber--;
                            if (tryNumber == 0)
                            {
                                throw new OopsException("GSM: Not registered!");
                            }
                            break;
                        case 3:     //registro negado
                            log.Error("GSM: Network registration denied!");
                            throw new OopsException("GSM Network Registration denied!");
                        case 4:     //desconhecido
                            log.Error("GSM: Unknown registration error!");
                            throw new OopsException("GSM Network Registration error!");
                        case 5:     //registro ok (rede roaming)
                            log.Info("GSM: Registered to foreign network (roaming).");
                            return true;
                    }
                }
                else if (--tryNumber == 0)
                    throw new OopsException("GSM: Not registered!");

                // wait 5 seconds
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// The first PDU octet gives the SMSC block length in octets. Skipping (length + 1) * 2 hex
        /// characters reaches the first TPDU octet; for "07..." that is position 16. Its low two
        /// bits are the message type indicator, and 00 marks a received SMS-DELIVER.
        /// </summary>
        private bool IsIncomingMessage(string pdu)
        {
            bool incoming;
            int smsDeliverPos;
            int i = Int16.Parse(pdu.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            smsDeliverPos = (i + 1) * 2;

            i = Int16.Parse(pdu.Substring(smsDeliverPos, 2), System.Globalization.NumberStyles.HexNumber);

            if ((i & 0x03) == 0)
                incoming = true;
            else
                incoming = false;

            return incoming;
        }

        /// <summary>
        /// Uses the same offset arithmetic as IsIncomingMessage, then tests the bit with value
        /// 0x02. That bit is set for type indicators 10 and 11, so ReadMessages checks
        /// IsIncomingMessage first.
        /// </summary>
        private bool IsStatusReportMessage(string pdu)
        {
            bool status;
            int smsDeliverPos;

            //Read message type from SCT
            int i = Int16.Parse(pdu.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            smsDeliverPos = (i + 1) * 2;

            //Read type unique identifier
            i = Int16.Parse(pdu.Substring(smsDeliverPos, 2), System.Globalization.NumberStyles.HexNumber);

            //Check if Bit2 is 1
            if ((i & 0x02) == 0x02)
                status = true;
            else
                status = false;

            return status;
        }

        /// <summary>
        /// Offset arithmetic as in IsIncomingMessage; true when the bit with value 0x01 is set,
        /// which covers type indicators 01 and 11.
        /// </summary>
        private bool IsOutgoingMessage(string pdu)
        {
            bool outgoing;
            int smsDeliverPos;
            int i = Int16.Parse(pdu.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            smsDeliverPos = (i + 1) * 2;

            i = Int16.Parse(pdu.Substring(smsDeliverPos, 2), System.Globalization.NumberStyles.HexNumber);

            if ((i & 0x01) == 1)
                outgoing = true;
            else
                outgoing = false;

            return outgoing;
        }

        /// <summary>
        /// Returns 0 for any ERROR reply. Otherwise it removes OK and all whitespace and splits on
        /// ':' and ','. For example, "+CBC: 0,85" becomes "+CBC:0,85", which splits into "+CBC",
        /// "0" and "85", so the third field, 85, is returned.
        /// </summary>
        public int GetBatteryLevel()
        {
            // Matches whenever ERROR, optionally followed by ": n", is preceded and followed by
            // whitespace. The leading ASCII class swallows anything before it, so "+CME ERROR: 10"
            // and a bare "ERROR" both count.
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);
            int battLevel;

            string response = atHandler.GetBatteryLevel();
            if (cmeErrorPattern.Match(response).Success)
                battLevel = 0;
            else
            {
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

                string[] split = response.Split(':', ',');
                battLevel = int.Parse(split[2]);
            }
            return battLevel;
        }

        /// <summary>
        /// Parsed like GetBatteryLevel but reads the first value. For example, "+CSQ: 17,99" gives
        /// "+CSQ", "17" and "99", so 17 is returned. GSMEvent is raised with the result even when
        /// an error reply produced 0.
        /// </summary>
        public int GetSignalLevel()
        {
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);
            int signalLevel;

            string response = atHandler.GetSignalLevel();
            if (cmeErrorPattern.Match(response).Success)
                signalLevel = 0;
            else
            {
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

                string[] split = response.Split(':', ',');
                signalLevel = int.Parse(split[1]);
            }

            // Pass to event handler
            if (GSMEvent != null)
                GSMEvent(new GSMLevelEventArgs(signalLevel));

            return signalLevel;
        }

        /// <summary>
        /// Runs a single registration query with no retries and turns the state into a Portuguese
        /// status message, which is raised through NetworkStatusEvent and returned. Unlike
        /// WaitForNetworkRegistration it never throws for a state. A state outside 0..5 leaves the
        /// result as an empty string, which is still raised and returned.
        /// </summary>
        public string GetNetworkRegistry()
        {
            string result = "";

            // Get response from atHandler
            string response = atHandler.GetNetworkRegistration();  // issue "AT+CREG?"

            // Check for failures
            if (response.ToLower().Contains("error"))
                result = "Erro ao obter informação!";
            else
            {
                // Extract "<n,stat>"
                response = response.ToLower().Replace("ok", "").Replace("\r", "").Replace("\n", "").Trim();

                // Split "<n,stat>" by ","
                string[] split = response.Split(',');

                switch (Int16.Parse(split[1]))
                {
                    case 0: //autoreg disabled
                        log.Error("GSM: Auto-registration disabled!");
                        result = "GSM: Auto-registo inactivo!";
                        break;
                    case 1:     //registro ok ( rede principal )
                        log.Info("GSM: Registered to home network.");
                        result = "GSM: Registado na Rede Principal!";
                        break;
                    case 2:     //n?o registrado - met?r em pesquisa
                        log.Info("GSM: Not registered, searching for network...");
                        result = "GSM: Não registado - procura Rede!";
                        break;
                    case 3:     //registro negado
                        log.Error("GSM: Network registration denied!");
                        result = "GSM: Registo negado pela Rede!";
                        break;
                    case 4:     //desconhecido
                        log.Error("GSM: Unknown registration error!");
                        result = "GSM: Erro desconhecido!";
                        break;
                    case 5:     //registro ok (rede roaming)
                        log.Info("GSM: Registered to foreign network (roaming).");
                        result = "GSM: Registado em rede estrangeira - Roaming";
                        break;
                }
            }

            // Pass to event handler
            if (NetworkStatusEvent != null)
                NetworkStatusEvent(new NetworkRegistryEventArgs(result));

            return result;
        }

        /// <summary>
        /// An error reply becomes "N.A."; otherwise the OK block and every whitespace character are
        /// removed. Spaces inside the value go too, so a reply such as "Model X" comes back as
        /// "ModelX". GetModel, GetSerialNo, GetImsi and GetSwVersion follow the same steps with
        /// their own atHandler call.
        /// </summary>
        public string GetManufacturer()
        {
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);

            // Get response from atHandler
            string response = atHandler.GetManufacturer();
            if (cmeErrorPattern.Match(response).Success)
                response = VALUE_NOT_REPORTED;
            else
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

            return response;
        }

        public string GetModel()
        {
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);

            // Get response from atHandler
            string response = atHandler.GetModel();
            if (cmeErrorPattern.Match(response).Success)
                response = VALUE_NOT_REPORTED;
            else
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

            return response;
        }

        public string GetSerialNo()
        {
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);

            // Get response from atHandler
            string response = atHandler.GetSerialNo();
            if (cmeErrorPattern.Match(response).Success)
                response = VALUE_NOT_REPORTED;
            else
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

            return response;
        }

        public string GetImsi()
        {
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);

            // Get response from atHandler
            string response = atHandler.GetImsi();
            if (cmeErrorPattern.Match(response).Success)
                response = VALUE_NOT_REPORTED;
            else
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

            return response;
        }

        public string GetSwVersion()
        {
            Regex cmeErrorPattern = new Regex(@"\s*[\x00-\x7F]*\s+ERROR(?:: \d+)?\s+", RegexOptions.IgnoreCase);
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            Regex crlfPattern = new Regex(@"\s+", RegexOptions.IgnoreCase);

            // Get response from atHandler
            string response = atHandler.GetSwVersion();
            if (cmeErrorPattern.Match(response).Success)
                response = VALUE_NOT_REPORTED;
            else
                response = crlfPattern.Replace(okPattern.Replace(response, ""), "");

            return response;
        }

        /// <summary>
        /// Chooses the SMS storage that later ListMessages and MemoryLocations calls in
        /// ReadMessages work against; the bool comes straight from atHandler.
        /// </summary>
        public bool SetStorageSIM()
        {
            if (!pConnected)
                throw new NotConnectedException();

            return atHandler.SetStorageSIM();
        }

        public bool SetStorageMEM()
        {
            if (!pConnected)
                throw new NotConnectedException();

            return atHandler.SetStorageMEM();
        }

        /// <summary>
        /// Accepts only numbers 12 to 14 characters long, counting a leading '+'. A 9-digit local
        /// number is rejected, while a '+' with a 3-digit country code and 9 digits (13 characters)
        /// passes.
        /// </summary>
        private bool CheckPhoneNumber(string _numero)
        {
            bool status = false;

            if (_numero.Length > 0 && _numero.Length > 11 && _numero.Length <= 14)
            {
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Reads every listed message in the given class and appends handled SMS to messageList.
        /// Each message added is also deleted from modem memory. Each list entry is a header line
        /// followed by a PDU line, and the loop stops at a blank line, at OK, or at a line
        /// containing "cmti".
        /// </summary>
        public virtual void ReadMessages(LinkedList<IncomingMessage> messageList, int messageClass)
        {
            Regex okPattern = new Regex(@"\s+OK\s+", RegexOptions.IgnoreCase);
            string line, pdu;
            string memLocation;
            StringReader response;
            int connectorPos;
            int idPos;
            int memIndex;
            IncomingMessage incomingMessage = null;
            IncomingMessage catMessage = null;

            if (pConnected)
            {
                // message will be read from the "currently set" memory location
                memLocation = atHandler.MemoryLocations;

                // Get Message List
                line = atHandler.ListMessages(messageClass);

                // pad response with an OK
                line = okPattern.Replace(line, "\nOK");

                response = new StringReader(line);
                // Skips leading blank lines; line ends up as the first non-blank line, or null for
                // an empty listing.
                while (true)
                {
                    line = response.ReadLine();
                    if (line == null)
                        break;

                    line = line.Trim();
                    if (line.Length > 0)
                        break;
                }


                while (line != null)
                {
                    line = line.Trim();
                    if (line.Length <= 0 || line.Equals("OK") || line.ToLower().Contains("cmti"))
                        break;

                    connectorPos = line.IndexOf(':');
                    idPos = line.IndexOf(',');
                    // The index lies between the colon and the first comma, so "+CMGL: 3,0,,25"
                    // gives " 3", which trims to 3. This parse sits outside the try below, so a
                    // malformed header line ends the whole call with an exception.
                    memIndex = Int16.Parse(line.Substring(connectorPos + 1, idPos - connectorPos - 1).Trim());

                    pdu = response.ReadLine();
                    incomingMessage = null;

                    try
                    {
                        if (IsIncomingMessage(pdu))
                        {
                            incomingMessage = new IncomingMessage(pdu, memIndex, memLocation.Substring(0, 2));
                            // A reference number of 0 marks a single-part message, which is
                            // delivered and deleted at once.
                            if (incomingMessage.MpRefNo == 0)
                            {
                                messageList.AddLast(incomingMessage);
                                // remove message from modem
                                DeleteMessage(incomingMessage);
                            }
                            else if (incomingMessage.MpSeqNo == 1)
                            {
                                // Only one multipart message is assembled at a time. A first part
                                // that arrives while another is in progress is skipped and left in
                                // modem memory, as is any part whose reference or sequence does
                                // not follow the current one.
                                if (catMessage == null)
                                {
                                    catMessage = new IncomingMessage(pdu, memIndex, memLocation.Substring(0, 2));
                                    catMessage.MpMemIndex = memIndex.ToString();
                                }
                            }
                            else if (catMessage != null && incomingMessage.MpRefNo == catMessage.MpRefNo
                                     && incomingMessage.MpSeqNo == (catMessage.MpSeqNo + 1))
                            {
                                // Parts have to arrive in order. For example, three parts at
                                // indices 5, 6 and 7 build MpMemIndex "5,6,7" and the joined text.
                                catMessage.Text += incomingMessage.Text;
                                catMessage.MpSeqNo = incomingMessage.MpSeqNo;
                                catMessage.MpMemIndex += "," + memIndex.ToString();
                                if (catMessage.MpSeqNo == catMessage.MpMaxNo)
                                {
                                    // Setting -1 makes DeleteMessage remove every index listed in
                                    // MpMemIndex instead of a single slot. A multipart message
                                    // still incomplete when the listing ends is neither returned
                                    // nor deleted.
                                    catMessage.MemIndex = -1;

                                    messageList.AddLast(catMessage);
                                    DeleteMessage(catMessage);
                                    catMessage = null;
                                }
                            }
                        }
                        else if (IsStatusReportMessage(pdu))
                        {
                            StatusReportMessage statusReport = new StatusReportMessage(pdu, memIndex,
                                                                                       memLocation.Substring(0, 2));

                            // Status reports are not added to messageList; they are surfaced as
                            // text in the form "[recipient] - Relatório [text]" and then deleted.
                            ManualDespoletaDadosRecebidos(string.Format("[{1}] - Relatório [{0}]", statusReport.Text,
                                                                        statusReport.Recipient));

                            DeleteMessage(statusReport);
                        }
                    }
                    catch (Exception)
                    {
                        // On any parsing or delete failure it reports the error, logs the raw line
                        // and PDU, and deletes the offending entry. It tries the parsed message
                        // first, then the in-progress multipart message, and otherwise the raw
                        // slot by index. The inner catch keeps a failed delete from stopping the
                        // loop.
                        ManualDespoletaDadosRecebidos("Erro ao processar SMS");

                        log.ErrorFormat("Unhandled SMS in inbox, skipping... line:{0} memIndex:{1} pdu:{2}",
                                        line, memIndex, pdu);
                        try
                        {
                            if (incomingMessage != null)
                                DeleteMessage(incomingMessage);
                            else if (catMessage != null)
                                DeleteMessage(catMessage);
                            else
                                DeleteMessage(memIndex, memLocation.Substring(0, 2));
                        }
                        catch (Exception)
                        {
                            log.Error("Error deleting msg");
                            ManualDespoletaDadosRecebidos("Erro ao apagar SMS");
                        }
                    }
                    // After the PDU line it moves to the next header line; the OK added above is
                    // what normally ends the loop.
                    line = response.ReadLine().Trim();
                }
                response.Close();
            }
            else
            {
                throw new NotConnectedException();
            }
        }

        /// <summary>
        /// Removes one stored message; throws NotConnectedException when not connected.
        /// </summary>
        public void DeleteMessage(int memIndex, string memLocation)
        {
            if (pConnected)
            {
                atHandler.DeleteMessage(memIndex, memLocation);
            }
            else
            {
                throw new NotConnectedException();
            }
        }

        /// <summary>
        /// A non-negative MemIndex deletes that slot. -1 with a non-empty MpMemIndex deletes each
        /// listed index, so "5,6,7" means three deletes. Any other case does nothing. The connected
        /// check happens in the index overload.
        /// </summary>
        public void DeleteMessage(IncomingMessage message)
        {
            if (message.MemIndex >= 0)
            {
                DeleteMessage(message.MemIndex, message.MemLocation);
            }
            else if (message.MemIndex == -1 && message.MpMemIndex.Length > 0)
            {
                foreach (string memPosition in message.MpMemIndex.Split(','))
                {
                    DeleteMessage(Int16.Parse(memPosition), message.MemLocation);
                }
            }
        }

        /// <summary>
        /// Lets callers raise PositionReceivedEvent; nothing happens when there are no subscribers.
        /// </summary>
        public void ManualDespoletaPosicaoRecebida(IPosition posicao)
        {
            if (PositionReceivedEvent != null)
                PositionReceivedEvent(new PositionReceivedEventArgs(posicao));
        }

        /// <summary>
        /// Raises DataReceivedEvent, which ReadMessages uses to report status reports and SMS
        /// errors.
        /// </summary>
        public void ManualDespoletaDadosRecebidos(string dados)
        {
            if (DataReceivedEvent != null)
                DataReceivedEvent(new DataReceivedEventArgs(dados));
        }

        public void SendMessage(OutgoingMessage msg)
        {
            LinkedList<OutgoingMessage> messageArray = new LinkedList<OutgoingMessage>();
            messageArray.AddLast(msg);
            SendMessage(messageArray);
        }

        /// <summary>
        /// Throws before sending anything when not connected. Each message is announced through
        /// serialDriver, not DataSentEvent, and is then sent either as one PDU or as several parts
        /// with the shared reference. A negative result from atHandler sets DispatchDate to
        /// DateTime.MinValue, and success stores the returned reference and the current time.
        /// </summary>
        public virtual void SendMessage(LinkedList<OutgoingMessage> messageList)
        {

            if (pConnected)
            {
                foreach (OutgoingMessage msg in messageList)
                {
                    serialDriver.DespoletaDadosEnviados(string.Format("[{0}]-{1}", msg.Recipient, msg.Text));

                    if (!msg.IsBig())
                    {
                        String pdu;
                        int length;
                        int res;

                        pdu = msg.GetPDU(pSmscNumber, 0, 0);

                        length = pdu.Length;
                        // The PDU is hex text, so half its length gives the octet count.
                        length /= 2;

                        // The length handed over leaves out the octets this arithmetic assigns to
                        // the SMSC address. An empty number removes one octet. For "+" followed by
                        // 11 digits, sca_len is 11, padded to 12, and smsc_len (2 + 12) / 2 = 7;
                        // one more octet is subtracted, 8 in all. A null number leaves the length
                        // unchanged.
                        if (pSmscNumber != null)
                        {
                            if (pSmscNumber.Length == 0)
                                length--;
                            else
                            {
                                int sca_len = pSmscNumber.Length;

                                if (pSmscNumber[0] == '+')
                                    sca_len--;

                                if (sca_len % 2 != 0)
                                    sca_len++;

                                int smsc_len = (2 + sca_len) / 2;

                                length = length - smsc_len - 1;
                            }
                        }

                        res = atHandler.SendMessage(length, pdu);

                        if (res >= 0)
                        {
                            msg.RefNo = res;
                            msg.DispatchDate = DateTime.Now;
                        }
                        else
                            msg.DispatchDate = DateTime.MinValue;
                    }
                    else
                    {
                        // All parts share outMpRefNo and differ by part number. RefNo and
                        // DispatchDate are overwritten per part, so afterwards they reflect the
                        // last part sent.
                        for (int i = 1; i <= msg.GetNoOfParts(); i++)
                        {
                            String pdu;
                            int length;
                            int res;

                            pdu = msg.GetPDU(pSmscNumber, outMpRefNo, i);

                            length = pdu.Length;
                            length /= 2;

                            if (pSmscNumber != null)
                            {
                                if (pSmscNumber.Length == 0)
                                    length--;
                                else
                                {
                                    int sca_len = pSmscNumber.Length;

                                    if (pSmscNumber[0] == '+')
                                        sca_len--;

                                    if (sca_len % 2 != 0)
                                        sca_len++;

                                    int smsc_len = (2 + sca_len) / 2;

                                    length = length - smsc_len - 1;
                                }
                            }

                            res = atHandler.SendMessage(length, pdu);

                            if (res >= 0)
                            {
                                msg.RefNo = res;
                                msg.DispatchDate = DateTime.Now;
                            }
                            else
                                msg.DispatchDate = DateTime.MinValue;
                        }

                        // Advances the reference once per multipart message and wraps 65535 back
                        // to 0.
                        outMpRefNo = (outMpRefNo + 1) % 65536;
                    }
                }
            }
            else
            {
                throw new NotConnectedException();
            }
        }

        /// <summary>
        /// Does not check the connected flag. Invalid numbers throw InvalidNumberException before
        /// anything is sent. Otherwise pending input is flushed and there is a 100 ms pause before
        /// dialling.
        /// </summary>
        public void MakeVoiveCall(string _numero)
        {
            bool status = CheckPhoneNumber(_numero);

            if (status)
            {
                serialDriver.EmptyBuffer();
                Thread.Sleep(100);

                atHandler.MakeVoiceCall(_numero);
            }
            else
            {
                throw new InvalidNumberException();
            }
        }

        /// <summary>
        /// Pending input is flushed after hanging up so that call replies do not remain in the
        /// driver buffer for later commands.
        /// </summary>
        public void HangUpVoiceCall()
        {
            atHandler.HangUpVoiceCall();
            serialDriver.EmptyBuffer();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Unlike MakeVoiveCall, the number is not validated here.
        /// </summary>
        public void MakeDataCall(string _numero)
        {
            atHandler.MakeDataCall(_numero);
            serialDriver.EmptyBuffer();
            Thread.Sleep(100);
        }

        public void HangUpDataCall()
        {
            atHandler.HangUpDataCall();
            serialDriver.EmptyBuffer();
            Thread.Sleep(100);
        }

        /// <summary>
        /// DataSentEvent fires before the command is sent, so subscribers see it even if the call
        /// then fails. The protocol supplies the command terminator, and any position parsed from
        /// the reply comes back through nova.
        /// </summary>
        public string SendCommandDataCall(string cmd, IProtocolHandler iProtocol, out IPosition nova)
        {
            if (DataSentEvent != null)
                DataSentEvent(new DataSentEventArgs(cmd));

            return atHandler.SendCommandDataCall(cmd, iProtocol.EndCharCommand, iProtocol, out nova);
        }

        /// <summary>
        /// Overload for IBLRotaGPS; it raises DataSentEvent and then passes everything to
        /// atHandler.
        /// </summary>
        public bool SendCommandRota(string cmd, IProtocolHandler iProto, IBLRotaGPS rotaObj)
        {
            if (DataSentEvent != null)
                DataSentEvent(new DataSentEventArgs(cmd));

            return atHandler.SendCommandRota(cmd, iProto, rotaObj);
        }
        #endregion

        #region Connection

        /// <summary>
        /// Throws AlreadyConnectedException on a second call. Returns false, without touching the
        /// port, when InitDeviceData fails. Any exception after that point is logged and the input
        /// buffer is flushed. Disconnect is then called, so the port is closed and the flag cleared
        /// when Close succeeds, and the exception is rethrown.
        /// </summary>
        public bool Connect()
        {
            if (pConnected)
                throw new AlreadyConnectedException();

            if (!InitDeviceData(port, baud, timeout, CommandReceivedEvent, CommandSentEvent, DataSentEvent,
                                DataReceivedEvent, PositionReceivedEvent))
                return false;

            try
            {
                serialDriver.Open();
                atHandler.Sync();
                atHandler.EchoOff();


                Thread.Sleep(500);

                if (atHandler.IsAlive())
                {
                    // check PIN
                    if (atHandler.WaitingForPin())
                    {
                        // A PIN is needed only when the modem asks for one; a missing or rejected
                        // PIN goes through the catch below and closes the port.
                        if (pPin == null)
                            throw new NoPinException();

                        if (!atHandler.EnterPin(pPin))
                            throw new InvalidPinException();
                    }

                    Thread.Sleep(200);

                    // check if registration is needed
                    if (WaitForNetworkRegistry)
                        WaitForNetworkRegistration();

                    Thread.Sleep(200);

                    atHandler.SetVerboseErrors();

                    // check for PDU suport
                    if (!atHandler.SetPduMode())
                        throw new NoPduSupportException();

                    Thread.Sleep(100);

                    // Set before DisableIndications, so a failure there still reaches the catch,
                    // whose Disconnect clears the flag again.
                    pConnected = true;

                    // disable new SMS indication
                    atHandler.DisableIndications();

                    Thread.Sleep(100);
                }
                else
                {
                    throw new NotConnectedException();
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error while trying to Connect", ex);
                serialDriver.EmptyBuffer();
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// A failing Close is logged and not rethrown, and the connected flag then stays unchanged.
        /// </summary>
        public void Disconnect()
        {
            log.Debug("Disconnecting ...");
            // If the driver reports no errors, it is disconnected.
            try
            {
                serialDriver.Close();
                pConnected = false;
            }
            catch (Exception ex)
            {
                log.Error("Error while Disconnecting", ex);
            }
            log.Debug("Disconnected.");
        }

        /// <summary>
        /// Reads the IMEI on a short-lived session that opens and closes the port and never touches
        /// the connected flag. Replies of 15 characters or fewer are returned unchanged. Longer
        /// ones are lowercased, and line breaks, OK, error prefixes and an echoed "at+cgsn" are
        /// removed, so a 15-digit reply wrapped in line breaks and OK comes back as the 15 digits.
        /// </summary>
        public string GetIMEI()
        {
            try
            {
                if (!InitDeviceData(port, baud, timeout, CommandReceivedEvent, CommandSentEvent, DataSentEvent,
                                    DataReceivedEvent, PositionReceivedEvent))
                    throw new NotConnectedException();

                serialDriver.Open();

                string rawResposta = atHandler.GetImei();

                if (rawResposta.Length > 15)
                {
                    rawResposta = rawResposta.Replace("\r", "").Replace("\n", "").ToLower().Replace("ok", "").Replace("+cms error", "").Replace("+ cme error", "").Replace("at+cgsn", "");
                }

                serialDriver.Close();

                return rawResposta;

            }
            catch (Exception ex)
            {
                log.Error("Error while getting IMEI", ex);
                serialDriver.Close();
                throw;
            }
        }

        #endregion Connection

        #region Send/Receive Device Data

        /// <summary>
        /// Flushes pending input, then pauses 500 ms before returning.
        /// </summary>
        public void ClearBuffer()
        {
            serialDriver.EmptyBuffer();
            Thread.Sleep(500);
        }

        /// <summary>
        /// The base version builds nothing and returns false, which makes Connect return false and
        /// GetIMEI throw NotConnectedException. Overrides get the connection settings and the event
        /// delegates as they stand at the time of the call.
        /// </summary>
        public virtual bool InitDeviceData(string port, int baud, int timeout, CommandReceivedEventHandler cmRcEv, CommandSentEventHandler cmSnEv, DataSentEventHandler dtSntEv, DataReceivedEventHandler dtRcEv, PositionReceivedEventHandler psRcEv)
        {
            //No base, nao realizamos qualquer estrutura
            return false;
        }

        /// <summary>
        /// Overload for IBLRotaRaw with the same event-then-delegate order as the IBLRotaGPS
        /// version.
        /// </summary>
        public bool SendCommandRota(string cmd, IProtocolHandler iProto, IBLRotaRaw rotaObj)
        {
            if (DataSentEvent != null)
                DataSentEvent(new DataSentEventArgs(cmd));

            return atHandler.SendCommandRota(cmd, iProto, rotaObj);
        }
        #endregion Send/Receive Device Data
    }
}
