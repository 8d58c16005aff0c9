/*
 * Encrypts frame bytes in place under a fixed 16-byte ASCII key, read as four big-endian words.
 * Only whole blocks inside the first length bytes change: length 20 encrypts bytes 0–15 and leaves
 * 16–19 plain, and a length past the array throws.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace SensorHub.Servers
{
    public class TEA
    {
        //设备密钥（此处为占位密钥，须与设备一致）
        private static readonly byte[] key = Encoding.ASCII.GetBytes("RaldezaMultiLeak");

        //标准TEA加密，32轮，大端字，按8字节分组原地加密
        public static void encrypt(ref byte[] data, int length)
        {
            uint[] k = new uint[4];
            for (int i = 0; i < 4; i++)
                k[i] = BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(i * 4));
            for (int offset = 0; offset + 8 <= length; offset += 8)
            {
                uint v0 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
                uint v1 = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 4));
                uint sum = 0;
                for (int round = 0; round < 32; round++)
                {
                    // Delta 0x9E3779B9, wrapping modulo 2^32; after 32 rounds sum reaches
                    // 0xC6EF3720, where ProtocolTests.Decrypt begins.
                    sum += 0x9E3779B9;
                    v0 += ((v1 << 4) + k[0]) ^ (v1 + sum) ^ ((v1 >> 5) + k[1]);
                    v1 += ((v0 << 4) + k[2]) ^ (v0 + sum) ^ ((v0 >> 5) + k[3]);
                }
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset), v0);
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(offset + 4), v1);
            }
        }
    }
}
