/*
 * Tests the custom XML serializer and deserializer against a nested settings type. Each test
 * instance creates its own temporary directory and deletes it on Dispose. Most tests go through
 * RoundTrip, which writes s.xml with format version 1 and reads it back. They cover nested lists
 * and shared references, a dictionary with its own property, non-public setters and ignored
 * members, the flag set during custom deserialization, split writing of user and system members,
 * mapping interface members whose stored type cannot be resolved, and the results for a missing
 * file or a newer format version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using JalbeNix.Serialization;
using JalbeNix.Serialization.Xml;
using TubeContracts.Serialization.Attributes;
using Xunit;

namespace TubeScan.Tests
{
    public class SettingsXmlTests : IDisposable
    {
        public enum Mode { Off, Fast, Slow }

        /// <summary>
        /// Interface-typed members (Parts, Shared) make the file carry each object's concrete type
        /// so it can be recreated.
        /// </summary>
        public interface IPart { int Size { get; set; } }

        public class Part : IPart, ICustomDeserializable
        {
            public int Size { get; set; }
            public Mode Mode { get; set; }
            public bool IsDeserializing { get; set; }
            /// <summary>
            /// Kept out of the file, so only the Name setter can set this probe during reading.
            /// </summary>
            [XmlIgnore]
            public bool SetWhileDeserializing;
            /// <summary>
            /// The setter records whether IsDeserializing was true at the moment it ran; the getter
            /// always gives null, so the written value carries no information.
            /// </summary>
            public string Name { get => null; set => SetWhileDeserializing = IsDeserializing; }
        }

        /// <summary>
        /// A dictionary subclass with an extra property: the round trip checks that both the
        /// entries and Selected come back.
        /// </summary>
        public class Presets : Dictionary<string, Part>
        {
            [StoreAsUser]
            public string Selected { get; set; }
        }

        public class Settings
        {
            public double Gain { get; set; } = 1.5;
            /// <summary>
            /// Decides the split: with Splitable only members like this one are written; with
            /// SplitableReadOnly they are left out.
            /// </summary>
            [StoreAsUser]
            public Mode Mode { get; set; }
            public List<IPart> Parts { get; set; } = new List<IPart>();
            public Presets Presets { get; set; } = new Presets();
            public IPart Shared { get; set; }
            /// <summary>
            /// This attribute lets the list with a private setter be written and read back; Hidden
            /// has a private setter without it and comes back as "ctor".
            /// </summary>
            [XmlSerializeNonPublic]
            public List<string> Names { get; private set; } = new List<string>();
            public string Hidden { get; private set; } = "ctor";
            [XmlIgnore]
            public string Ignored { get; set; } = "ctor";
            public int[] Values;
            public void SetHidden(string v) => Hidden = v;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory from the
        /// GUID.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "SettingsXmlTests_" + Guid.NewGuid().ToString("N"));

        public SettingsXmlTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Every call overwrites the same s.xml under the root name "settings", then reads it back
        /// expecting format version 1.
        /// </summary>
        private Settings RoundTrip(Settings s, MemberSerializationOptions options = MemberSerializationOptions.None)
        {
            CustomXmlSerializer.SerializeToFile(s, Path.Combine(dir, "s.xml"), 1, "settings", FileOptions.WriteThrough, options);
            return CustomXmlDeserializer.DeserializeFromFileOrNull<Settings>(dir, "s.xml", 1);
        }

        [Fact]
        public void SettingsRoundTripWithNestedListsEnumsAndNonPublicSetters()
        {
            var part = new Part { Size = 7, Mode = Mode.Slow };
            var s = new Settings { Gain = 0.1, Mode = Mode.Fast, Shared = part, Ignored = "changed", Values = new[] { 3, 4 } };
            s.Parts.Add(part);
            s.Parts.Add(null);
            s.Presets.Add("SMALL", new Part { Size = 1 });
            s.Presets.Selected = "SMALL";
            s.Names.Add("HotFolder");
            s.SetHidden("changed");

            var r = RoundTrip(s);

            Assert.Equal(0.1, r.Gain);
            Assert.Equal(Mode.Fast, r.Mode);
            var p = Assert.IsType<Part>(r.Parts[0]);
            Assert.Equal(Mode.Slow, p.Mode);
            Assert.Null(r.Parts[1]);
            // The shared part is restored as one object: Shared and Parts[0] refer to the same
            // instance, not to two copies.
            Assert.Same(p, r.Shared);
            Assert.Equal(1, r.Presets["SMALL"].Size);
            Assert.Equal("SMALL", r.Presets.Selected);
            Assert.Equal(new[] { "HotFolder" }, r.Names);
            Assert.Equal(new[] { 3, 4 }, r.Values);
            Assert.Equal("ctor", r.Hidden);
            Assert.Equal("ctor", r.Ignored);
            // The ignored member is not even named in the file, so "changed" cannot be read back.
            Assert.DoesNotContain("Ignored", File.ReadAllText(Path.Combine(dir, "s.xml")));
        }

        [Fact]
        public void CustomDeserializableIsFlaggedWhileItsMembersAreSet()
        {
            var s = new Settings { Shared = new Part() };
            var r = (Part)RoundTrip(s).Shared;
            // True because the Name setter ran while the flag was set; IsDeserializing is false
            // again once reading is done.
            Assert.True(r.SetWhileDeserializing);
            Assert.False(r.IsDeserializing);
        }

        [Fact]
        public void SplitWritesUserOrSystemMembersOnly()
        {
            var s = new Settings { Gain = 3, Mode = Mode.Slow };
            var user = RoundTrip(s, MemberSerializationOptions.Splitable);
            var system = RoundTrip(s, MemberSerializationOptions.SplitableReadOnly);
            // Splitable writes only Mode, so Gain comes back at its default of 1.5;
            // SplitableReadOnly writes only Gain (3), so Mode falls to the enum default Off.
            Assert.Equal((1.5, Mode.Slow), (user.Gain, user.Mode));
            Assert.Equal((3.0, Mode.Off), (system.Gain, system.Mode));
        }

        [Fact]
        public void TypeMappingCreatesInterfaceMembersTheFileCannotName()
        {
            // The file names a type, Gone.OldPart, that cannot be resolved, and also has an
            // element that Settings does not declare.
            File.WriteAllText(Path.Combine(dir, "old.xml"),
                "<settings ver=\"1\"><Shared type=\"Gone.OldPart\"><Size>5</Size></Shared><Unknown>1</Unknown></settings>");
            // Without a mapping, reading the interface member with that type fails.
            Assert.ThrowsAny<Exception>(() => CustomXmlDeserializer.DeserializeFromFileOrNull<Settings>(dir, "old.xml", 1));

            // Maps IPart to Part, so the unresolvable Shared element is created as a Part with
            // Size 5, and the unknown element no longer stops the read.
            CustomXmlDeserializer.AddTypeMapping<Part>(typeof(IPart));
            var r = CustomXmlDeserializer.DeserializeFromFileOrNull<Settings>(dir, "old.xml", 1);
            Assert.Equal(5, Assert.IsType<Part>(r.Shared).Size);
        }

        [Fact]
        public void MissingFileGivesNullNewerVersionThrowsDefaultStillCreates()
        {
            // A file that does not exist gives null rather than an exception.
            Assert.Null(CustomXmlDeserializer.DeserializeFromFileOrNull<Settings>(dir, "none.xml", 1));
            CustomXmlSerializer.SerializeToFile(new Settings(), Path.Combine(dir, "v2.xml"), xmlVersion: 2, Header: "T", version: "7.5", optionsForFileStream: FileOptions.None);
            // A file written with format version 2 is rejected when version 1 is the one expected.
            Assert.Throws<NotSupportedException>(() => CustomXmlDeserializer.DeserializeFromFileOrNull<Settings>(dir, "v2.xml", 1));
            // The OrDefault variant returns a non-null Settings instead of throwing.
            Assert.NotNull(CustomXmlDeserializer.DeserializeFromFileOrDefault<Settings>(dir, "v2.xml", 1));
            // Read with its own format version 2, the file creates the type it names, Settings,
            // even when object is asked for.
            Assert.IsType<Settings>(CustomXmlDeserializer.DeserializeTypeFile<object>(Path.Combine(dir, "v2.xml"), 2));
        }
    }
}
