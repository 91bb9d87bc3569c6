/*
 * Sixteen read-write properties, each matching the column of the same name in the RotaSMS table.
 * RotaSMS implements this interface, and BLRotaSMS holds one instance and reads every property
 * when it inserts a row.
 */
using System;

namespace SRODL.Interfaces.Rotas
{
    /// <summary>
    /// Posição recebida fora da rota, guardada na tabela RotaSMS
    /// </summary>
    public interface IRotaSMS
    {
        DateTime Data { get; set; }
        double Latitude { get; set; }
        double Longitude { get; set; }
        double Altitude { get; set; }
        int Velocidade { get; set; }
        int Rumo { get; set; }
        int Satelites { get; set; }
        int Inputs { get; set; }
        int Outputs { get; set; }
        int CustomInput_1 { get; set; }
        int CustomInput_2 { get; set; }
        int RazaoSMSID { get; set; }
        int EtapaID { get; set; }
        int ProvaID { get; set; }
        int SafetyBoxID { get; set; }
        int VeiculoID { get; set; }
    }
}
