using ELRONEX.Core.Networking.Encodings;
using ProtoBuf;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    [ProtoContract]
    public class Reading
    {
        [ProtoMember(1)] public string Name { get; set; }
        [ProtoMember(2)] public int Value { get; set; }
    }

    public class EncodingTests
    {
        [Fact]
        public void StringComesBackEqual()
        {
            var encoding = new StringEncoding();
            var bytes = encoding.Encode("hello");

            Assert.Equal(5, bytes.Length);
            Assert.Equal("hello", encoding.Decode(bytes));
            Assert.Equal("two\nlines", encoding.Decode(encoding.Encode("two\nlines")));
        }

        [Fact]
        public void ProtocolBufferObjectComesBackEqual()
        {
            var encoding = new ProtoEncoding<Reading>();

            var back = encoding.Decode(encoding.Encode(new Reading { Name = "pressure", Value = 42 }));

            Assert.Equal("pressure", back.Name);
            Assert.Equal(42, back.Value);
        }
    }
}
