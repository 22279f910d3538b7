/*
 * Tests CompactSerializer end to end. A static constructor registers the test types under fixed
 * ids once; each test then serializes a value, deserializes the bytes and compares fields, or
 * inspects raw bytes and exception messages. The round trips show that only fields with FieldOrder
 * are written, that a null string comes back as an empty string, and that derived-class fields
 * come before base-class fields. They also show that data ending early leaves the remaining fields
 * at their defaults. Registry tests cover lookups in both directions, several types sharing one
 * id, and the errors for duplicate, null and unknown entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomSerializer;
using Xunit;

// CompactSerializer's registry is static: no two test classes may register at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomSerializer.Tests
{
    public enum Shade
    {
        Red,
        Green,
        Blue
    }

    public enum Tiny : byte
    {
        Low,
        High
    }

    public class Part
    {
        [FieldOrder(1)] public int Id;
        [FieldOrder(2)] public string Label;
    }

    public class AllKinds
    {
        [FieldOrder(1)] public bool Flag;
        [FieldOrder(2)] public byte B;
        [FieldOrder(3)] public short S;
        [FieldOrder(4)] public ushort Us;
        [FieldOrder(5)] public int I;
        [FieldOrder(6)] public uint Ui;
        [FieldOrder(7)] public long L;
        [FieldOrder(8)] public ulong Ul;
        [FieldOrder(9)] public float F;
        [FieldOrder(10)] public DateTime When;
        [FieldOrder(11)] public TimeSpan Span;
        [FieldOrder(12)] public string Text;
        [FieldOrder(13)] public string Missing;
        [FieldOrder(14)] public Shade Shade;
        [FieldOrder(15)] public byte[] Raw;
        [FieldOrder(16)] public int[] Numbers;
        [FieldOrder(17)] public List<string> Names;
        [FieldOrder(18)] public Part Single;
        [FieldOrder(19)] public Part[] Parts;
        public int NotWritten;
    }

    public class Ordered
    {
        [FieldOrder(2)] public byte Second = 2;
        [FieldOrder(1)] public byte First = 1;
    }

    public class DerivedOrdered : Ordered
    {
        [FieldOrder(1)] public byte Own = 3;
    }

    public class Clash
    {
        [FieldOrder(1)] public int A;
        [FieldOrder(1)] public int B;
    }

    public class Shortened
    {
        [FieldOrder(1)] public int A;
        [FieldOrder(2)] public string Text;
        [FieldOrder(3)] public int B;
    }

    public class EnumHolder
    {
        [FieldOrder(1)] public Shade[] Shades;
        [FieldOrder(2)] public List<Shade> ShadeList;
        [FieldOrder(3)] public Tiny[] Tinies;
        [FieldOrder(4)] public List<Tiny> TinyList;
        [FieldOrder(5)] public int After;
    }

    public class Unregistered
    {
    }

    public class PairA
    {
    }

    public class PairB
    {
    }

    public class CompactSerializerTests
    {
        /// <summary>
        /// Runs once before the first test of this class uses the registry; because the registry is
        /// static, registering in each test would throw on the second run for an id already taken.
        /// </summary>
        static CompactSerializerTests()
        {
            CompactSerializer.RegisterType(1000, typeof(AllKinds));
            CompactSerializer.RegisterType(1001, typeof(Part));
            CompactSerializer.RegisterType(1002, typeof(Ordered));
            CompactSerializer.RegisterType(1003, typeof(DerivedOrdered));
            CompactSerializer.RegisterType(1004, typeof(Clash));
            CompactSerializer.RegisterType(1005, typeof(Shortened));
            CompactSerializer.RegisterType(1006, typeof(EnumHolder));
            // Both types share id 1007, so one id can stand for more than one type.
            CompactSerializer.RegisterType(1007, typeof(PairA), typeof(PairB));
        }

        /// <summary>
        /// Serializes, deserializes and casts back; the cast fails when the value comes back as a
        /// different type, as a List&lt;string&gt; does.
        /// </summary>
        static T RoundTrip<T>(T obj)
        {
            return (T)CompactSerializer.Deserialize(CompactSerializer.Serialize(obj));
        }

        [Fact]
        public void RegisteredMessageRoundTripsEveryFieldKind()
        {
            AllKinds sent = new AllKinds
            {
                Flag = true, B = 200, S = -300, Us = 60000, I = -70000, Ui = 4000000000,
                L = -5000000000, Ul = 9000000000000000000, F = 1.5f,
                When = new DateTime(2024, 2, 29, 13, 45, 0), Span = TimeSpan.FromMinutes(90),
                Text = "héllo", Missing = null, Shade = Shade.Blue,
                Raw = new byte[] { 1, 2, 255 }, Numbers = new[] { 7, -8 },
                Names = new List<string> { "a", "b" },
                Single = new Part { Id = 1, Label = "one" },
                Parts = new[] { new Part { Id = 2, Label = "two" }, new Part { Id = 3 } },
                NotWritten = 42
            };

            AllKinds back = RoundTrip(sent);

            Assert.Equal((true, (byte)200, (short)-300, (ushort)60000, -70000, 4000000000u),
                (back.Flag, back.B, back.S, back.Us, back.I, back.Ui));
            Assert.Equal((-5000000000L, 9000000000000000000ul, 1.5f), (back.L, back.Ul, back.F));
            Assert.Equal(sent.When, back.When);
            Assert.Equal(sent.Span, back.Span);
            Assert.Equal("héllo", back.Text);
            // A null string is not kept: it reads back as an empty string, as Part's unset Label
            // also does below.
            Assert.Equal("", back.Missing);
            Assert.Equal(Shade.Blue, back.Shade);
            Assert.Equal(sent.Raw, back.Raw);
            Assert.Equal(sent.Numbers, back.Numbers);
            Assert.Equal(sent.Names, back.Names);
            Assert.Equal((1, "one"), (back.Single.Id, back.Single.Label));
            Assert.Equal(new[] { (2, "two"), (3, "") }, back.Parts.Select(p => (p.Id, p.Label)));
            // NotWritten has no FieldOrder, so it is left out of the bytes and comes back as 0
            // although 42 was sent.
            Assert.Equal(0, back.NotWritten);
        }

        [Fact]
        public void EnumArraysAndListsInAMessageRoundTripWithTheFieldAfterThem()
        {
            EnumHolder back = RoundTrip(new EnumHolder
            {
                Shades = new[] { Shade.Blue, Shade.Red },
                ShadeList = new List<Shade> { Shade.Green, Shade.Blue },
                Tinies = new[] { Tiny.High, Tiny.Low },
                TinyList = new List<Tiny> { Tiny.High },
                After = 77
            });

            Assert.Equal(new[] { Shade.Blue, Shade.Red }, back.Shades);
            Assert.Equal(new List<Shade> { Shade.Green, Shade.Blue }, back.ShadeList);
            Assert.Equal(new[] { Tiny.High, Tiny.Low }, back.Tinies);
            Assert.Equal(new List<Tiny> { Tiny.High }, back.TinyList);
            Assert.Equal(77, back.After);
        }

        [Fact]
        public void ValuesOnTheirOwnRoundTrip()
        {
            Assert.Equal("text", RoundTrip("text"));
            Assert.Equal(-5000000000L, RoundTrip(-5000000000L));
            Assert.Equal(new[] { 1, 2, 3 }, RoundTrip(new[] { 1, 2, 3 }));
            // A List<string> serialized on its own deserializes as a string[], so it is compared
            // through a cast rather than through RoundTrip.
            Assert.Equal(new[] { "x", "y" }, (string[])CompactSerializer.Deserialize(
                CompactSerializer.Serialize(new List<string> { "x", "y" })));
            // An enum on its own comes back as a value convertible to Shade.Blue's underlying
            // number 2, which is why it is converted to int before comparing.
            Assert.Equal(2, Convert.ToInt32(CompactSerializer.Deserialize(CompactSerializer.Serialize(Shade.Blue))));
            Assert.IsType<NULL_PLACEHOLDER>(RoundTrip(new NULL_PLACEHOLDER()));
        }

        [Fact]
        public void RegistryMapsIdsAndTypesBothWays()
        {
            Assert.Equal(1001, CompactSerializer.GetTypeId(typeof(Part)));
            Assert.Equal(typeof(Part), CompactSerializer.GetType(1001));
            Assert.Equal(1007, CompactSerializer.GetTypeId(typeof(PairA)));
            Assert.Equal(1007, CompactSerializer.GetTypeId(typeof(PairB)));
            // With two types on one id, looking up the id returns one of them, so the test accepts
            // either.
            Assert.Contains(CompactSerializer.GetType(1007), new[] { typeof(PairA), typeof(PairB) });
            Assert.Contains(typeof(PairB), CompactSerializer.GetRegisteredTypes());
            // Types never registered still report ids: Shade gets 13 and List<Part> gets 12.
            Assert.Equal(13, CompactSerializer.GetTypeId(typeof(Shade)));
            Assert.Equal(12, CompactSerializer.GetTypeId(typeof(List<Part>)));
        }

        [Fact]
        public void RegistryRejectsDuplicatesNullsAndUnknownTypes()
        {
            Assert.Contains("Id is already registered: 1001",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.RegisterType(1001, typeof(Unregistered))).Message);
            Assert.Contains("Type is already registered",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.RegisterType(1099, typeof(Part))).Message);
            // The duplicate Part is still found even though a null comes before it in the argument
            // list.
            Assert.Contains("Type is already registered",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.RegisterType(1099, null, typeof(Part))).Message);
            Assert.Contains("NULL",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.RegisterType(1099, null, null)).Message);
            Assert.Contains("Type not registered",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.Serialize(new Unregistered())).Message);
            // These two bytes read low byte first as 0x044B, which is 1099, an id nothing
            // registers.
            Assert.Contains("Type id not found: 1099",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.Deserialize(new byte[] { 0x4B, 0x04 })).Message);
            Assert.DoesNotContain(typeof(Unregistered), CompactSerializer.GetRegisteredTypes());
            byte[] data = CompactSerializer.Serialize(new EnumHolder());
            data[2] = 0x4B; // the Shades array's element type id becomes 1099
            data[3] = 0x04;
            // Inside a message the unknown id surfaces as the InnerException of the exception that
            // Deserialize throws.
            Assert.Contains("Type id not found: 1099",
                Assert.ThrowsAny<Exception>(() => CompactSerializer.Deserialize(data)).InnerException.Message);
            // A 65536-character string is too long to serialize and makes Serialize throw
            // OverflowException.
            Assert.Throws<OverflowException>(() => CompactSerializer.Serialize(new string('x', 65536)));
        }

        [Fact]
        public void FieldsAreWrittenByOrderAndDerivedFieldsFirst()
        {
            // Ordered's id 1002 is 0x03EA, written low byte first as 0xEA, 0x03; First (order 1)
            // and Second (order 2) follow as one byte each, whatever their declaration order.
            Assert.Equal(new byte[] { 0xEA, 0x03, 1, 2 }, CompactSerializer.Serialize(new Ordered()));
            // DerivedOrdered's own field Own = 3 comes right after the id 0xEB, 0x03 (1003) and
            // before the base fields 1 and 2; its order 1 does not clash with First's order 1 in
            // the base class.
            Assert.Equal(new byte[] { 0xEB, 0x03, 3, 1, 2 }, CompactSerializer.Serialize(new DerivedOrdered()));
        }

        [Fact]
        public void TwoFieldsWithTheSameOrderThrowNamingBoth()
        {
            // The duplicate order is reported in the InnerException, whose message names both
            // fields.
            Exception e = Assert.ThrowsAny<Exception>(() => CompactSerializer.Serialize(new Clash()));
            Assert.Contains("Clash.A", e.InnerException.Message);
            Assert.Contains("Clash.B", e.InnerException.Message);
        }

        [Fact]
        public void ShorterDataLeavesTheLastFieldsAtTheirDefaults()
        {
            byte[] data = CompactSerializer.Serialize(new Shortened { A = 5, Text = "x", B = 7 });

            // Six bytes keep the two-byte id and field A; Text and B are then missing and come
            // back as an empty string and 0 instead of "x" and 7.
            Shortened back = (Shortened)CompactSerializer.Deserialize(data.Take(6).ToArray());

            Assert.Equal((5, "", 0), (back.A, back.Text, back.B));
        }
    }
}
