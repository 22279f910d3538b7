/*
 * Tests FileSettingsSerializer, which saves an object's public fields as name = value text lines
 * and loads such lines back into an object. Each test instance gets its own temporary file under a
 * fresh Guid name, which Dispose deletes again. The saved-text test fixes the line format for
 * strings, colors, addresses, enums, arrays, lists, nested classes and structs. The load tests
 * show that unknown or malformed lines are skipped, and that an index past the end grows an array
 * or list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using CustomSerializer;
using Xunit;

namespace CustomSerializer.Tests
{
    public class Inner
    {
        public int Depth;
    }

    public struct Spot
    {
        /// <summary>
        /// Being static, it never shows up among Corner's saved lines, which hold only X and Y.
        /// </summary>
        public static readonly Spot Origin = new Spot();
        public int X;
        public int Y;
    }

    public class AppSettings : FileSettingsSerializer
    {
        public string Name = "app";
        public int Count = 3;
        public Color Tint = Color.FromArgb(255, 10, 20, 30);
        public IPAddress Address = IPAddress.Parse("192.0.2.1");
        public Shade Shade = Shade.Green;
        public int[] Values = { 4, 5 };
        public List<string> Tags = new List<string> { "a", "b" };
        public Inner Nested = new Inner { Depth = 2 };
        public Spot Corner = new Spot { X = 1, Y = 2 };
        /// <summary>
        /// Spots and Unset are null and write no lines; loading can still create Spots from an
        /// indexed line.
        /// </summary>
        public Spot[] Spots;
        public string Unset = null;
    }

    public class AddressSettings : FileSettingsSerializer
    {
        public IPAddress Listen = IPAddress.Any;
        public IPAddress Server;
        public IPAddress[] Peers;
        public List<IPAddress> More;
    }

    public class FileSettingsSerializerTests : IDisposable
    {
        readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");

        public void Dispose()
        {
            File.Delete(path);
        }

        /// <summary>
        /// Runs one of the stream overloads of SaveSettings into memory and returns what it wrote,
        /// decoded as UTF-8, so it can be compared with the file's text.
        /// </summary>
        static string Text(Action<Stream> save)
        {
            MemoryStream ms = new MemoryStream();
            save(ms);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        [Fact]
        public void SaveSettingsWritesNameValueLines()
        {
            AppSettings settings = new AppSettings();
            Assert.Equal("AppSettings.cfg", settings.GetFilename());
            settings.SetFilename(path);

            settings.SaveSettings();

            // Strings are quoted, Color is written as RGB(A,R,G,B), enums by name, nested fields
            // with a dotted path, and array and list elements from the highest index down.
            Assert.Equal(new[]
            {
                "Name = \"app\"", "Count = 3", "Tint = RGB(255,10,20,30)", "Address = 192.0.2.1",
                "Shade = Green", "Values[1] = 5", "Values[0] = 4", "Tags[1] = \"b\"", "Tags[0] = \"a\"",
                "Nested.Depth = 2", "Corner.X = 1", "Corner.Y = 2"
            }, File.ReadAllLines(path));
        }

        [Fact]
        public void EveryFormOfSaveSettingsWritesTheSameText()
        {
            AppSettings settings = new AppSettings();
            settings.SetFilename(path);
            settings.SaveSettings();
            string expected = File.ReadAllText(path);
            File.Delete(path);

            Assert.Equal(expected, Text(settings.SaveSettings));
            Assert.Equal(expected, Text(ms => FileSettingsSerializer.SaveSettings(ms, settings)));
            FileSettingsSerializer.SaveSettings(new Inner { Depth = 9 }, path);
            // The static overload writes any object, even one not derived from
            // FileSettingsSerializer, and each line ends with CRLF.
            Assert.Equal("Depth = 9\r\n", File.ReadAllText(path));
        }

        [Fact]
        public void LoadSettingsFillsTheObjectFromItsFile()
        {
            AppSettings saved = new AppSettings
            {
                Name = "changed", Count = -1, Tint = Color.FromArgb(1, 2, 3, 4), Address = IPAddress.Parse("198.51.100.9"),
                Shade = Shade.Blue, Values = new[] { 7, 8, 9 }, Tags = new List<string> { "x" }, Nested = new Inner { Depth = 6 },
                Corner = new Spot { X = 5, Y = 6 }
            };
            saved.SetFilename(path);
            saved.SaveSettings();
            AppSettings loaded = new AppSettings();
            loaded.SetFilename(path);

            Assert.True(loaded.LoadSettings());

            Assert.Equal(("changed", -1, Color.FromArgb(1, 2, 3, 4)), (loaded.Name, loaded.Count, loaded.Tint));
            Assert.Equal(saved.Address, loaded.Address);
            Assert.Equal(Shade.Blue, loaded.Shade);
            Assert.Equal(new[] { 7, 8, 9 }, loaded.Values);
            // The file holds only Tags[0] = "x"; the existing list is filled by index and not cut
            // down, so the default second entry "b" stays.
            Assert.Equal(new List<string> { "x", "b" }, loaded.Tags);
            Assert.Equal(6, loaded.Nested.Depth);
            Assert.Equal((5, 6), (loaded.Corner.X, loaded.Corner.Y));
        }

        [Fact]
        public void StaticLoadSettingsFillsOrCreatesAndMissingFilesFail()
        {
            File.WriteAllText(path, "Count = 12\n");
            AppSettings target = new AppSettings();

            Assert.True(FileSettingsSerializer.LoadSettings(path, (object)target));
            Assert.Equal(12, target.Count);
            // The Type overload creates and fills a new instance, and returns null instead of
            // false when the file is missing.
            Assert.Equal(12, ((AppSettings)FileSettingsSerializer.LoadSettings(path, typeof(AppSettings))).Count);
            Assert.False(FileSettingsSerializer.LoadSettings(path + ".missing", (object)new AppSettings()));
            Assert.Null(FileSettingsSerializer.LoadSettings(path + ".missing", typeof(AppSettings)));
        }

        [Fact]
        public void BadLinesAreSkippedAndArraysAndListsGrowToTheIndexNamed()
        {
            File.WriteAllLines(path, new[]
            {
                "no equals sign", "Nobody = 5", "Count = 8", "Values[3] = 6", "Tags[2] = \"c\"", "Nested.Depth = 4", "Spots[1].X = 7"
            });
            AppSettings settings = new AppSettings();
            settings.SetFilename(path);

            Assert.True(settings.LoadSettings());

            Assert.Equal(8, settings.Count);
            // Values[3] stretches the default {4, 5} to four elements, leaving the new gap at
            // index 2 as 0.
            Assert.Equal(new[] { 4, 5, 0, 6 }, settings.Values);
            Assert.Equal(new List<string> { "a", "b", "c" }, settings.Tags);
            Assert.Equal(4, settings.Nested.Depth);
            // Spots starts null, so it is created with two elements to reach index 1 before X is
            // set.
            Assert.Equal(7, settings.Spots[1].X);
        }

        [Fact]
        public void IPAddressFieldsArraysAndListsLoad()
        {
            AddressSettings saved = new AddressSettings
            {
                Listen = IPAddress.Parse("10.9.9.9"), Server = IPAddress.Parse("192.0.2.7"),
                Peers = new[] { IPAddress.Parse("198.51.100.1"), IPAddress.IPv6Loopback },
                More = new List<IPAddress> { IPAddress.Parse("203.0.113.5") }
            };
            saved.SetFilename(path);
            saved.SaveSettings();
            AddressSettings loaded = new AddressSettings();
            loaded.SetFilename(path);

            Assert.True(loaded.LoadSettings());

            Assert.Equal(saved.Listen, loaded.Listen);
            Assert.Equal(saved.Server, loaded.Server);
            // The IPv6 loopback address survives the text round trip along with the IPv4 ones.
            Assert.Equal(saved.Peers, loaded.Peers);
            Assert.Equal(saved.More, loaded.More);
        }
    }
}
