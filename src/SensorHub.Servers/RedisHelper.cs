/*
 * Thin Redis access over one lazily created, process-wide connection; each instance only picks the
 * database number. abortConnect=false lets startup succeed with Redis down, and then reads give
 * null and deletes give false instead of throwing.
 */
using System;
using System.Configuration;
using StackExchange.Redis;

namespace SensorHub.Servers
{
    public class RedisHelper
    {
        //连接断开后在后台自动重连
        private static readonly Lazy<ConnectionMultiplexer> conn = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["RedisServer"] + ",abortConnect=false"));
        private readonly int db;

        public RedisHelper(int db)
        {
            this.db = db;
        }

        //连接不上Redis时为null
        public ConnectionMultiplexer Conn
        {
            // Checked on every call, so a reconnect is picked up without a new helper.
            get { return conn.Value.IsConnected ? conn.Value : null; }
        }

        public string StringGet(string key)
        {
            return Conn == null ? null : (string)Conn.GetDatabase(db).StringGet(key);
        }

        public bool KeyDelete(string key)
        {
            return Conn != null && Conn.GetDatabase(db).KeyDelete(key);
        }
    }
}
