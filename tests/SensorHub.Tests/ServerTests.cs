/*
 * Each test writes request lines to a server started once for the class, then checks the outcome:
 * JSON lines from the listener on the ThirdPartyServer port, reply frames on the same socket, or a
 * command posted to the NA platform. Redis db 0 is seeded where a test needs queued configs, and
 * each test uses its own devCode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using SensorHub.Servers;
using StackExchange.Redis;
using SuperSocket.SocketBase;
using Xunit;

namespace SensorHub.Tests
{
    // The MultiLeak command through the running AppServer, with a TcpListener on the
    // ThirdPartyServer setting (127.0.0.1:9000) as the third-party server.
    public class ServerTests : IDisposable
    {
        const int Port = 2021;
        /// <summary>
        /// A system-date TAG, OID 10000050 with three value bytes (year − 2000, month, day); upload
        /// uptimes in the expectations begin with this date.
        /// </summary>
        const string Date = "1000005000031A0C0A";
        static readonly IDatabase redis = ConnectionMultiplexer.Connect("127.0.0.1:6379").GetDatabase(0);
        /// <summary>
        /// xUnit makes a new instance per test, so the constructor and Dispose start and stop this
        /// listener around each test.
        /// </summary>
        readonly TcpListener thirdParty = new TcpListener(IPAddress.Loopback, 9000);

        /// <summary>
        /// Runs once, so all tests share one server, which is never stopped.
        /// </summary>
        static ServerTests()
        {
            AppServer<RaldezaSession> server = new AppServer<RaldezaSession>();
            server.Setup(Port);
            server.Start();
        }

        public ServerTests()
        {
            thirdParty.Start();
        }

        public void Dispose()
        {
            thirdParty.Stop();
        }

        static TcpClient Send(params string[] lines)
        {
            // A missing reply fails the read after 10 s rather than hanging the test.
            TcpClient client = new TcpClient("127.0.0.1", Port) { ReceiveTimeout = 10000 };
            // CRLF ends each line; the server reads line by line, so several lines in one write
            // arrive as separate requests in order.
            byte[] data = Encoding.UTF8.GetBytes(string.Concat(lines.Select(l => l + "\r\n")));
            client.GetStream().Write(data, 0, data.Length);
            return client;
        }

        static string Line(string devCode, string pdu, string content, string source = "4G", string route = "03", string seq = "01")
        {
            // Space-separated parameters after the command key MultiLeak; reply headers carry the
            // same devCode and route.
            return $"MultiLeak 0001 00 0000 {devCode} {route} 01 {pdu} {seq} {content} {source}";
        }

        string NextJson()
        {
            // SendMessage sends one JSON per connection, so each accepted connection yields one
            // message.
            var accept = thirdParty.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "no JSON reached the third-party server");
            using TcpClient client = accept.Result;
            return new StreamReader(client.GetStream()).ReadLine();
        }

        static byte[] ReadFrame(TcpClient client, int length)
        {
            byte[] frame = new byte[length];
            client.GetStream().ReadExactly(frame, 0, length);
            // The last two bytes must be the CRC of the rest, low byte first.
            Assert.Equal(Common.CRC(frame[..^2]), frame);
            return frame;
        }

        // length: of the frame before the CRC, before encryption
        static void AssertHeader(byte[] frame, int length, string devCode, byte route, string pdu)
        {
            // 16 bytes: 01, 2-byte length, 6-byte devCode, 00, route, 0000, 2-byte PDU, 00.
            Assert.Equal("01" + length.ToString("X4") + devCode + "00" + route.ToString("X2") + "0000" + pdu + "00", Convert.ToHexString(frame, 0, 16));
        }

        /// <summary>
        /// First case: OID 60000200, length 0x1D = 29, BizType 1, start 0x01E0 = 480 minutes and
        /// interval 15, hence uptimes at 08:00 and 08:15.
        /// </summary>
        [Theory]
        [InlineData(Date + "60000200001D0101E0000F0000C8410000C03F0000BC410000D041000000400000C041",
            "\"bType\":\"MultiLeakFlowData\",\"cell\":-1,\"datas\":[{\"multiFlow\":23.5,\"multiForwardFlow\":25.0,\"multiBackwardFlow\":1.5,\"uptime\":\"20261210080000\"},{\"multiFlow\":24.0,\"multiForwardFlow\":26.0,\"multiBackwardFlow\":2.0,\"uptime\":\"20261210081500\"}]")]
        // the NaN reading (0000C07F) is skipped
        [InlineData(Date + "600002000011020258001E0000C03F0000C07F00000040",
            "\"bType\":\"MultiLeakPressureData\",\"cell\":-1,\"datas\":[{\"multiPressure\":1.5,\"uptime\":\"20261210100000\"},{\"multiPressure\":2.0,\"uptime\":\"20261210103000\"}]")]
        [InlineData(Date + "60000200000D04000000010064000000C80000", "\"bType\":\"MultiLeakNoiseData\",\"cell\":-1,\"datas\":[{\"multiNoise\":1.53,\"uptime\":\"20261210000000\"},{\"multiNoise\":3.06,\"uptime\":\"20261210000100\"}]")]
        [InlineData("60000020000150", "\"bType\":\"MultiLeakCellData\",\"cell\":80,\"datas\":null")]
        // an unknown OID is skipped, state 0 adds no event
        [InlineData("99999999000101600003010001016000030200010260000303000100", "\"mType\":\"Event\",\"devType\":\"MultiLeak\",\"devCode\":\"410000000101\",\"mBody\":{\"bType\":\"MultiLeakEvent\",\"events\":[\"MultiLeakFlowFail\",\"MultiLeakPressureError\"]")]
        public void Upload_reaches_third_party_as_json(string content, string expected)
        {
            using TcpClient client = Send(Line("410000000101", "0581", content));
            string json = NextJson();
            Assert.Contains("\"devCode\":\"410000000101\"", json);
            Assert.Contains(expected, json);
        }

        [Fact]
        public void Frame_already_received_is_dropped()
        {
            // The same frame twice, then seq 02 with cell 0x3C = 60; a forwarded repeat would make
            // the second JSON show cell 80.
            string first = Line("410000000102", "0500", "60000020000150");
            using TcpClient client = Send(first, first, Line("410000000102", "0580", "6000002000013C", seq: "02"));
            Assert.Contains("\"cell\":80", NextJson());
            Assert.Contains("\"cell\":60", NextJson());
        }

        [Fact]
        public void Unreachable_third_party_still_answers_device()
        {
            // Stopped first, so SendMessage fails, yet the device still gets the bare 28-byte
            // frame, reply PDU 0681 for TrapRequest 05.
            thirdParty.Stop();
            using TcpClient client = Send(Line("410000000103", "0580", "60000020000150"));
            AssertHeader(ReadFrame(client, 30), 28, "410000000103", 3, "0681");
        }

        [Fact]
        public void Device_4G_gets_time_and_queued_config()
        {
            // A queued config under key devCode-1; the reply grows to 28 + 8 bytes with TAG
            // 10000062.
            redis.StringSet("410000000104-1", "{\"10000062\":\"0005\"}");
            using TcpClient client = Send(Line("410000000104", "0580", Date));
            byte[] frame = ReadFrame(client, 38);
            redis.KeyDelete("410000000104-1");
            AssertHeader(frame, 36, "410000000104", 3, "0681");
            // Only OID, length 6 and the year byte are checked; the later time bytes depend on the
            // clock.
            Assert.Equal("100000510006" + (DateTime.Now.Year % 100).ToString("X2"), Convert.ToHexString(frame, 16, 7));
            Assert.Equal("100000620002" + "0005", Convert.ToHexString(frame, 28, 8));
        }

        [Fact]
        public void Device_GPRS_gets_encrypted_answer()
        {
            using TcpClient client = Send(Line("410000000105", "0580", Date, "OTHER"));
            // Source OTHER gets an encrypted reply: 34 bytes read although the header still gives
            // 28.
            byte[] frame = ReadFrame(client, 34);
            AssertHeader(frame, 28, "410000000105", 3, "0681");
            // Bytes 16 to 31 decrypt to the 12-byte time TAG plus four zero bytes filling the
            // second 8-byte block; the header stays plain.
            byte[] plain = ProtocolTests.Decrypt(frame[16..32]);
            Assert.Equal("100000510006", Convert.ToHexString(plain, 0, 6));
            Assert.Equal("00000000", Convert.ToHexString(plain, 12, 4));
        }

        [Fact]
        public void Device_433_gets_frames_received()
        {
            using TcpClient client = Send(Line("410000000106", "0500", Date, "433", "01"), Line("410000000106", "0580", Date, "433", "01", "02"));
            // Route 01 is echoed in the header, and TAG 10000060 follows the time TAG at byte 28,
            // giving the 36-byte frame RaldezaSender builds.
            byte[] frame = ReadFrame(client, 38);
            AssertHeader(frame, 36, "410000000106", 1, "0681");
            Assert.Equal("100000510006", Convert.ToHexString(frame, 16, 6));
            Assert.Equal("10000060000200" + "03", Convert.ToHexString(frame, 28, 8));
        }

        [Fact]
        public void Request_needing_no_answer_gets_none()
        {
            using TcpClient client = Send(Line("410000000107", "0280", Date), Line("410000000108", "0580", Date));
            // PDU 0280 is GetResponse, for which getRespOperType gives 0xff, so the first frame
            // read must answer devCode 410000000108.
            AssertHeader(ReadFrame(client, 30), 28, "410000000108", 3, "0681");
        }

        [Fact]
        public void Device_NB_is_answered_through_platform()
        {
            using HttpListener platform = new HttpListener();
            platform.Prefixes.Add("http://127.0.0.1:8088/");
            platform.Start();
            using TcpClient client = Send(Line("410000000109", "0580", Date, "nb-device-1"));
            // ReadToEnd returns only once the server closes the socket, which has to happen before
            // this test answers the platform below.
            Assert.Equal("HTTP/1.1 200 OK\r\n\r\n\r\n", new StreamReader(client.GetStream()).ReadToEnd());
            var context = platform.GetContextAsync();
            Assert.True(context.Wait(5000), "no command reached the platform");
            JObject command = JObject.Parse(new StreamReader(context.Result.Request.InputStream).ReadToEnd());
            context.Result.Response.StatusCode = 201;
            context.Result.Response.Close();
            Assert.Equal("nb-device-1", (string)command["deviceId"]);
            // The command data is the base64 of the whole frame, CRC included, unencrypted.
            byte[] frame = Convert.FromBase64String((string)command["data"]);
            Assert.Equal(Common.CRC(frame[..^2]), frame);
            AssertHeader(frame, 28, "410000000109", 3, "0681");
        }

        [Fact]
        public void SetResponse_reports_config_and_sends_next()
        {
            // SetResponse 0481 reports config -1 to the third party, and the device then gets a
            // SetRequest 0381 carrying -2; the test removes -2 itself.
            redis.StringSet("410000000001-1", "{\"10000062\":\"0005\"}");
            redis.StringSet("410000000001-2", "{\"10000063\":\"0A0B\"}");
            using TcpClient client = Send(Line("410000000001", "0481", Date));
            string json = NextJson();
            Assert.Contains("\"mType\":\"SetResponse\",\"devType\":\"MultiLeak\",\"devCode\":\"410000000001\",\"mBody\":{\"10000062\":\"0005\"}", json);
            byte[] frame = ReadFrame(client, 38);
            Assert.False(redis.KeyExists("410000000001-1"));
            redis.KeyDelete("410000000001-2");
            AssertHeader(frame, 36, "410000000001", 3, "0381");
            Assert.Equal("100000630002" + "0A0B", Convert.ToHexString(frame, 28, 8));
        }

        [Fact]
        public void SetResponse_for_a_config_no_longer_queued_sends_nothing()
        {
            // No such key exists, so StringGet gives null and sendSetResponse returns before any
            // connection is made.
            Common.sendSetResponse(new RaldezaSession(), "410000000098-1", "MultiLeak");
            Assert.False(thirdParty.Pending());
        }
    }
}
