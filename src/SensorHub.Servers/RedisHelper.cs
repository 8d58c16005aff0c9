using System.Configuration;
using StackExchange.Redis;

namespace SensorHub.Servers
{
    public class RedisHelper
    {
        private static ConnectionMultiplexer conn;
        private readonly int db;

        public RedisHelper(int db)
        {
            this.db = db;
        }

        //连接不上Redis时为null
        public ConnectionMultiplexer Conn
        {
            get
            {
                if (conn == null)
                {
                    try
                    {
                        conn = ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["RedisServer"]);
                    }
                    catch (RedisConnectionException)
                    {
                    }
                }
                return conn;
            }
        }

        public string StringGet(string key)
        {
            return Conn == null ? null : (string)Conn.GetDatabase(db).StringGet(key);
        }

        public bool KeyDelete(string key)
        {
            return Conn.GetDatabase(db).KeyDelete(key);
        }
    }
}
