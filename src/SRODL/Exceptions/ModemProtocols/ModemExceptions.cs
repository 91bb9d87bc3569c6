using System;

namespace SRODL.Exceptions.ModemProtocols
{
    /// <summary>O modem não respondeu</summary>
    public class NoResponseException : Exception
    {
    }

    /// <summary>Falha no registo na rede GSM</summary>
    public class OopsException : Exception
    {
        public OopsException(string message) : base(message)
        {
        }
    }

    /// <summary>Operação sem ligação ao modem</summary>
    public class NotConnectedException : Exception
    {
    }

    /// <summary>Connect numa ligação já estabelecida</summary>
    public class AlreadyConnectedException : Exception
    {
    }

    /// <summary>O modem pede o PIN e nenhum foi definido</summary>
    public class NoPinException : Exception
    {
    }

    /// <summary>O modem recusou o PIN</summary>
    public class InvalidPinException : Exception
    {
    }

    /// <summary>O modem não suporta o modo PDU</summary>
    public class NoPduSupportException : Exception
    {
    }

    /// <summary>Número de telefone inválido</summary>
    public class InvalidNumberException : Exception
    {
    }

    /// <summary>A chamada não foi estabelecida</summary>
    public class CannotConnectException : Exception
    {
        public CannotConnectException(string message) : base(message)
        {
        }
    }

    /// <summary>Fim da rota recebido da unidade</summary>
    public class RotaEndException : Exception
    {
    }
}
