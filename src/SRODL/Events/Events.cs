/*
 * Declares the delegates and argument classes for events a modem handler raises: signal level,
 * network registration, AT commands sent and received, raw data sent and received, and positions
 * from the remote unit. Each args class stores one readonly value set in its constructor and
 * exposes it through a getter-only property, so one subscriber cannot replace the value another
 * subscriber receives.
 */
using System;
using SRODL.Interfaces;

namespace SRODL.Events
{
    /// <summary>
    /// These delegates take only the arguments object, with no sender parameter, so the signature
    /// alone does not tell a handler which modem raised the event.
    /// </summary>
    public delegate void GSMLevelEventHandler(GSMLevelEventArgs e);
    public delegate void NetworkRegistryEventHandler(NetworkRegistryEventArgs e);
    public delegate void CommandReceivedEventHandler(CommandReceivedEventArgs e);
    public delegate void CommandSentEventHandler(CommandSentEventArgs e);
    public delegate void DataReceivedEventHandler(DataReceivedEventArgs e);
    public delegate void DataSentEventHandler(DataSentEventArgs e);
    public delegate void PositionReceivedEventHandler(PositionReceivedEventArgs e);

    /// <summary>
    /// Nível de sinal GSM lido do modem
    /// </summary>
    public class GSMLevelEventArgs : EventArgs
    {
        /// <summary>
        /// The level is stored exactly as given, with no range check.
        /// </summary>
        private readonly int level;

        public GSMLevelEventArgs(int level)
        {
            this.level = level;
        }

        public int Level
        {
            get { return level; }
        }
    }

    /// <summary>
    /// Estado do registo na rede GSM
    /// </summary>
    public class NetworkRegistryEventArgs : EventArgs
    {
        /// <summary>
        /// The status is kept as the raw string passed in, not as a parsed value.
        /// </summary>
        private readonly string status;

        public NetworkRegistryEventArgs(string status)
        {
            this.status = status;
        }

        public string Status
        {
            get { return status; }
        }
    }

    /// <summary>
    /// Resposta recebida do modem
    /// </summary>
    public class CommandReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// CommandReceivedEventArgs and CommandSentEventArgs have the same shape; only the class
        /// and the delegate type tell received commands from sent ones.
        /// </summary>
        private readonly string command;

        public CommandReceivedEventArgs(string command)
        {
            this.command = command;
        }

        public string Command
        {
            get { return command; }
        }
    }

    /// <summary>
    /// Comando enviado ao modem
    /// </summary>
    public class CommandSentEventArgs : EventArgs
    {
        private readonly string command;

        public CommandSentEventArgs(string command)
        {
            this.command = command;
        }

        public string Command
        {
            get { return command; }
        }
    }

    /// <summary>
    /// Dados recebidos (SMS, relatórios, posições)
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The data is passed through as text; the example program simply prints it.
        /// </summary>
        private readonly string data;

        public DataReceivedEventArgs(string data)
        {
            this.data = data;
        }

        public string Data
        {
            get { return data; }
        }
    }

    /// <summary>
    /// Dados enviados (SMS, comandos de chamada de dados)
    /// </summary>
    public class DataSentEventArgs : EventArgs
    {
        private readonly string data;

        public DataSentEventArgs(string data)
        {
            this.data = data;
        }

        public string Data
        {
            get { return data; }
        }
    }

    /// <summary>
    /// Posição recebida da unidade remota
    /// </summary>
    public class PositionReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// The constructor does not check for null, so subscribers may receive a null Position.
        /// </summary>
        private readonly IPosition position;

        public PositionReceivedEventArgs(IPosition position)
        {
            this.position = position;
        }

        public IPosition Position
        {
            get { return position; }
        }
    }
}
