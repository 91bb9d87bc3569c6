/*
 * Data holder implementing IRotaSMS, with sixteen settable auto-properties, one for each RotaSMS
 * table column that BLRotaSMS.Insert binds.
 */
using System;
using SRODL.Interfaces.Rotas;

namespace SRODL.ClassDefinition.Rotas
{
    public class RotaSMS : IRotaSMS
    {
        public DateTime Data { get; set; }
        /// <summary>
        /// Coordinates and altitude are double here but decimal in IPosition, so copying a position
        /// into this class needs an explicit conversion.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public int Velocidade { get; set; }
        public int Rumo { get; set; }
        public int Satelites { get; set; }
        public int Inputs { get; set; }
        public int Outputs { get; set; }
        public int CustomInput_1 { get; set; }
        public int CustomInput_2 { get; set; }
        public int RazaoSMSID { get; set; }
        public int EtapaID { get; set; }
        public int ProvaID { get; set; }
        public int SafetyBoxID { get; set; }
        public int VeiculoID { get; set; }
    }
}
