// Stand-in for the SqlSugar ORM, which cannot be had from the package registry here. It holds
// only what DbConnectionHelper uses: a client made from a ConnectionConfig, which it keeps so
// that a caller can read back the master and slave connection strings it was given. It opens
// no database connection.
using System.Collections.Generic;

namespace SqlSugar
{
    /// <summary>
    /// Database kinds a client can be configured for.
    /// </summary>
    public enum DbType
    {
        MySql
    }

    /// <summary>
    /// A read-only (slave) connection of a read/write-split client.
    /// </summary>
    public class SlaveConnectionConfig
    {
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// The master connection, its slaves and the client's options.
    /// </summary>
    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }

        public List<SlaveConnectionConfig> SlaveConnectionConfigs { get; set; }

        public DbType DbType { get; set; }

        public bool IsAutoCloseConnection { get; set; }
    }

    /// <summary>
    /// A database client made from a ConnectionConfig.
    /// </summary>
    public class SqlSugarClient
    {
        public SqlSugarClient(ConnectionConfig config)
        {
            this.CurrentConnectionConfig = config;
        }

        /// <summary>
        /// The ConnectionConfig the client was made from.
        /// </summary>
        public ConnectionConfig CurrentConnectionConfig { get; private set; }
    }
}
