/*
 * Unit checks for the static helpers: cache lifetime, time and string conversion, mapping an ODBC
 * connection string to client form, encryption round trips, IPv4 packing and allow-list matching,
 * MD5 encodings and RSA key pairs. Each test calls the helpers directly and compares their results
 * with fixed values. Only the cache test runs in an AppDomain of its own.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SelmeVio.Support.CommonAPI;
using Xunit;

namespace SelmeVio.Support.CommonAPI.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CacheKeepsItemsUntilRemovedClearedOrExpired()
        {
            // CheckCache runs in a new domain that TestDomain builds with the same config file, so
            // anything it puts in the cache is dropped when that domain unloads.
            TestDomain.Run(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, CheckCache);
        }

        private static void CheckCache()
        {
            Assert.True(CacheHelper.SetCacheBySeconds("kept", "value", 60));
            Assert.True(CacheHelper.ExistCache("kept"));
            Assert.Equal("value", CacheHelper.GetCache("kept"));
            // Setting an existing key again replaces its value instead of failing or keeping the
            // old one.
            CacheHelper.SetCacheBySeconds("kept", "new", 60);
            Assert.Equal("new", CacheHelper.GetCache("kept"));
            CacheHelper.RemoveCache("kept");
            Assert.False(CacheHelper.ExistCache("kept"));

            CacheHelper.SetCache("cleared", 5, 60000);
            CacheHelper.ClearCache();
            Assert.Null(CacheHelper.GetCache("cleared"));

            CacheHelper.SetCache("short", "value", 200);
            // The test expects an item set with 200 to be gone after a 1200 ms sleep.
            Thread.Sleep(1200);
            Assert.False(CacheHelper.ExistCache("short"));
        }

        [Fact]
        public void DataTypeHelperConvertsTimesAndStrings()
        {
            // 86400 seconds is exactly one day after the Unix epoch in UTC.
            Assert.Equal(86400, DataTypeHelper.ToUTCUnixTime(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(new DateTime(2026, 8, 1, 12, 0, 0), DataTypeHelper.FromUnixTime(1785585600));
            DateTime from = new DateTime(2026, 8, 1, 12, 0, 0);
            // The span is the second time minus the first, so an earlier second time gives a
            // negative span.
            Assert.Equal(TimeSpan.FromHours(-2), DataTypeHelper.GetTimeSpan(from, from.AddHours(-2)));
            Assert.Equal(90.0, DataTypeHelper.GetMinutesSpan(from, from.AddMinutes(90)));
            // Longer strings are cut to the given length, and shorter ones come back unchanged.
            Assert.Equal("abc", DataTypeHelper.FormatLength("abcdef", 3));
            Assert.Equal("ab", DataTypeHelper.FormatLength("ab", 3));
        }

        [Fact]
        public void ParseMySqlOdbcMapsKnownKeysAndCharset()
        {
            string odbc = "Driver={MySQL ODBC 5.1 Driver};Server=db;Database=test;User=root;Password=pw;Port=3306;stmt=SET NAMES 'gbk';";
            // Driver is dropped and Persist Security Info=False goes first. User becomes User ID,
            // and the charset is taken out of the stmt entry's SET NAMES.
            Assert.Equal("Persist Security Info=False;Server=db;Database=test;User ID=root;Password=pw;Port=3306;charset='gbk';",
                DataTypeHelper.Parse_MYSQLODBC_2_MYSQLCLIENT(odbc));
            // Blanks around keys and values are trimmed, and a key that is not renamed, such as
            // Pooling, is kept.
            Assert.Equal("Persist Security Info=False;Server=db;Pooling=true;",
                DataTypeHelper.Parse_MYSQLODBC_2_MYSQLCLIENT("Driver={MySQL ODBC 5.1 Driver}; Server = db; Pooling = true;"));
            string other = "Database=test;Data Source=127.0.0.1;";
            Assert.Equal(other, DataTypeHelper.Parse_MYSQLODBC_2_MYSQLCLIENT(other));
        }

        [Fact]
        public void DecryptReversesEncrypt()
        {
            // The one-argument overloads use a default key, and the NotEqual below shows that it
            // gives a different ciphertext than KEY12345.
            Assert.Equal("Data Source=db;", DecryptHelper.Decrypt(DecryptHelper.Encrypt("Data Source=db;")));
            string hex = DecryptHelper.Encrypt("secret", "KEY12345");
            Assert.Equal("secret", DecryptHelper.Decrypt(hex, "KEY12345"));
            Assert.NotEqual(hex, DecryptHelper.Encrypt("secret"));
            // Empty input gives empty output, and a null ciphertext decrypts to empty instead of
            // throwing.
            Assert.Equal("", DecryptHelper.Encrypt("", "KEY12345"));
            Assert.Equal("", DecryptHelper.Decrypt(null));
        }

        [Fact]
        public void IPHelperConvertsAndMatchesAddresses()
        {
            // IPToLong packs the four octets big-endian, so a.b.c.d becomes a*16777216 + b*65536 +
            // c*256 + d. LongToIP reverses this.
            Assert.Equal(3405803812L, IPHelper.IPToLong("203.0.113.36"));
            Assert.Equal("203.0.113.36", IPHelper.LongToIP(3405803812L));
            Assert.True(IPHelper.IsValidIP(new string[] { "198.51.100.1", " 203.0.113.36 " }, "203.0.113.36"));
            Assert.True(IPHelper.IsValidIP(new string[] { "*" }, "203.0.113.36"));
            // 10.* accepts an address whose first octet is 10 and rejects one with any other first
            // octet. A lone * still rejects an address with only three parts.
            Assert.True(IPHelper.IsValidIP(new string[] { "10.*" }, "10.1.2.3"));
            Assert.False(IPHelper.IsValidIP(new string[] { "10.*" }, "11.1.2.3"));
            Assert.False(IPHelper.IsValidIP(new string[] { "*" }, "10.1.2"));
        }

        [Fact]
        public void MD5HashesWithGB2312OrGivenEncoding()
        {
            // Without an encoding argument the digest of this non-ASCII text differs from the
            // UTF-8 one, so the default encoding is not UTF-8.
            Assert.Equal("bcce109775e8e1972e9f5fcda3e12895", MD5Helper.Encrypt_MD5("中文"));
            Assert.Equal("a7bac2239fcdcb3a067903d8077c4a07", MD5Helper.Encrypt_MD5("中文", Encoding.UTF8));
        }

        [Fact]
        public void RSADecryptsWithItsPrivateKeyOnly()
        {
            string publicKey, privateKey, otherPublic, otherPrivate;
            RSAHelper.RSA_Builder(out publicKey, out privateKey);
            // The second pair supplies a private key that does not belong to the public key used
            // below.
            RSAHelper.RSA_Builder(out otherPublic, out otherPrivate);
            string cipher = RSAHelper.RSA_Encrypt("hello", publicKey);
            Assert.Equal("hello", RSAHelper.RSA_Decrypt(cipher, privateKey));
            // A wrong key throws; Mono's padding check lets some through with garbage, never the text.
            string wrong = null;
            try
            {
                wrong = RSAHelper.RSA_Decrypt(cipher, otherPrivate);
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual("hello", wrong);
            Assert.ThrowsAny<CryptographicException>(() => RSAHelper.RSA_Decrypt(cipher, publicKey));
            Assert.NotEqual("", RSAHelper.RSA_Encrypt(new string('a', 100), publicKey));
            // The test expects 100 ASCII characters to fit in one block for the key size
            // RSA_Builder makes and 200 not to, so RSA_Encrypt throws rather than splitting the
            // input.
            Assert.ThrowsAny<CryptographicException>(() => RSAHelper.RSA_Encrypt(new string('a', 200), publicKey));
        }
    }
}
