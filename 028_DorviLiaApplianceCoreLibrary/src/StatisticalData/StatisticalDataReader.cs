/*
 * Loads every row of the statistical data cache, with no filter, as StatisticalData objects. Each
 * call opens its own connection and disposes it afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using DorviLia.Appliance.Core.Library.Models.StatisticalData;
using Dapper;
namespace DorviLia.Appliance.Core.Library.StatisticalData;
public class StatisticalDataReader
{
  private IDbConnectionFactory _dbConnectionFactory;

  public StatisticalDataReader(IDbConnectionFactory dbConnectionFactory)
  {
    _dbConnectionFactory = dbConnectionFactory;
  }

  public List<DorviLia.Appliance.Core.Library.Models.StatisticalData.StatisticalData> GetDataToSend()
  {
    using (var conn = _dbConnectionFactory.GetDbConnection())
    {
      // Dapper maps the columns onto properties by name, so the lowercase table columns fill the
      // matching properties.
      return conn.Query<DorviLia.Appliance.Core.Library.Models.StatisticalData.StatisticalData>("SELECT * FROM telvaro.statisticaldatacache").ToList();
    }
  }
}
