/*
 * Writes provisioning files the way the server encodes them and checks that CProvConfig,
 * CProvIdList and CProvMsgList decode, parse and check them. Each test works in its own sub folder
 * under the temporary root that Tmp puts in KFile.Root, and files go to Load as folder-relative
 * paths together with the key string. The checks cover config values, an ID list with a header
 * row, one with a repeated group ID, and a fixed byte vector for a message list. A flipped CRC
 * byte, an out-of-range value and a missing file must all be refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyviLix;
using IpRadio.Dispatcher;
using Xunit;

namespace IpRadio.Tests.Core
{
    public class ProvisioningTests : Tmp
    {
        // The server's encoding (protocol.md 1.5): BOM + UTF-16LE text, XOR with MD5("iptrx"), CRC-32 of the plain bytes appended.
        static byte[] Encode(string text)
        {
            // The byte order mark is part of the plain bytes, so it is both XORed and counted in
            // the CRC.
            byte[] plain = new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
            byte[] key = MD5.HashData(Encoding.ASCII.GetBytes("iptrx"));
            // Bitwise reflected CRC-32 with polynomial 0xEDB88320, starting from all ones and
            // inverted at the end, taken over the plain bytes before the XOR.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in plain)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            // The 16-byte MD5 key repeats every 16 bytes; the four CRC bytes go last, in the
            // host's byte order from BitConverter, and are not XORed.
            return plain.Select((b, i) => (byte)(b ^ key[i % 16])).Concat(BitConverter.GetBytes(~crc)).ToArray();
        }

        static string Write(string dir, string name, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(KFile.Root, dir, name), bytes);
            // Dir ends in a slash, so this is the path relative to KFile.Root, such as a
            // 32-hex-digit folder name followed by /appconfig.cfg.
            return dir + name;
        }

        /// <summary>
        /// model_type takes the running app's name; each key=value line ends in CRLF, and any extra
        /// lines follow the fixed ones.
        /// </summary>
        static string Config(string extra) => $"model_type={Xamarin.Essentials.AppInfo.Name}\r\nname=radio1\r\nuid=101\r\nserv_port=30001\r\n{extra}";

        [Fact]
        public void EncodedFilesLoadIntoConfigIdListAndMessages()
        {
            string dir = Tmp.Dir();
            KFile.CreateDirectory(dir);
            var cfg = new CProvConfig();
            Assert.True(cfg.Load(Write(dir, "appconfig.cfg", Encode(Config("tot=60\r\n"))), "iptrx"));
            Assert.Equal(101, cfg.GetInt32(CProvConfig.Name.uid));
            Assert.Equal(60, cfg.GetInt32(CProvConfig.Name.tot));
            Assert.Equal("radio1", cfg.GetStr(CProvConfig.Name.name));

            var ids = new CProvIdList();
            // A header row plus two rows: group 1000 with priority 1 and individual 102 with
            // priority 0; the item count of 2 shows the header row is not counted.
            string csv = "No,Tenant,Name,Yomi,CallType,ID,Beep,BeepType,BeepCnt,Talkgroup,Priority\r\n1,0,TeamA,teama,1,1000,0,0,0,1,1\r\n2,0,radio2,radio2,2,102,0,0,0,0,0\r\n";
            Assert.True(ids.Load(Write(dir, "iptrxidlist.csv", Encode(csv)), "iptrx"));
            Assert.Equal(2, ids.GetItemCount());
            Assert.True(ids.Get("102", CCallInfo.CallTypes.Individual, CProvIdListItem.Item.Name, out string name));
            Assert.Equal("radio2", name);
            Assert.True(ids.IsPriority(1000));

            // protocol.md's test vector for "1,Hi\r\n"
            byte[] vector = { 0x6e, 0x03, 0xce, 0x12, 0x93, 0xa5, 0x52, 0xfb, 0x57, 0xdb, 0xbd, 0xcd, 0xa5, 0xa5, 0x1d, 0xea, 0xa0, 0x09 };
            // The encoder must match the fixed vector byte for byte before that same vector is
            // loaded, so encoder and decoder are held to one set of bytes.
            Assert.Equal(vector, Encode("1,Hi\r\n"));
            var msgs = new CProvMsgList();
            Assert.True(msgs.Load(Write(dir, "iptrxmsg.csv", vector), "iptrx"));
            Assert.Equal(new[] { "Hi" }, msgs.GetMsgArray());
        }

        [Fact]
        public void IdListWithARepeatedGroupIdKeepsTheFirstEntry()
        {
            string dir = Tmp.Dir();
            KFile.CreateDirectory(dir);
            var ids = new CProvIdList();
            // No header row here; group 1000 appears first with priority 1 and then with 0, so
            // IsPriority(1000) being true shows the first entry wins.
            string csv = "1,0,TeamA,teama,1,1000,0,0,0,1,1\r\n2,0,TeamA2,teama2,1,1000,0,0,0,1,0\r\n3,0,radio2,radio2,2,102,0,0,0,0,0\r\n";
            Assert.True(ids.Load(Write(dir, "iptrxidlist.csv", Encode(csv)), "iptrx"));
            Assert.True(ids.IsPriority(1000));
            Assert.True(ids.Get("102", CCallInfo.CallTypes.Individual, CProvIdListItem.Item.Name, out string name));
            Assert.Equal("radio2", name);
        }

        [Fact]
        public void BadCrcAndOutOfRangeValueAreRefused()
        {
            string dir = Tmp.Dir();
            KFile.CreateDirectory(dir);
            byte[] bytes = Encode(Config(""));
            // Flipping the low bit of the last stored CRC byte must make Load fail.
            bytes[bytes.Length - 1] ^= 1;
            Assert.False(new CProvConfig().Load(Write(dir, "crc.cfg", bytes), "iptrx"));
            // tot=60 loads in the test above while tot=601 is refused, so 601 lies outside the
            // accepted range.
            Assert.False(new CProvConfig().Load(Write(dir, "range.cfg", Encode(Config("tot=601\r\n"))), "iptrx"));
            // A file that was never written makes Load return false.
            Assert.False(new CProvConfig().Load(dir + "missing.cfg", "iptrx"));
        }
    }
}
