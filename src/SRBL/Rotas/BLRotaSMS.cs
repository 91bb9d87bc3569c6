/*
 * Writes one IRotaSMS position as a row of the SQLite table RotaSMS. Each Insert call opens a
 * fresh connection from the static connection string, creates the table if it is missing, and
 * inserts all sixteen fields through named parameters in table-column order. The using block
 * closes the connection at the end, so calls share no open state. Only ConnectionString is shared,
 * and changing it redirects every later insert.
 */
using Microsoft.Data.Sqlite;
using SRODL.Interfaces.Rotas;

namespace SRBL.Rotas
{
    /// <summary>
    /// Guarda na tabela RotaSMS as posições recebidas fora da rota
    /// </summary>
    public class BLRotaSMS : IBLRotaSMS
    {
        // base de dados SQLite da tabela RotaSMS
        public static string ConnectionString = "Data Source=RotaSMS.db";

        /// <summary>
        /// The position is held by reference and read on every Insert, so changes made to it after
        /// construction appear in the next row written.
        /// </summary>
        private readonly IRotaSMS rotaSMS;

        public BLRotaSMS(IRotaSMS rotaSMS)
        {
            this.rotaSMS = rotaSMS;
        }

        public void Insert()
        {
            using (SqliteConnection conn = new SqliteConnection(ConnectionString))
            {
                // With this connection string, opening creates RotaSMS.db in the current working
                // directory if it does not exist yet.
                conn.Open();

                SqliteCommand create = conn.CreateCommand();
                create.CommandText =
                    "CREATE TABLE IF NOT EXISTS RotaSMS (Data TEXT, Latitude REAL, Longitude REAL, Altitude REAL, " +
                    "Velocidade INTEGER, Rumo INTEGER, Satelites INTEGER, Inputs INTEGER, Outputs INTEGER, " +
                    "CustomInput_1 INTEGER, CustomInput_2 INTEGER, RazaoSMSID INTEGER, EtapaID INTEGER, " +
                    "ProvaID INTEGER, SafetyBoxID INTEGER, VeiculoID INTEGER)";
                // This runs on every call so the first insert into a new database finds its table;
                // IF NOT EXISTS makes later runs do nothing.
                create.ExecuteNonQuery();

                SqliteCommand insert = conn.CreateCommand();
                // The INSERT has no column list, so the parameter order must match the CREATE
                // TABLE column order; adding a column to one means changing the other.
                insert.CommandText =
                    "INSERT INTO RotaSMS VALUES ($Data, $Latitude, $Longitude, $Altitude, $Velocidade, $Rumo, " +
                    "$Satelites, $Inputs, $Outputs, $CustomInput_1, $CustomInput_2, $RazaoSMSID, $EtapaID, " +
                    "$ProvaID, $SafetyBoxID, $VeiculoID)";
                // Data is a DateTime, which Microsoft.Data.Sqlite binds as text, matching the TEXT
                // column.
                insert.Parameters.AddWithValue("$Data", rotaSMS.Data);
                insert.Parameters.AddWithValue("$Latitude", rotaSMS.Latitude);
                insert.Parameters.AddWithValue("$Longitude", rotaSMS.Longitude);
                insert.Parameters.AddWithValue("$Altitude", rotaSMS.Altitude);
                insert.Parameters.AddWithValue("$Velocidade", rotaSMS.Velocidade);
                insert.Parameters.AddWithValue("$Rumo", rotaSMS.Rumo);
                insert.Parameters.AddWithValue("$Satelites", rotaSMS.Satelites);
                insert.Parameters.AddWithValue("$Inputs", rotaSMS.Inputs);
                insert.Parameters.AddWithValue("$Outputs", rotaSMS.Outputs);
                insert.Parameters.AddWithValue("$CustomInput_1", rotaSMS.CustomInput_1);
                insert.Parameters.AddWithValue("$CustomInput_2", rotaSMS.CustomInput_2);
                insert.Parameters.AddWithValue("$RazaoSMSID", rotaSMS.RazaoSMSID);
                insert.Parameters.AddWithValue("$EtapaID", rotaSMS.EtapaID);
                insert.Parameters.AddWithValue("$ProvaID", rotaSMS.ProvaID);
                insert.Parameters.AddWithValue("$SafetyBoxID", rotaSMS.SafetyBoxID);
                insert.Parameters.AddWithValue("$VeiculoID", rotaSMS.VeiculoID);
                // Exactly one row is written per call, and nothing checks for duplicates: calling
                // Insert twice stores two identical rows.
                insert.ExecuteNonQuery();
            }
        }
    }
}
