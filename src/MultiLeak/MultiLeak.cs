/*
 * Handles one upload from a multi-function leak monitor. It splits the request into fields and
 * drops repeated frames using a per-device bitmask of received sequence numbers, held in a shared
 * static MemoryCache. It then turns the parsed tags into flow, pressure, noise and battery JSON
 * plus channel fault events for the third-party server. On a finished frame it answers the device,
 * either with a 433 reply frame or with a config frame that senderGPRS picks from Redis keys
 * devCode-1 to devCode-4. A SetResponse PDU takes a separate path that acknowledges stored config
 * slots and may push the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;
using SensorHub.Servers;
using Newtonsoft.Json;
using System.Runtime.Caching;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers.JsonFormat;
using SensorHub.Config;
namespace SensorHub.MultiLeak
{
    public class MultiLeak : CommandBase<RaldezaSession, StringRequestInfo>
    {
        /// <summary>
        /// Config entries are read through this helper under keys of the form devCode + "-" + n,
        /// where n is 1 to 4.
        /// </summary>
        RedisHelper redis = new RedisHelper(0);
        /// <summary>
        /// Guards the read-modify-write of a device's bitmask in memoryCache. It is an instance
        /// field, while the cache itself is static.
        /// </summary>
        private readonly Object SyncObj = new object();
        //定义数据序列是否接收缓存(判断设备中的数据是否已经接收)
        static MemoryCache memoryCache = new MemoryCache("MultiLeak");
        /// <summary>
        /// The steps run in a fixed order: handle SetResponse, then deduplicate, then decode tags,
        /// then send JSON, then reply. Each Redis lookup, third-party send and reply happens on the
        /// calling thread.
        /// </summary>
        public override void ExecuteCommand(RaldezaSession session, StringRequestInfo requestInfo)
        {
            // The method does not return after closing, so the remaining steps still run for this
            // request.
            if (requestInfo.Parameters[9].Contains("-"))
            {
                session.Send("HTTP/1.1 200 OK\r\n\r\n\r\n");
                session.Close();
            }
            string devName = "多功能漏损监测仪";
            string hubAddr = requestInfo.Parameters[0];
            string operType = requestInfo.Parameters[1];
            string oid = requestInfo.Parameters[2];
            string devCode = requestInfo.Parameters[3];
            string frameTotal = requestInfo.Parameters[4];
            string sfuSoftVersion = requestInfo.Parameters[5];
            string pduType = requestInfo.Parameters[6];
            string messageSequenceCode = requestInfo.Parameters[7];
            string contentData = requestInfo.Parameters[8];
            string source = requestInfo.Parameters[9];
            // The PDU type decides the path taken: "SetResponse" returns early, and every other
            // type goes on to decoding.
            string opt = Common.getOpeTypeByPdu(pduType);
            session.Logger.Info("AD接收数据:" + requestInfo.Body);
            session.Logger.Info("设备类型:" + devName);
            session.Logger.Info("操作类型:" + opt);
            session.Logger.Info("会话:" + session.HubAddr + "," + session.SessionID);
            // The first non-empty slot among 1 to 3 is acknowledged. If the source is not "433"
            // and a later slot also holds config, the device is sent another config frame. For
            // example, with slots 1 and 3 filled, slot 1 is acknowledged, slot 2 is skipped and
            // slot 3 triggers senderGPRS. The method returns whether or not any slot was found.
            if (opt == "SetResponse")
            {
                for (int count = 1; count < 4; count++)
                {
                    if (string.IsNullOrEmpty(redis.StringGet(devCode + "-" + count)))
                        continue;
                    Common.sendSetResponse(session, devCode + "-" + count, "MultiLeak");
                    if (source != "433")
                    {
                        for (int num = count + 1; num < 4; num++)
                        {
                            if (!string.IsNullOrEmpty(redis.StringGet(devCode + "-" + num)))
                            {
                                // This blocks the command thread for five seconds before pushing
                                // the next config.
                                Thread.Sleep(5000);
                                senderGPRS(session, devCode, new byte[2] { 0x03, 0x81 }, source);
                                break;
                            }
                        }
                    }
                    return;
                }
                return;
            }
            // Deduplication is skipped only for a frame that has the finished bit set and sequence
            // "01". Every other frame is checked against the bitmask.
            if (!(isfinishe(pduType) && messageSequenceCode == "01"))
            {
                //判断数据是否已经接收
                object objNum = memoryCache.Get(devCode);
                if (objNum != null)
                {
                    // The sequence is parsed as hex and selects bit (seq - 1). For example, with
                    // objNum = 0b101 and seq "03", (5 >> 2) & 1 == 1, so the frame is treated as
                    // already received. C# masks the shift count to 5 bits, so seq "00" tests bit
                    // 31.
                    if (((int)objNum >> (Convert.ToInt32(messageSequenceCode, 16) - 1) & 0x1) == 0x1)
                    {
                        session.Logger.Info("已缓存数据序列号：" + Convert.ToString((int)objNum, 2));
                        session.Logger.Info("该数据已缓存！");
                        return;
                    }
                }
                bool isLock = false;
                try
                {

                    // Passing isLock by ref lets the finally block release the monitor only if it
                    // was actually acquired.
                    Monitor.Enter(SyncObj, ref isLock);
                    objNum = memoryCache.Get(devCode);
                    if (objNum != null)
                    {
                        session.Logger.Info("已缓存数据序列号：" + Convert.ToString((int)objNum, 2));
                        if (((int)objNum >> (Convert.ToInt32(messageSequenceCode, 16) - 1) & 0x1) == 0x1)
                        {
                            session.Logger.Info("该数据已缓存！");
                            return;
                        }
                        // Setting the entry again restarts the one-minute absolute expiry, so the
                        // bitmask lives for one minute after the newest sequence arrived.
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                        int num = (int)objNum;
                        // For example, stored 0b001 with seq "02" becomes 0b011.
                        num |= 1 << (Convert.ToInt32(messageSequenceCode, 16) - 1);
                        memoryCache.Set(devCode, num, policy);
                        session.Logger.Info("设置已经接收数据序列号：" + Convert.ToString(num, 2));
                    }
                    else
                    {
                        CacheItemPolicy policy = new CacheItemPolicy();
                        policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                        int num = 0;
                        num |= 1 << (Convert.ToInt32(messageSequenceCode, 16) - 1);
                        memoryCache.Set(devCode, num, policy);
                        session.Logger.Info("设置已经接收数据序列号：" + Convert.ToString(num, 2));
                    }
                }
                finally
                {
                    if (isLock)
                        Monitor.Exit(SyncObj);
                }
            }
            // Tag order matters: upload tags use ctime, which only a SystemDateTag earlier in the
            // list sets.
            List<Tag> tags = Common.getTags(contentData,session);
            // If no SystemDateTag has come first, ctime stays "". Convert.ToDateTime then parses
            // only the time part, and .NET fills in the current date.
            string ctime = "";
            string cellTime = "";
            // Fault events from all three channels are collected here and sent once, after the
            // loop ends.
            List<string> eventlist = new List<string>();
            // The list is reused for each upload tag. sendMessage serializes it before returning,
            // so clearing it for the next tag is fine.
            List<DatasJson> datasList = new List<DatasJson>();
            foreach (Tag tag in tags)
            {
                if (tag is UploadTag)
                {
                    UploadTag up = tag as UploadTag;
                    switch (up.BizType)
                    {
                        case 1:
                            {
                                TagHandler handler = new FlowTagHandler();
                                handler.resolve(tag,session);
                                DateTime ctime_d = Convert.ToDateTime(ctime + " " + handler.CollecTime);
                                datasList.Clear();
                                // Flow values come in triples, one triple per record. For example,
                                // 6 values with Interval 15 give two records, at CollecTime and
                                // CollecTime + 15 minutes. Integer division drops one or two
                                // trailing values.
                                for (int count = 0; count < handler.DataList.Count / 3; count++)
                                {
                                    DateTime time = ctime_d.AddMinutes(count * handler.Interval);
                                    // This builds the yyyyMMddHHmmss timestamp that the JSON
                                    // records carry.
                                    String jsontime = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd") + time.ToString("HH") + time.ToString("mm") + time.ToString("ss");
                                    cellTime = jsontime;
                                    datasList.Add(new MultiLeakFlowDatasJson(cellTime, (float)handler.DataList[count * 3], (float)handler.DataList[count * 3 + 1], (float)handler.DataList[count * 3 + 2]));
                                }
                                // A cell of -1 is passed because flow data carries no battery
                                // value.
                                sendMessage(session, "MultiLeakFlow", devCode, -1, null, datasList, null);
                            }
                            break;
                        case 2:
                            {
                                TagHandler handler = new PressTagHandler();
                                handler.resolve(tag,session);
                                DateTime ctime_d = Convert.ToDateTime(ctime + " " + handler.CollecTime);
                                datasList.Clear();
                                // Pressure has one value per record, spaced Interval minutes
                                // apart.
                                for (int count = 0;count< handler.DataList.Count; count++)
                                {
                                    DateTime time = ctime_d.AddMinutes(count * handler.Interval);
                                    String jsontime = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd") + time.ToString("HH") + time.ToString("mm") + time.ToString("ss");
                                    cellTime = jsontime;
                                    datasList.Add(new MultiLeakPressureDatasJson(cellTime, (float)handler.DataList[count]));
                                }
                                sendMessage(session, "MultiLeakPressure", devCode, -1, null, datasList, null);
                            }
                            break;
                        case 4:
                            {
                                TagHandler handler = new NoiseTagHandler();
                                handler.resolve(tag,session);
                                DateTime ctime_d = Convert.ToDateTime(ctime + " " + handler.CollecTime);
                                datasList.Clear();
                                for (int count = 0;count < handler.DataList.Count; count++)
                                {
                                    DateTime time = ctime_d.AddMinutes(count * handler.Interval);
                                    String jsontime = time.ToString("yyyy") + time.ToString("MM") + time.ToString("dd") + time.ToString("HH") + time.ToString("mm") + time.ToString("ss");
                                    cellTime = jsontime;
                                    // Noise values are cast to double, whereas flow and pressure
                                    // values are cast to float.
                                    datasList.Add(new MultiLeakNoiseDatasJson(cellTime, (double)handler.DataList[count]));
                                }
                                sendMessage(session, "MultiLeakNoise", devCode, -1, null, datasList, null);
                            }
                            break;
                        default:
                            // An unknown business type is only logged, and the remaining tags are
                            // still processed.
                            session.Logger.Info("未知业务类型！");
                            break;
                    }

                }
                else if (tag is CellTag)
                {
                    // The battery value is sent at once as its own data message, not gathered like
                    // the events.
                    CellTag cell = tag as CellTag;
                    DateTime Now = DateTime.Now;
                    String jsontime = Now.ToString("yyyy") + Now.ToString("MM") + Now.ToString("dd") + Now.ToString("HH") + Now.ToString("mm") + Now.ToString("ss");
                    DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                    // Ticks are 100 ns, so dividing by 10000 gives milliseconds between now and
                    // the 1970 epoch converted to local time.
                    long t = (Now.Ticks - startTime.Ticks) / 10000;   //除10000调整为13位
                    try
                    {
                        String json = JsonConvert.SerializeObject(new SensorHub.Servers.JsonFormat.Json("Data", "MultiLeak", devCode, new DataJson("MultiLeakCellData", cell.Cell, null, jsontime), t));
                        if (Common.SendMessage(json))
                        {
                            session.Logger.Info("往第三方发送数据：" + json);
                        }
                        else
                        {
                            session.Logger.Info("未连接上第三方服务器");
                        }
                    }
                    catch (Exception ex)
                    {
                        session.Logger.Error("往第三方发送数据出错：" + ex.Message);
                    }
                    // This break leaves the foreach loop, so tags after a CellTag are not
                    // processed. The event message below is still sent.
                    break;
                }
                else if (tag is SystemDateTag)
                {
                    SystemDateTag systemDateTag = tag as SystemDateTag;
                    // The date kept here is joined with each upload tag's CollecTime to form full
                    // timestamps.
                    ctime = systemDateTag.CollectDate;
                }
                else if (tag is SensorException0Tag)
                {
                    SensorException0Tag sensorException0Tag = tag as SensorException0Tag;
                    int state = sensorException0Tag.state;
                    if (state == 0)
                        continue;
                    // Channel one maps states directly. Channels two and three add offsets of 3
                    // and 6 to reach their rows in getMultiLeakAlarm. For example, channel two
                    // state 1 becomes 4, "MultiLeakPressureFail". State 0 means normal and is
                    // skipped.
                    eventlist.Add(getMultiLeakAlarm(state));
                    session.Logger.Info("通道一发送容错信息：oid：" + tag.Oid + ";value:" + state);
                }
                else if (tag is SensorException1Tag)
                {
                    SensorException1Tag sensorException1Tag = tag as SensorException1Tag;
                    int state = sensorException1Tag.state;
                    if (state == 0)
                        continue;
                    eventlist.Add(getMultiLeakAlarm(state + 3));
                    session.Logger.Info("通道二发送容错信息：oid：" + tag.Oid + ";value:" + state);

                }
                else if (tag is SensorException2Tag)
                {
                    SensorException2Tag sensorException2Tag = tag as SensorException2Tag;
                    int state = sensorException2Tag.state;
                    if (state == 0)
                        continue;
                    eventlist.Add(getMultiLeakAlarm(state + 6));
                    session.Logger.Info("通道三发送容错信息：oid：" + tag.Oid + ";value:" + state);

                }
            }
            // sendMessage ignores an empty event list, so nothing is sent when no channel reported
            // a fault.
            sendMessage(session, "MultiLeak", devCode, -1, eventlist, null, null);
            byte[] respType = new byte[2];
            // The status byte depends on the operation type and on whether the source is "433". A
            // value of 0xff means no reply is sent.
            respType[0] = Common.getRespOperType(opt, source == "433");//状态
            respType[1] = 0x81;//无请求
            if (respType[0] == 0xff)
                return;
            // A reply goes out only on a frame with the finished bit set.
            if (isfinishe(pduType))
            {
                try
                {
                    // With frameTotal "03", the bitmask is removed first and a config frame is
                    // sent through senderGPRS. Otherwise sender433Config runs with route flag 1.
                    // That method reads the bitmask into the frame before removing it itself, so
                    // the cache must not be cleared before calling it.
                    if (frameTotal == "03")
                    {
                        memoryCache.Remove(devCode);
                        senderGPRS(session, devCode, respType, source);
                    }
                    else
                    {
                        sender433Config(session, devCode, respType, 1);
                    }
                }
                catch (Exception ex)
                {
                    session.Logger.Error(ex.ToString());
                }
            }

        }
        /// <summary>
        /// Builds and sends up to three independent JSON messages: data when datasList is
        /// non-empty, events when eventList is non-empty, and a startup request when startupList
        /// has exactly two entries. Data messages always name "MultiLeak" as the device, while
        /// event and startup messages use devName. One timestamp and one epoch value are shared by
        /// all three. An exception in any of them skips the rest and is only logged.
        /// </summary>
        private void sendMessage(RaldezaSession session, string devName, String devCode, int cell, List<string> eventList, List<DatasJson> datasList, List<string> startupList)
        {
            String ctime;
            DateTime Now = DateTime.Now;
            ctime = Now.ToString("yyyy") + Now.ToString("MM") + Now.ToString("dd") + Now.ToString("HH") + Now.ToString("mm") + Now.ToString("ss");
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            long t = (Now.Ticks - startTime.Ticks) / 10000;   //除10000调整为13位
            try
            {
                //判断是否有数据可发送
                if (datasList != null && datasList.Count > 0)
                {
                    String json = JsonConvert.SerializeObject(new SensorHub.Servers.JsonFormat.Json("Data", "MultiLeak", devCode, new DataJson(devName + "Data", cell, datasList, ctime), t));
                    if (Common.SendMessage(json))
                    {
                        session.Logger.Info("往第三方发送数据：" + json);
                    }
                    else
                    {
                        session.Logger.Info("未连接上第三方服务器");
                    }
                }
                if (eventList != null && eventList.Count > 0)
                {
                    String json = JsonConvert.SerializeObject(new SensorHub.Servers.JsonFormat.Json("Event", devName, devCode, new EventJson(devName + "Event", eventList, ctime), t));
                    if (Common.SendMessage(json))
                    {
                        session.Logger.Info("往第三方发送数据：" + json);
                    }
                    else
                    {
                        session.Logger.Info("未连接上第三方服务器");
                    }
                }
                // Exactly two entries are required, because index 0 and index 1 are passed
                // separately. Every call in this class passes null here.
                if (startupList != null && startupList.Count == 2)
                {
                    String json = JsonConvert.SerializeObject(new SensorHub.Servers.JsonFormat.Json("StartupRequest", devName, devCode, new StartupJson(devName + "Data",startupList[0], startupList[1]), t));
                    if (Common.SendMessage(json))
                    {
                        session.Logger.Info("往第三方发送数据：" + json);
                    }
                    else
                    {
                        session.Logger.Info("未连接上第三方服务器");
                    }
                }
            }
            catch (Exception ex)
            {
                session.Logger.Error("往第三方发送数据出错：" + ex.Message);
            }
        }
        /// <summary>
        /// Builds the reply frame for the 433 path. Byte 10 holds the route flag, bytes 13 and 14
        /// hold the PDU, bytes 16 onward hold the system time, and bytes 34 and 35 hold the
        /// received-sequence bitmask. Common.CRC returns a buffer two bytes longer than its input,
        /// which is why Length + 2 is sent.
        /// </summary>
        private void sender433Config(RaldezaSession session, String devCode, byte[] btPdu, byte routeflag)
        {
            RaldezaSender raldezaSender = new RaldezaSender(null);
            byte[] configFrameBuffer = raldezaSender.build433RspConfigFrame(devCode);
            configFrameBuffer[10] = routeflag;
            btPdu.CopyTo(configFrameBuffer, 13);

            object obj = memoryCache.Get(devCode);
            if (obj != null)
            {
                // BitConverter gives little-endian bytes on common platforms, so byte 34 gets bits
                // 8 to 15 and byte 35 gets bits 0 to 7. For example, a mask of 5 writes 0x00 and
                // then 0x05.
                byte[] btSeq = BitConverter.GetBytes((int)obj);
                configFrameBuffer[34] = btSeq[1];
                configFrameBuffer[35] = btSeq[0];
            }

            SystemTimeConfig config = new SystemTimeConfig(null);
            byte[] btTime = config.getConfig(new byte[0]);
            btTime.CopyTo(configFrameBuffer, 16);
            session.Logger.Info("下发回复信息：" + BitConverter.ToString(configFrameBuffer).Replace("-", ""));
            session.Send(Common.CRC(configFrameBuffer), 0, configFrameBuffer.Length + 2);
            // The bitmask is removed after the reply, so the next batch from this device starts
            // with an empty mask.
            memoryCache.Remove(devCode);
        }
        //多功能智能漏损监测
        private void senderGPRS(RaldezaSession session, String devCode, byte[] btPdu, string source)
        {
            // The first non-empty slot from 1 to 3 is used. Slot 4 is built even when it is empty
            // or Redis is not connected. Only one frame is sent, because of the break at the end
            // of the loop.
            for (int i = 1; i <= 4; i++)
            {
                string json = null;
                if (redis.Conn != null)
                {
                    //获取设备配置信息
                    json = redis.StringGet(devCode + "-" + i);
                }
                if (string.IsNullOrEmpty(json) && i < 4)
                    continue;
                byte[] buffer = ConfigBuild.buildConfigFrame(devCode, json);
                // The header is set as follows: byte 10 is 3, bytes 13 and 14 are the PDU, and the
                // system time starts at byte 16.
                buffer[10] = 3;
                buffer[13] = btPdu[0];
                buffer[14] = btPdu[1];
                SystemTimeConfig config = new SystemTimeConfig(null);
                byte[] btTime = config.getConfig(new byte[0]);
                btTime.CopyTo(buffer, 16);
                session.Logger.Info("下发回复配置信息：" + BitConverter.ToString(buffer).Replace("-", ""));
                // "4G" sends the frame in plain form with CRC. Every other source gets its payload
                // after byte 16 encrypted.
                if (source == "4G")
                {
                    session.Send(Common.CRC(buffer), 0, buffer.Length + 2);
                }
                else
                {
                    byte[] btData = new byte[buffer.Length - 16];
                    Array.Copy(buffer, 16, btData, 0, buffer.Length - 16);
                    // TEA works on 8-byte blocks, so the payload is padded with zeros. For
                    // example, 21 bytes leaves a remainder of 5, so 3 bytes are added to make 24.
                    int num = btData.Length % 8;
                    byte[] enContent;
                    if (num != 0)
                    {
                        byte[] toEncrypt = new byte[btData.Length + 8 - num];
                        btData.CopyTo(toEncrypt, 0);
                        for (int j = 0; j < 8 - num; j++)
                        {
                            toEncrypt[btData.Length + j] = 0x0;
                        }
                        enContent = toEncrypt;
                    }
                    else
                    {
                        enContent = new byte[btData.Length];
                        btData.CopyTo(enContent, 0);
                    }

                    TEA.encrypt(ref enContent, enContent.Length);

                    byte[] sendBuffer = new byte[16 + enContent.Length];
                    // The first 16 header bytes stay unencrypted, and the encrypted payload
                    // follows them before the CRC is appended.
                    Array.Copy(buffer, sendBuffer, 16);
                    enContent.CopyTo(sendBuffer, 16);
                    byte[] sendFrame = Common.CRC(sendBuffer);
                    // "OTHER" writes the frame straight to the session. Any other source sends it
                    // as Base64 through the platform call, where only HTTP 201 counts as success.
                    if (source == "OTHER")
                    {
                        session.Send(sendFrame, 0, sendFrame.Length);
                    }
                    else
                    {
                        String strSendData = Convert.ToBase64String(sendFrame);
                        int ret = Common.SendNACommand(session, strSendData, source);
                        if (ret != 201)
                        {
                            session.Logger.Info("电信平台下发配置信息失败，返回的Http状态码：" + ret);
                        }
                        else
                        {
                            session.Logger.Info("电信平台下发配置信息成功！");
                        }
                    }
                }
                break;
            }
        }
        /// <summary>
        /// Parses the PDU type as hex and tests bit 0x80. For example, "0083" gives 0x83 &amp;
        /// 0x80, which is true, and "0003" gives false. More than four hex digits throws an
        /// OverflowException.
        /// </summary>
        private bool isfinishe(String pduType)
        {
            short num = short.Parse(pduType, System.Globalization.NumberStyles.HexNumber);
            int val = num & 0x0080;
            return val == 0x0080;
        }
        /// <summary>
        /// Maps a channel-offset state from 0 to 8 onto an alarm name. Any other value stays
        /// "MultiLeakUnknown", so a channel-one state of 3 would read as "MultiLeakPressureNormal".
        /// </summary>
        private string getMultiLeakAlarm(int state)
        {
            string alarmtype = "MultiLeakUnknown";
            switch (state)
            {
                case 0:
                    alarmtype = "MultiLeakFlowNormal";
                    break;
                case 1:
                    alarmtype = "MultiLeakFlowFail";
                    break;
                case 2:
                    alarmtype = "MultiLeakFlowError";
                    break;
                case 3:
                    alarmtype = "MultiLeakPressureNormal";
                    break;
                case 4:
                    alarmtype = "MultiLeakPressureFail";
                    break;
                case 5:
                    alarmtype = "MultiLeakPressureError";
                    break;
                case 6:
                    alarmtype = "MultiLeakNoiseNormal";
                    break;
                case 7:
                    alarmtype = "MultiLeakNoiseFail";
                    break;
                case 8:
                    alarmtype = "MultiLeakNoiseError";
                    break;
                default:
                    break;
            }
            return alarmtype;
        }

    }
}
