/*
 * Offline checks of protocol helpers: CRC against the MODBUS check input, TEA against a fixed
 * answer under the key TEA also holds, and which UploadTags two handlers accept. Decrypt is shared
 * with ServerTests to read encrypted replies.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using SensorHub.MultiLeak;
using SensorHub.Servers;
using SensorHub.Servers.Commands.RALDEZACommands;
using Xunit;

namespace SensorHub.Tests
{
    public class ProtocolTests
    {
        static readonly byte[] key = Encoding.ASCII.GetBytes("RaldezaMultiLeak");

        [Fact]
        public void CRC_is_modbus_low_byte_first()
        {
            // 123456789 has CRC 0x4B37, so the nine ASCII digits are followed by 37 4B.
            Assert.Equal("313233343536373839374B", Convert.ToHexString(Common.CRC(Encoding.ASCII.GetBytes("123456789"))));
        }

        [Fact]
        public void TEA_matches_known_answer_for_its_key()
        {
            byte[] data = Convert.FromHexString("0001020304050607" + "0001020304050607");
            TEA.encrypt(ref data, data.Length);
            // Both halves match because each 8-byte block is encrypted on its own, with no
            // chaining.
            Assert.Equal("6741C7A705E0BF87" + "6741C7A705E0BF87", Convert.ToHexString(data));
        }

        [Fact]
        public void Handler_takes_only_upload_tags_of_its_bizType()
        {
            Assert.True(new FlowTagHandler().isThisTag(new UploadTag { BizType = 1 }));
            Assert.False(new FlowTagHandler().isThisTag(new UploadTag { BizType = 2 }));
            Assert.True(new PressTagHandler().isThisTag(new UploadTag { BizType = 2 }));
            Assert.False(new PressTagHandler().isThisTag(new CellTag()));
        }

        // the inverse of standard TEA, to read what the server encrypted
        public static byte[] Decrypt(byte[] data)
        {
            // Reads whole 8-byte blocks, so the data length must be a multiple of 8, as the 16
            // bytes from ServerTests are.
            for (int offset = 0; offset < data.Length; offset += 8)
            {
                uint v0 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
                uint v1 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 4));
                // 32 × 0x9E3779B9 modulo 2^32, the sum encryption ends on.
                uint sum = 0xC6EF3720;
                uint[] k = new uint[4];
                for (int i = 0; i < 4; i++)
                    k[i] = BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(i * 4));
                for (int round = 0; round < 32; round++)
                {
                    // Rounds are undone in reverse: v1 before v0, and sum lowered afterwards.
                    v1 -= ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
                    v0 -= ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
                    sum -= 0x9E3779B9;
                }
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset), v0);
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset + 4), v1);
            }
            return data;
        }
    }
}
