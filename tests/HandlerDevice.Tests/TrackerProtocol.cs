/*
 * Supplies the tracker-side pieces RotaTests needs: a protocol handler that parses position
 * records, the Position they become, and a Rota sink that records each insert as a line of text.
 * The delimiter properties describe how records and commands are framed. The Rota_* ids end up in
 * the RotaSMS row asserted by RotaTests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SRODL.ClassDefinition.SafetyProtocols;
using SRODL.Interfaces;
using SRODL.Interfaces.Rotas;
using SRODL.Interfaces.SafetyProtocols;

namespace HandlerDevice.Tests
{
    // O que um chamador entrega: o protocolo da unidade ("$P,<razao>,<lat>,<lon>,<vel>#", fim "$FIM#"),
    // as suas posições e a rota onde são inseridas.
    public class TrackerProtocol : IProtocolHandler
    {
        /// <summary>
        /// Three records with reasons 1, 9 and 2 come before the $FIM# terminator; 9 is outside
        /// RotaIDs.
        /// </summary>
        public const string Records = "$P,1,38.70,-9.10,50#$P,9,38.71,-9.11,60#$P,2,38.72,-9.12,70#$FIM#";

        public string StartCharCommand => "$";
        public string EndCharCommand => "#";
        public string StartCharRota => "$";
        public string EndCharRota => "#";
        public string MessageEndRota => "FIM";
        /// <summary>
        /// Holds the reasons of records that go to the route; a new list is built on every read.
        /// </summary>
        public List<int> RotaIDs => new List<int> { 1, 2 };

        public string PreTreatmentDataCall(string data) => data.Trim();

        public ReturnableType Parse(string data)
        {
            // Trimming $ and # and splitting on commas gives P, reason, latitude, longitude and
            // speed. So $P,9,38.71,-9.11,60# yields reason 9, 38.71, -9.11 and speed 60. A record
            // with fewer than five fields makes the indexing throw.
            string[] f = data.Trim('$', '#').Split(',');
            return new ReturnableType
            {
                ReturningType = RetType.POSITION,
                ReturningObject = new Position
                {
                    Razao = int.Parse(f[1]),
                    Latitude = decimal.Parse(f[2], CultureInfo.InvariantCulture),
                    Longitude = decimal.Parse(f[3], CultureInfo.InvariantCulture),
                    Velocidade = int.Parse(f[4])
                }
            };
        }

        /// <summary>
        /// Returns only DEL and the count; RotaTests expects $DEL,3# on the line.
        /// </summary>
        public string DeleteRota(int posicoesLidas) => "DEL," + posicoesLidas;
    }

    public class Position : IPosition
    {
        public DateTime Data { get; set; } = new DateTime(2026, 12, 11, 10, 0, 0);
        public decimal Latitude { get; set; }
        public decimal Longitude { get; set; }
        public decimal Altitude { get; set; }
        public decimal AnalogInput1 { get; set; }
        public decimal AnalogInput2 { get; set; }
        public int Velocidade { get; set; }
        public int Rumo { get; set; }
        public int Satelites { get; set; }
        public int Inputs { get; set; }
        public int Outputs { get; set; }
        /// <summary>
        /// The default 4 is the last number in every Inserted line.
        /// </summary>
        public int Cobertura { get; set; } = 4;
        public int Razao { get; set; }
        public string GeneralData1 { get; set; }
    }

    public class Rota : IBLRotaGPS, IBLRotaRaw
    {
        public List<string> Inserted = new List<string>();

        public int Rota_EtapaID => 3;
        public int Rota_ProvaID => 2;
        public int Rota_SafetyID => 5;
        public int Rota_VeiculoID => 12;

        public void InsertRotaGPS(DateTime data, double latitude, double longitude, int velocidade, int rumo,
                                  double altitude, int satelites, int inputs, int outputs, int statusPosicao,
                                  int processado, int cobertura, int razao)
        {
            Inserted.Add(string.Format(CultureInfo.InvariantCulture, "GPS {0} {1} {2} {3} {4}", razao, latitude, longitude, velocidade, cobertura));
        }

        /// <summary>
        /// Takes razao before cobertura, the reverse of InsertRotaGPS, but the line format lists
        /// them in the same order as the GPS line.
        /// </summary>
        public void InsertRotaRAW(DateTime data, double latitude, double longitude, int velocidade, int rumo,
                                  double altitude, int satelites, int inputs, int outputs, int statusPosicao,
                                  int processado, int razao, int cobertura)
        {
            Inserted.Add(string.Format(CultureInfo.InvariantCulture, "RAW {0} {1} {2} {3} {4}", razao, latitude, longitude, velocidade, cobertura));
        }
    }
}
