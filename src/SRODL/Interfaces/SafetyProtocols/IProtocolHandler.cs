using System.Collections.Generic;
using SRODL.ClassDefinition.SafetyProtocols;

namespace SRODL.Interfaces.SafetyProtocols
{
    /// <summary>
    /// Protocolo da unidade de seguimento na chamada de dados
    /// </summary>
    public interface IProtocolHandler
    {
        string StartCharCommand { get; }
        string EndCharCommand { get; }
        string StartCharRota { get; }
        string EndCharRota { get; }
        string MessageEndRota { get; }

        // razões das posições de rota; null aceita todas
        List<int> RotaIDs { get; }

        string PreTreatmentDataCall(string data);
        ReturnableType Parse(string data);

        // comando que apaga a rota lida na unidade; vazio quando não é preciso
        string DeleteRota(int posicoesLidas);
    }
}
