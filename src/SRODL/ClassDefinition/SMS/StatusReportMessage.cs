namespace SRODL.ClassDefinition.SMS
{
    /// <summary>
    /// Relatório de entrega: descodifica a PDU SMS-STATUS-REPORT (3GPP TS 23.040), com o SMSC à cabeça
    /// </summary>
    public class StatusReportMessage : IncomingMessage
    {
        public StatusReportMessage(string pdu, int memIndex, string memLocation)
            : base(memIndex, memLocation)
        {
            PduReader reader = new PduReader(pdu);
            reader.Skip(reader.Octet());   // SMSC
            reader.Octet();                // primeiro octeto
            reader.Octet();                // TP-MR
            Recipient = reader.Address();
            reader.Skip(14);               // TP-SCTS e TP-DT

            // TP-ST
            int status = reader.Octet();
            if (status < 0x20)
                Text = "Entregue";
            else if (status < 0x40)
                Text = "Pendente";
            else
                Text = "Falhou";
        }

        public string Recipient { get; private set; }
    }
}
