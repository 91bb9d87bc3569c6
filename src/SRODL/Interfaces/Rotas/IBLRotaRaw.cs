using System;

namespace SRODL.Interfaces.Rotas
{
    /// <summary>
    /// Rota em bruto de um veículo numa etapa, onde se inserem as posições lidas
    /// </summary>
    public interface IBLRotaRaw
    {
        int Rota_EtapaID { get; }
        int Rota_ProvaID { get; }
        int Rota_SafetyID { get; }
        int Rota_VeiculoID { get; }

        void InsertRotaRAW(DateTime data, double latitude, double longitude, int velocidade, int rumo,
                           double altitude, int satelites, int inputs, int outputs, int statusPosicao,
                           int processado, int razao, int cobertura);
    }
}
