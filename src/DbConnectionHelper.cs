/*
 * Creates SqlSugar MySQL clients from connection strings in appsettings.json. One method pairs a
 * write connection with a read replica by naming convention, and the other uses a single name as
 * given; each call constructs a new client.
 */
using SqlSugar;

namespace FensaZo.Common
{
    public class DbConnectionHelper
    {
        /// <summary>
        /// 读写分离
        /// </summary>
        /// <returns></returns>
        public static SqlSugarClient GetSqlSugarClient(string name)
        {
            // Strips one trailing "Write" or "Read", so "OrderWrite", "OrderRead" and "Order" all
            // resolve to the base name "Order".
            if (!string.IsNullOrWhiteSpace(name) && name.EndsWith("Write"))
            {
                name = name.Substring(0, name.LastIndexOf("Write"));
            }
            if (name.EndsWith("Read"))
            {
                name = name.Substring(0, name.LastIndexOf("Read"));
            }
            // Both "<base>Write" and "<base>Read" must exist, because
            // ConfigHelper.GetConnectionString throws for either one missing; the Read entry
            // becomes the single SqlSugar slave used for reads.
            SqlSugarClient sqlSugarClient = new SqlSugarClient(new ConnectionConfig
            {
                ConnectionString = ConfigHelper.GetConnectionString(name + "Write"),
                SlaveConnectionConfigs = new System.Collections.Generic.List<SlaveConnectionConfig>()
            {
                new SlaveConnectionConfig(){ConnectionString=ConfigHelper.GetConnectionString(name+"Read")}
            },
                DbType = SqlSugar.DbType.MySql,//设置数据库类型
                IsAutoCloseConnection = true,//自动释放数据库，如果存在事务，在事务结束之后释放。
            });
            return sqlSugarClient;
        }

        /// <summary>
        /// 道具
        /// </summary>
        /// <returns></returns>
        public static SqlSugarClient GetSimpleSqlSugarClient(string fullName)
        {
            // The name is looked up exactly as passed, with no Write or Read suffix handling and
            // no read replica.
            SqlSugarClient sqlSugarClient = new SqlSugarClient(new ConnectionConfig
            {
                ConnectionString = ConfigHelper.GetConnectionString(fullName ?? ""),
                DbType = SqlSugar.DbType.MySql,//设置数据库类型
                IsAutoCloseConnection = true,//自动释放数据库，如果存在事务，在事务结束之后释放。
            });
            return sqlSugarClient;
        }
    }
}
