/*
 * Recognises upload tags of business type 1 and decodes their hex payload into flow readings.
 * resolve stores the collection interval and time in inherited handler state. It then reads groups
 * of three 4-byte floats (forward, backward, flow) into a fresh DataList, logging and dropping any
 * group that contains a NaN, so the list stays a multiple of three.
 */
using System;
using System.Collections.Generic;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Globalization;

namespace SensorHub.MultiLeak
{
    public class FlowTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag)) return false;
            UploadTag tempTag = tag as UploadTag;
            if (tempTag.BizType == 0x01) return true;

            return false;
        }

        public override void resolve(Tag tag, RaldezaSession session)
        {
            UploadTag uploadTag = tag as UploadTag;
            Interval = uploadTag.CollectInter;
            CollecTime = uploadTag.CollectTime;
            int len = uploadTag.Len;
            string dataValue = uploadTag.DataValue;
            session.Logger.Info("流量数据上传TAG：oid：" + uploadTag.Oid + " 采集间隔: " + Interval+ "采集时间："+CollecTime + "上传数值：" + dataValue);
            DataList = new List<object>();
            // Each group spans 12 units of Len and 24 hex characters, and leftover units below 12
            // are ignored.
            int loop = len / 12;
            for (int i = 0; i < loop; i++)
            {
                float forwardFlow = strHexToFloat(dataValue.Substring(i * 24 + 0, 8));
                float backwardFlow = strHexToFloat(dataValue.Substring(i * 24 + 8, 8));
                float flow = strHexToFloat(dataValue.Substring(i * 24 + 16, 8));
                if (float.IsNaN(forwardFlow) || float.IsNaN(backwardFlow)||float.IsNaN(flow))
                    session.Logger.Info("该组数据不为数字！");
                else {
                    DataList.Add(forwardFlow);
                    DataList.Add(backwardFlow);
                    DataList.Add(flow);
                }
            }
        }

        /// <summary>
        /// Hex pairs become bytes in string order and BitConverter reads them in machine byte
        /// order, so on little-endian hosts "0000803F" gives 1.0f. Any other length returns 0.
        /// </summary>
        private float strHexToFloat(string src)
        {
            if (src.Length != 8) return 0;
            byte[] bytes = { byte.Parse(src.Substring(0, 2), NumberStyles.HexNumber), byte.Parse(src.Substring(2, 2), NumberStyles.HexNumber), byte.Parse(src.Substring(4, 2), NumberStyles.HexNumber), byte.Parse(src.Substring(6, 2), NumberStyles.HexNumber) };
            return BitConverter.ToSingle(bytes, 0);
        }
    }
}
