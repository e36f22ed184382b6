/*
 * Pins HashManage's behaviour as these tests see it: the codes Insert returns, lookups by a
 * missing or null key, and a filled map surviving a BinaryFormatter round trip.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using MobileBaseCommon.UnityBase;
using Xunit;

namespace MobileBaseCommon.Tests
{
    public class HashManageTests
    {
        [Fact]
        public void InsertReturnsAddedReplacedSameOrNullKey()
        {
            HashManage<string, string> hash = new HashManage<string, string>();
            // Insert gives 1 for a new key, 2 when an existing key gets a new value, 3 when the
            // same value is stored again, and 0 for a null key, which is not stored, so Single
            // still holds.
            Assert.Equal(1, hash.Insert("a", "x"));
            Assert.Equal(2, hash.Insert("a", "y"));
            Assert.Equal(3, hash.Insert("a", "y"));
            Assert.Equal(0, hash.Insert(null, "z"));
            Assert.Single(hash);
            Assert.Equal("y", hash.GetValue("a"));
            Assert.Null(hash.GetValue("missing"));
            Assert.Null(hash.GetValue(null));
            Assert.True(hash.TryGValue("a", out string value));
            Assert.Equal("y", value);
            Assert.False(hash.TryGValue(null, out value));
        }

        [Fact]
        public void SurvivesTheBinarySerializer()
        {
            HashManage<string, int> hash = new HashManage<string, int>();
            hash.Insert("one", 1);
            hash.Insert("two", 2);
            MemoryStream stream = new MemoryStream();
            // The round trip must keep both entries and a working lookup in the copy.
            new BinaryFormatter().Serialize(stream, hash);
            stream.Position = 0;
            HashManage<string, int> copy = (HashManage<string, int>)new BinaryFormatter().Deserialize(stream);
            Assert.Equal(2, copy.Count);
            Assert.Equal(2, copy.GetValue("two"));
        }
    }
}
