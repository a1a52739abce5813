/*
 * Builds particles.xr files byte by byte in a temporary folder and runs the petools entry point on
 * them in-process, the way a user would from the command line. Chunk, Join and Bytes produce the
 * chunk framing: a UInt32 id, an Int32 body length, then the body. Effect and Group build the
 * effect and group bodies that Xr nests inside the file. Repack chains an unpack (-d) and a pack
 * (-c), so round trips and edition changes can be compared byte for byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using Xunit;

namespace ParticleExtractor.Tests
{
    // Runs the program's entry point with a user's arguments on files made in a temporary folder.
    // Console output is swapped while it runs, so the tests stay in this one class, which runs them
    // one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder, and
        /// Dispose removes it recursively.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UnpackWritesLtxEffectsAndGroups()
        {
            // The backslash in the name is expected to become a subfolder, giving fx/smoke.pe.
            byte[] effect = Effect("fx\\smoke", 0);
            byte[] group = Group("groups\\fire");
            File.WriteAllBytes(Path.Combine(dir, "particles.xr"), Xr(effect, group));

            Run("-d", Path.Combine(dir, "particles.xr"));

            Assert.Equal("version=1", File.ReadAllText(Path.Combine(dir, "particles.ltx")).Trim());
            // The .pe file must equal the effect's chunk body exactly, with no framing around it.
            Assert.Equal(effect, File.ReadAllBytes(Path.Combine(dir, "fx", "smoke.pe")));
            Assert.Equal(group, File.ReadAllBytes(Path.Combine(dir, "groups", "fire.pg")));
        }

        [Fact]
        public void UnpackRefusesNamesOutsideTheFolder()
        {
            string output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            File.WriteAllBytes(Path.Combine(output, "particles.xr"), Xr(Effect("..\\evil", 0), Group("g")));

            // The name is reported with the system separator, because backslashes are converted
            // before the path is checked.
            Assert.Equal("Particle name points outside the output folder: " + Path.Combine("..", "evil"),
                Run("-d", Path.Combine(output, "particles.xr")).Trim());
            // Here dir is the parent of output, so this checks that nothing was written above the
            // output folder.
            Assert.False(File.Exists(Path.Combine(dir, "evil.pe")));
        }

        /// <summary>
        /// Version 0 needs no edition switch, while version 1 is packed with -cop; either way the
        /// bytes must come back unchanged.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1, "-cop")]
        public void PackGivesBackTheUnpackedBytes(UInt32 colorVersion, params string[] edition)
        {
            byte[] xr = Xr(Effect("fx\\smoke", colorVersion), Group("groups\\fire"));
            Assert.Equal(xr, Repack(xr, edition));
        }

        [Fact]
        public void EditionSetsTargetColorVersionInBothLists()
        {
            // The edition switch must move the time floats in the action list and the editor list
            // together: -cs adds them and -soc removes them.
            Assert.Equal(Xr(Effect("fx", 1), Group("g")), Repack(Xr(Effect("fx", 0), Group("g")), "-cs"));
            Assert.Equal(Xr(Effect("fx", 0), Group("g")), Repack(Xr(Effect("fx", 1), Group("g")), "-soc"));
        }

        [Fact]
        public void WrongArgumentsPrintUsageAndFailuresTheirMessage()
        {
            Assert.Contains("Usage:", Run("-d"));
            Assert.Contains("Usage:", Run("-x", "particles.xr"));
            // -shoc is not an accepted edition, so the usage text is expected.
            Assert.Contains("Usage:", Run("-c", "particles.ltx", "-shoc"));
            string missing = Path.Combine(dir, "particles.xr");
            Assert.Contains(missing, Run("-d", missing));
        }

        private byte[] Repack(byte[] xr, params string[] edition)
        {
            File.WriteAllBytes(Path.Combine(dir, "particles.xr"), xr);
            Run("-d", Path.Combine(dir, "particles.xr"));
            // The pack step writes particles.xr.new next to the original file, so the input is not
            // overwritten.
            Run(new string[] { "-c", Path.Combine(dir, "particles.ltx") }.Concat(edition).ToArray());
            return File.ReadAllBytes(Path.Combine(dir, "particles.xr.new"));
        }

        private static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is static, so the target is null, and the whole args array is passed as its
                // one parameter.
                Assembly.Load("petools").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring Console.Out in finally keeps output from later tests out of this
                // writer, even when Main throws.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // A Move and a TargetColor in the action list, a TargetColor in the editor actions and a
        // chunk that is carried as it is; the time floats stand where the given version puts them.
        private static byte[] Effect(string name, UInt32 colorVersion)
        {
            // These are the little-endian floats 0.0 and 1.0; version 0 has no such bytes.
            byte[] times = colorVersion == 1 ? new byte[] { 0, 0, 0, 0, 0, 0, 0x80, 0x3F } : new byte[0];
            byte[] colour = Bytes(4, 12);
            byte[] alphaScale = Bytes(5, 8);
            // The list holds two entries. Action 12 has 8 bytes of data: flags, then its id.
            // TargetColor has 28 bytes (flags, id, colour, alpha and scale), plus 8 more at
            // version 1.
            byte[] actions = Join(BitConverter.GetBytes(2), BitConverter.GetBytes(12), Bytes(1, 4), BitConverter.GetBytes(12),
                BitConverter.GetBytes(23), Bytes(2, 4), BitConverter.GetBytes(23), colour, alphaScale, times);
            // Here the 12-byte name and 4 flag bytes come before the parameters, which places the
            // times after alphaScale, at offset 24 of Data.
            byte[] editor = Join(BitConverter.GetBytes(1), BitConverter.GetBytes(23), BitConverter.GetBytes(colorVersion),
                Encoding.ASCII.GetBytes("TargetColor\0"), Bytes(3, 4), alphaScale, times, colour);
            return Join(Chunk(1, BitConverter.GetBytes((UInt16)1)), Chunk(2, Encoding.ASCII.GetBytes(name + "\0")),
                Chunk(4, actions), Chunk(5, Bytes(6, 3)), Chunk(0x24, editor));
        }

        private static byte[] Group(string name)
        {
            return Join(Chunk(1, BitConverter.GetBytes((UInt16)3)), Chunk(2, Encoding.ASCII.GetBytes(name + "\0")), Chunk(3, Bytes(7, 5)));
        }

        private static byte[] Xr(byte[] effect, byte[] group)
        {
            return Join(Chunk(1, BitConverter.GetBytes((UInt16)1)), Chunk(3, Chunk(0, effect)), Chunk(4, Chunk(0, group)));
        }

        private static byte[] Chunk(UInt32 id, byte[] body)
        {
            return Join(BitConverter.GetBytes(id), BitConverter.GetBytes(body.Length), body);
        }

        private static byte[] Bytes(byte value, Int32 count)
        {
            return Enumerable.Repeat(value, count).ToArray();
        }

        private static byte[] Join(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
