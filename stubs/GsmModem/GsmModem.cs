/* ************************************************************** *
 * Stand-in for the GSM modem (a device this machine lacks).      *
 * Plays the modem on a pseudo-terminal: answers the AT commands  *
 * that the library sends, keeps two SMS stores (SIM "SM" and     *
 * modem memory "ME") and the PDUs sent, and in a data call plays *
 * the tracking unit at the far end with the text it is given.    *
 * **************************************************************/

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class GsmModem : IDisposable
    {
        #region libc

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);

        #endregion

        private const string OK = "\r\nOK\r\n";
        private const int CAPACITY = 30;

        private class StoredMessage
        {
            public string Pdu;
            public int Stat;    // 0 não lida, 1 lida
        }

        private int master = -1;
        private int slave = -1;
        private Thread reader;
        private volatile bool running;

        private bool echo = true;
        private bool cmee;
        private bool pinPending;
        private bool dataMode;
        private int pduLength = -1;
        private int reference;
        private string store = "SM";
        private readonly StringBuilder line = new StringBuilder();
        private readonly Dictionary<string, SortedDictionary<int, StoredMessage>> stores =
            new Dictionary<string, SortedDictionary<int, StoredMessage>>
            {
                { "SM", new SortedDictionary<int, StoredMessage>() },
                { "ME", new SortedDictionary<int, StoredMessage>() }
            };

        // PIN pedido até ser introduzido; null quando o SIM não tem PIN
        public string Pin { get; set; }
        // <stat> do +CREG: 1 rede principal, 3 registo negado, 5 roaming
        public int RegistrationStatus { get; set; } = 1;
        // identidade: um valor vazio responde ERROR, como sem SIM
        public string Manufacturer { get; set; } = "SIEMENS";
        public string Model { get; set; } = "MC35i";
        public string SerialNo { get; set; } = "351234567890123";
        public string Imsi { get; set; } = "268011234567890";
        public string SwVersion { get; set; } = "REVISION 02.06";
        public int BatteryLevel { get; set; } = 80;
        public int Rssi { get; set; } = 20;
        // registos da unidade de seguimento, a resposta a tudo o que chega numa chamada de dados
        public string TrackerText { get; set; } = "";
        // o modem cala-se antes do código final (OK, CONNECT) de cada resposta
        public bool StopBeforeResult { get; set; }
        // onde se escreve cada comando recebido e cada PDU enviada
        public TextWriter Output { get; set; }

        public string PortName { get; private set; }
        public ConcurrentQueue<string> Commands { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> SentPdus { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> DataReceived { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Abre o pseudo-terminal e começa a responder em PortName
        /// </summary>
        public void Start()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("posix_openpt: " + Marshal.GetLastPInvokeErrorMessage());
            PortName = Marshal.PtrToStringAnsi(ptsname(master));

            // o lado escravo fica aberto enquanto o modem vive: sem ele, a leitura do mestre falha com EIO
            slave = open(PortName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            if (slave < 0 || tcgetattr(slave, termios) != 0)
                throw new IOException(PortName + ": " + Marshal.GetLastPInvokeErrorMessage());
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);

            pinPending = Pin != null;
            running = true;
            reader = new Thread(Run) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// Guarda uma SMS (PDU SMS-DELIVER ou SMS-STATUS-REPORT em hexadecimal) no SIM, não lida
        /// </summary>
        public void Store(string pdu)
        {
            lock (stores)
            {
                SortedDictionary<int, StoredMessage> sim = stores["SM"];
                int index = 1;
                while (sim.ContainsKey(index))
                    index++;
                sim[index] = new StoredMessage { Pdu = pdu, Stat = 0 };
            }
        }

        public int StoredCount(string memory)
        {
            lock (stores)
                return stores[memory].Count;
        }

        public void Dispose()
        {
            running = false;
            reader?.Join();
            if (slave >= 0)
                close(slave);
            if (master >= 0)
                close(master);
        }

        private void Run()
        {
            byte[] buffer = new byte[4096];
            PollFd pfd = new PollFd { fd = master, events = POLLIN };
            while (running)
            {
                pfd.revents = 0;
                if (poll(ref pfd, 1, 100) <= 0)
                    continue;
                int count = (int)read(master, buffer, buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                lock (stores)
                    Receive(Encoding.Latin1.GetString(buffer, 0, count));
            }
        }

        private void Receive(string chunk)
        {
            if (dataMode)
            {
                ReceiveData(chunk);
                return;
            }

            foreach (char c in chunk)
            {
                if (pduLength >= 0)
                {
                    // PDU depois do "> ", até ao Ctrl-Z; ESC cancela
                    if (c == '\u001A')
                        ReceivePdu(line.ToString().Trim());
                    else if (c == '\u001B')
                        pduLength = -1;
                    else
                    {
                        line.Append(c);
                        continue;
                    }
                    line.Clear();
                }
                else if (c == '\r')
                {
                    string cmd = line.ToString().Trim();
                    line.Clear();
                    if (cmd.Length > 0)
                    {
                        Commands.Enqueue(cmd);
                        Output?.WriteLine(cmd);
                        string echoed = echo ? cmd + "\r" : "";
                        string answer = Answer(cmd);
                        if (StopBeforeResult)
                            answer = answer.Substring(0, answer.LastIndexOf("\r\n", answer.Length - 3) + 2);
                        Write(echoed + answer);
                    }
                }
                else if (c != '\n')
                    line.Append(c);
            }
        }

        private string Answer(string cmd)
        {
            string up = cmd.ToUpperInvariant();

            switch (up)
            {
                case "AT":
                case "AT+CMGF=0":
                case "AT+CMMS=1":
                case "ATH":
                    return OK;
                case "ATE0":
                    echo = false;
                    return OK;
                case "ATE1":
                    echo = true;
                    return OK;
                case "AT+CMEE=1":
                    cmee = true;
                    return OK;
                case "AT+CPIN?":
                    return Reply(pinPending ? "+CPIN: SIM PIN" : "+CPIN: READY");
                case "AT+CREG?":
                    return Reply("+CREG: 0," + RegistrationStatus);
                case "AT+CGMI":
                    return Identity(Manufacturer);
                case "AT+CGMM":
                    return Identity(Model);
                case "AT+CGSN":
                    return Identity(SerialNo);
                case "AT+CIMI":
                    return Identity(Imsi);
                case "AT+CGMR":
                    return Identity(SwVersion);
                case "AT+CBC":
                    return Reply("+CBC: 0," + BatteryLevel);
                case "AT+CSQ":
                    return Reply("+CSQ: " + Rssi + ",99");
                case "AT+CPMS=\"SM\"":
                case "AT+CPMS=\"ME\"":
                    store = up.Substring(9, 2);
                    int used = stores[store].Count;
                    return Reply(string.Format("+CPMS: {0},{1},{0},{1},{0},{1}", used, CAPACITY));
            }

            if (up.StartsWith("AT+CPIN="))
            {
                if (Pin == null || cmd.Substring(8).Trim('"') != Pin)
                    return Error("CME", 16);
                pinPending = false;
                return OK;
            }
            // Any AT+CNMI setting is accepted and ignored. This stub never sends unsolicited
            // results such as +CMTI, unlike a real modem with new-message indications switched on,
            // so messages added with Store are only seen through AT+CMGL.
            if (up.StartsWith("AT+CNMI="))
                return OK;
            if (up.StartsWith("AT+CMGS="))
            {
                if (!int.TryParse(up.Substring(8), out pduLength))
                    return "\r\nERROR\r\n";
                return "\r\n> ";
            }
            if (up.StartsWith("AT+CMGL="))
                return List(int.Parse(up.Substring(8)));
            if (up.StartsWith("AT+CMGD="))
                return stores[store].Remove(int.Parse(up.Substring(8))) ? OK : Error("CMS", 321);
            if (up.StartsWith("ATD"))
            {
                if (up.EndsWith(";"))
                    return OK;          // chamada de voz
                // Every data call connects at once with CONNECT 9600. A real modem can also answer
                // NO CARRIER, BUSY or NO ANSWER, which this stub never sends.
                dataMode = true;        // chamada de dados: a unidade de seguimento do outro lado
                return "\r\nCONNECT 9600\r\n";
            }
            // Any command not matched above, such as AT+CREG=n or AT+CMGR, gets a plain ERROR
            // here, although a real modem supports it.
            return "\r\nERROR\r\n";
        }

        private void ReceivePdu(string pdu)
        {
            // o comprimento dado é o da TPDU: a PDU menos o campo do SMSC
            int smscOctets = Convert.ToInt32(pdu.Substring(0, 2), 16) + 1;
            if (pdu.Length / 2 - smscOctets != pduLength)
                Write(Error("CMS", 304));
            else
            {
                SentPdus.Enqueue(pdu);
                Output?.WriteLine("PDU " + pdu);
                reference = (reference + 1) % 256;
                Write(Reply("+CMGS: " + reference));
            }
            pduLength = -1;
        }

        private void ReceiveData(string chunk)
        {
            // This stub ends data mode with OK whenever "+++" appears anywhere in a received
            // chunk. A Hayes-style modem only takes it as an escape when it is surrounded by guard
            // time with no other data.
            if (chunk.Contains("+++"))
            {
                dataMode = false;
                Write(OK);
                return;
            }
            DataReceived.Enqueue(chunk);
            Output?.WriteLine("DADOS " + chunk);
            Write(TrackerText);
        }

        private string List(int stat)
        {
            StringBuilder list = new StringBuilder();
            foreach (KeyValuePair<int, StoredMessage> entry in stores[store])
            {
                StoredMessage msg = entry.Value;
                if (stat != 4 && msg.Stat != stat)
                    continue;
                int tpduLength = msg.Pdu.Length / 2 - Convert.ToInt32(msg.Pdu.Substring(0, 2), 16) - 1;
                list.AppendFormat("+CMGL: {0},{1},,{2}\r\n{3}\r\n", entry.Key, msg.Stat, tpduLength, msg.Pdu);
                msg.Stat = 1;
            }
            return list.Length == 0 ? OK : "\r\n" + list + OK;
        }

        private string Identity(string value)
        {
            return string.IsNullOrEmpty(value) ? Error("CME", 10) : Reply(value);
        }

        private static string Reply(string line)
        {
            return "\r\n" + line + "\r\n" + OK;
        }

        private string Error(string kind, int code)
        {
            return cmee ? string.Format("\r\n+{0} ERROR: {1}\r\n", kind, code) : "\r\nERROR\r\n";
        }

        private void Write(string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            write(master, bytes, bytes.Length);
        }
    }
}
