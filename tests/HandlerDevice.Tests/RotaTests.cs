using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SRBL.Rotas;
using SRODL.Interfaces.Rotas;
using Stubs;
using Xunit;

namespace HandlerDevice.Tests
{
    public class RotaTests
    {
        [Fact]
        public void SendCommandRota_InsertsTheRouteAndStoresOtherPositionsInRotaSMS()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            // Pooling is off so that no pooled connection keeps the file open when the finally
            // block deletes it.
            string connectionString = "Data Source=" + file + ";Pooling=False";
            BLRotaSMS.ConnectionString = connectionString;
            try
            {
                using GsmModem standIn = ConnectionTests.StartStandIn();
                standIn.TrackerText = TrackerProtocol.Records;
                ATModem modem = ConnectionTests.NewModem(standIn);
                modem.Connect();
                modem.MakeDataCall("+351912345678");

                Rota rota = new Rota();
                // The cast picks the IBLRotaGPS overload, since Rota implements both interfaces.
                // Reason 9 is not in RotaIDs, so only reasons 1 and 2 are inserted, while the
                // delete command counts all 3 records read.
                Assert.True(modem.SendCommandRota("$ROTA#", new TrackerProtocol(), (IBLRotaGPS)rota));
                Assert.Equal(new[] { "GPS 1 38.7 -9.1 50 4", "GPS 2 38.72 -9.12 70 4" }, rota.Inserted);
                Assert.Equal(new[] { "$ROTA#", "$DEL,3#" }, standIn.DataReceived);

                Rota raw = new Rota();
                Assert.True(modem.SendCommandRota("$ROTA#", new TrackerProtocol(), (IBLRotaRaw)raw));
                Assert.Equal(new[] { "RAW 1 38.7 -9.1 50 4", "RAW 2 38.72 -9.12 70 4" }, raw.Inserted);

                modem.HangUpDataCall();
                modem.Disconnect();

                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT RazaoSMSID, Latitude, VeiculoID, EtapaID FROM RotaSMS";
                    using (SqliteDataReader row = cmd.ExecuteReader())
                    {
                        Assert.True(row.Read());
                        // This is the reason 9 record, with VeiculoID 12 and EtapaID 3 taken from
                        // Rota's Rota_VeiculoID and Rota_EtapaID.
                        Assert.Equal(9, row.GetInt32(0));
                        Assert.Equal(38.71, row.GetDouble(1));
                        Assert.Equal(12, row.GetInt32(2));
                        Assert.Equal(3, row.GetInt32(3));
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
