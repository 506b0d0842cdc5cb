/*
 * Maintains the statistical data cache table. It inserts new payloads as JSON, writes send-attempt
 * results back to a row, and deletes rows by id. Each method opens its own connection and disposes
 * it.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorviLia.Appliance.Core.Library.StatisticalData;
public class StatisticalDataWriter
{
  private IDbConnectionFactory _dbConnectionFactory;

  public StatisticalDataWriter(IDbConnectionFactory dbConnectionFactory)
  {
    _dbConnectionFactory = dbConnectionFactory;
  }

  public void WriteData(string dataType, string payload)
  {
    // A null or empty type or payload is skipped without any row being written.
    if (string.IsNullOrEmpty(dataType) || string.IsNullOrEmpty(payload))
      return;

    using (var conn = _dbConnectionFactory.GetDbConnection())
    {
      // New rows start with zero attempts and no error. The ::jsonb cast makes PostgreSQL reject
      // text that is not valid JSON, and Execute then throws.
      var sql = @"INSERT INTO telvaro.statisticaldatacache (created, lastattempt,sendattempts,errormessage,datatype,payload)
                VALUES(now(), NULL, 0, NULL, @datatype, @payload::jsonb)";

      conn.Execute(sql, new { datatype = dataType, payload = payload });
    }
  }

  public void WriteData<T>(string dataType, T payloadObject)
  {
    // Json.NET serializes a null object to the text "null", which is not empty, so it is stored
    // rather than skipped.
    string serializedObj = JsonConvert.SerializeObject(payloadObject);
    WriteData(dataType, serializedObj);
  }

  public void UpdateRow(DorviLia.Appliance.Core.Library.Models.StatisticalData.StatisticalData data)
  {
    using (var conn = _dbConnectionFactory.GetDbConnection())
    {
      // Only the error, last attempt and attempt count are written back, matched by Id. Payload,
      // type and creation time stay unchanged.
      var sql = @"UPDATE telvaro.statisticaldatacache SET errormessage= @errormessage,lastattempt = @lastattempt,sendattempts = @sendattempts WHERE id = @id";

      conn.Execute(sql, new { errormessage = data.ErrorMessage, lastattempt = data.LastAttempt, sendattempts = data.SendAttempts, id = data.Id });
    }
  }

  public void RemoveRow(DorviLia.Appliance.Core.Library.Models.StatisticalData.StatisticalData data)
  {
    using (var conn = _dbConnectionFactory.GetDbConnection())
    {
      //remove row 
      var sql = @"DELETE FROM telvaro.statisticaldatacache WHERE id=@id";

      // Only the Id of the passed object is read.
      conn.Execute(sql, new { id = data.Id });
    }
  }
}
