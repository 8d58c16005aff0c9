/*
 * Recognises upload tags of business type 2 and decodes their hex payload into pressure readings.
 * resolve stores the interval and collection time in inherited handler state, then reads one
 * 4-byte float per group into a fresh DataList, logging and skipping NaN values, so the list can
 * be shorter than Len / 4.
 */
using System;
using System.Collections.Generic;
using SensorHub.Servers.Commands.RALDEZACommands;
using SensorHub.Servers;
using System.Globalization;

namespace SensorHub.MultiLeak
{
    public class PressTagHandler : TagHandler
    {
        public override bool isThisTag(Tag tag)
        {
            if (!(tag is UploadTag)) return false;
            UploadTag tempTag = tag as UploadTag;
            if (tempTag.BizType == 0x02) return true;

            return false;
        }

        public override void resolve(Tag tag, RaldezaSession session)
        {
            UploadTag uploadTag = tag as UploadTag;
            Interval = uploadTag.CollectInter;
            CollecTime = uploadTag.CollectTime;
            int len = uploadTag.Len;
            DataList = new List<object>();
            string dataValue = uploadTag.DataValue;
            // Each reading spans 4 units of Len and 8 hex characters, and a leftover below 4 units
            // is ignored.
            int loop = len / 4;
            for (int i = 0; i < loop; i++)
            {
                float temp = strHexToFloat(dataValue.Substring(i * 8 + 0, 8));
                if (float.IsNaN(temp))
                    session.Logger.Info("该组数据不为数字！");
                else DataList.Add(temp);
            }
        }
        /// <summary>
        /// Same conversion as in FlowTagHandler: bytes follow string order and are read in machine
        /// byte order.
        /// </summary>
        private float strHexToFloat(string src)
        {
            if (src.Length != 8) return 0;
            byte[] bytes = { byte.Parse(src.Substring(0, 2), NumberStyles.HexNumber), byte.Parse(src.Substring(2, 2), NumberStyles.HexNumber), byte.Parse(src.Substring(4, 2), NumberStyles.HexNumber), byte.Parse(src.Substring(6, 2), NumberStyles.HexNumber) };
            return BitConverter.ToSingle(bytes, 0);
        }
    }
}
