/*
 * Read-only view of one position report from a tracking unit: coordinates, altitude and analog
 * inputs are decimal, while speed, heading, satellites and input/output states are int.
 */
using System;

namespace SRODL.Interfaces
{
    /// <summary>
    /// Posição enviada por uma unidade de seguimento
    /// </summary>
    public interface IPosition
    {
        DateTime Data { get; }
        decimal Latitude { get; }
        decimal Longitude { get; }
        decimal Altitude { get; }
        decimal AnalogInput1 { get; }
        decimal AnalogInput2 { get; }
        int Velocidade { get; }
        int Rumo { get; }
        int Satelites { get; }
        int Inputs { get; }
        int Outputs { get; }
        int Cobertura { get; }
        int Razao { get; }
        string GeneralData1 { get; }
    }
}
