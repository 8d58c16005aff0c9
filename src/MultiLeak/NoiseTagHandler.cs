/*
 * Recognises upload tags of business type 4 and converts their hex payload into scaled noise
 * values, storing the interval and collection time in inherited handler state and filling a fresh
 * DataList.
 */
using System.Collections.Generic;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Globalization;

namespace SensorHub.MultiLeak
{
    class NoiseTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag)) return false;
            UploadTag tempTag = tag as UploadTag;
            if (tempTag.BizType == 0x04) return true;

            return false;
        }

        public override void resolve(Tag tag, RaldezaSession session)
        {
            UploadTag uploadTag = tag as UploadTag;
            Interval = uploadTag.CollectInter;
            CollecTime = uploadTag.CollectTime;
            int len = uploadTag.Len;
            string dataValue = uploadTag.DataValue;
            session.Logger.Info("噪声数据上传TAG：oid：" + uploadTag.Oid+" 采集间隔: "+ Interval+ "采集时间：" + CollecTime + "上传数值：" + dataValue);
            DataList = new List<object>();
            int loop = len / 4;
            for (int i = 0; i < loop; i++)
            {
                // Each group spans 4 units of Len and 8 hex characters, but only the first four
                // are read, as a big-endian 16-bit value: "0100" gives 256 * 0.0153 = 3.9168.
                string number = dataValue.Substring(i * 8 + 0, 4);
                DataList.Add(int.Parse(number.Substring(0, 2) + number.Substring(2, 2), NumberStyles.HexNumber)*0.0153);
            }
        }
    }
}
