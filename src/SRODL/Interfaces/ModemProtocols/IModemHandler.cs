/*
 * Contract for driving a GSM modem. It covers connecting, identity and status queries, SMS storage
 * selection, sending, reading and deleting messages, voice and data calls, and route download over
 * a data call. Results arrive both as return values and through the seven events declared here.
 */
using System.Collections.Generic;
using SRODL.ClassDefinition.SMS;
using SRODL.Events;
using SRODL.Interfaces.Rotas;
using SRODL.Interfaces.SafetyProtocols;

namespace SRODL.Interfaces.ModemProtocols
{
    /// <summary>
    /// Operações sobre um modem GSM
    /// </summary>
    public interface IModemHandler
    {
        event GSMLevelEventHandler GSMEvent;
        event NetworkRegistryEventHandler NetworkStatusEvent;
        event CommandReceivedEventHandler CommandReceivedEvent;
        event CommandSentEventHandler CommandSentEvent;
        event DataReceivedEventHandler DataReceivedEvent;
        event DataSentEventHandler DataSentEvent;
        event PositionReceivedEventHandler PositionReceivedEvent;

        bool Connect();
        void Disconnect();
        string GetIMEI();

        string GetManufacturer();
        string GetModel();
        string GetSerialNo();
        string GetImsi();
        string GetSwVersion();

        int GetSignalLevel();
        int GetBatteryLevel();
        string GetNetworkRegistry();

        bool SetStorageSIM();
        bool SetStorageMEM();

        void SendMessage(OutgoingMessage msg);
        void SendMessage(LinkedList<OutgoingMessage> messageList);
        /// <summary>
        /// The caller creates the list and the method fills it; the example passes an empty list
        /// with messageClass 0 and reads the list afterwards.
        /// </summary>
        void ReadMessages(LinkedList<IncomingMessage> messageList, int messageClass);
        void DeleteMessage(int memIndex, string memLocation);
        void DeleteMessage(IncomingMessage message);

        void MakeVoiveCall(string _numero);
        void HangUpVoiceCall();

        void MakeDataCall(string _numero);
        /// <summary>
        /// Returns the reply text, and passes any position parsed from it back through the out
        /// parameter.
        /// </summary>
        string SendCommandDataCall(string cmd, IProtocolHandler iProtocol, out IPosition nova);
        void HangUpDataCall();
        /// <summary>
        /// The two SendCommandRota overloads differ only in where route positions are stored: an
        /// IBLRotaGPS or an IBLRotaRaw.
        /// </summary>
        bool SendCommandRota(string cmd, IProtocolHandler iProto, IBLRotaGPS rotaObj);
        bool SendCommandRota(string cmd, IProtocolHandler iProto, IBLRotaRaw rotaObj);

        void ManualDespoletaPosicaoRecebida(IPosition posicao);
        void ManualDespoletaDadosRecebidos(string dados);
        void ClearBuffer();
    }
}
