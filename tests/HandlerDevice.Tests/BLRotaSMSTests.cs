using System;
using System.IO;
using Microsoft.Data.Sqlite;
using SRBL.Rotas;
using SRODL.ClassDefinition.Rotas;
using Xunit;

namespace HandlerDevice.Tests
{
    [Collection("RotaSMS")]
    public class BLRotaSMSTests
    {
        [Fact]
        public void Insert_WritesTheRowIntoTableRotaSMS()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            string connectionString = "Data Source=" + file + ";Pooling=False";
            BLRotaSMS.ConnectionString = connectionString;
            try
            {
                RotaSMS posicao = new RotaSMS { Latitude = 38.75, Longitude = -9.125, Velocidade = 80, RazaoSMSID = 7, VeiculoID = 12 };
                new BLRotaSMS(posicao).Insert();

                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    conn.Open();
                    SqliteCommand cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT Latitude, Longitude, Velocidade, RazaoSMSID, VeiculoID FROM RotaSMS";
                    using (SqliteDataReader row = cmd.ExecuteReader())
                    {
                        Assert.True(row.Read());
                        Assert.Equal(38.75, row.GetDouble(0));
                        Assert.Equal(-9.125, row.GetDouble(1));
                        Assert.Equal(80, row.GetInt32(2));
                        Assert.Equal(7, row.GetInt32(3));
                        Assert.Equal(12, row.GetInt32(4));
                        Assert.False(row.Read());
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
