/*
 * A command-line tool that either splits a packed particle library into one file per particle or
 * packs such files back into a library. With "-d", Export loads the library, writes its version to
 * an .ltx file beside it, and writes each object to a .pe, .pg or .particle file named after the
 * object. With "-c", Import gathers the .pg and .pe files under the .ltx file's folder, sets the
 * version of action 23 for the chosen edition, and writes a chunked library ending in ".xr.new".
 * Main first installs a resolver that loads Nini and StalkerLib from embedded resources, and
 * forces "." as the decimal separator.
 */
using System;
using System.IO;
using System.Collections.Generic;
using StalkerLib;
using System.Reflection;
using System.Threading;
using System.Globalization;
using ParticleExtractor.Properties;

namespace ParticleExtractor
{
    class Program
    {
        static void Main(string[] args)
        {
            // The handler is registered before DoWork runs, so that when StalkerLib or Nini is
            // needed and cannot be found on disk, the embedded copy is loaded.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AppDomain_AssemblyResolve);
            // A culture built from its name is writable, so its decimal separator can be changed;
            // numbers in this thread then read and print as "0.5" rather than "0,5" whatever the
            // user's locale.
            CultureInfo ci = new CultureInfo(Thread.CurrentThread.CurrentCulture.Name);
            ci.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = ci;

            try
            {
                if (!DoWork(args))
                    PrintUsage();
            }
            catch (Exception e)
            {
                // Any failure, including the InvalidDataException raised by Export, ends the run
                // with only its message printed and no usage text.
                Console.WriteLine(e.Message);
            }
        }

        private static bool DoWork(string[] args)
        {
            // Both modes need a path in args[1], so fewer than two arguments shows usage.
            if (args.Length < 2)
                return false;
            switch (args[0])
            {
                case "-d":
                    Export(Path.GetFullPath(args[1]));
                    return true;
                case "-c":
                    // The edition is SoC when no third argument is given, and an unknown third
                    // argument returns false so usage is shown; arguments after the third are
                    // ignored.
                    GameVersion ver = GameVersion.SoC;
                    if (args.Length > 2)
                        switch (args[2])
                        {
                            case "-soc":
                                break;
                            case "-cs":
                                ver = GameVersion.Cs;
                                break;
                            case "-cop":
                                ver = GameVersion.CoP;
                                break;
                            default:
                                return false;
                        }
                    Import(Path.GetFullPath(args[1]), ver);
                    return true;
                default:
                    return false;
            }
           
        }

        private static void PrintUsage()
        {
            Console.WriteLine("S.T.A.L.K.E.R particles.xr tool 1.2");
            Console.WriteLine("Usage: petools.exe -d particles.xr");
            Console.WriteLine("       petools.exe -c particles.ltx -[soc/cs/cop]");
        }

        private static void Import(string ltx, GameVersion ver)
        {
            DummyParticleLib lib = new DummyParticleLib();
            lib.Version = 1;
            lib.Objects = new List<DummyParticle>();

            string dir = Path.GetDirectoryName(ltx);
            string[] files;
            DirectoryInfo info = new DirectoryInfo(dir);
            // The search is recursive, so files in subfolders of the .ltx folder are included.
            FileInfo[] list = info.GetFiles("*.pg", SearchOption.AllDirectories);
            files = new string[list.Length];
            for (int i = 0; i < files.Length; i++)
                files[i] = list[i].FullName;

            // Sorting full paths without regard to case fixes the order in which objects join the
            // list, and that order sets their chunk ids when the library is written; all .pg
            // objects come before all .pe objects.
            Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
            foreach (string file in files)
            {
                using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open)))
                {
                    DummyParticle obj = new DummyParticle(new Reader(reader, (UInt32)reader.BaseStream.Length));
                    lib.Objects.Add(obj);
                }
            }

            list = info.GetFiles("*.pe", SearchOption.AllDirectories);
            files = new string[list.Length];
            for (int i = 0; i < files.Length; i++)
                files[i] = list[i].FullName;

            Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
            foreach (string file in files)
            {
                using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open)))
                {
                    PeDummyParticle obj = new PeDummyParticle(new Reader(reader, (UInt32)reader.BaseStream.Length));
                    lib.Objects.Add(obj);
                }
            }

            // convert particle 
            foreach (DummyParticle obj in lib.Objects)
            {
                // Only objects read from .pe files have actions to adjust; objects from .pg files
                // are left as read.
                PeDummyParticle pe = obj as PeDummyParticle;
                if (pe != null)
                {
                    // Action 23 is set to version 1 for Cs and later editions and to version 0
                    // for SoC, so the packed library matches the chosen edition.
                    foreach (ParticleAction act in pe.Actions)
                        if (act.GetId() == 23)
                            act.UpgradeToVersion(ver >= GameVersion.Cs ? (UInt32)1 : (UInt32)0);
                    foreach (Epa act in pe.EditorActions)
                        if (act.GetId() == 23)
                            act.UpgradeToVersion(ver >= GameVersion.Cs ? (UInt32)1 : (UInt32)0);
                }
            }

            // For example, "particles.ltx" becomes "particles.xr.new"; FileMode.Create overwrites
            // an existing file of that name.
            string fn = Path.ChangeExtension(ltx, ".xr.new");
            using (BinaryWriter writer = new BinaryWriter(new FileStream(fn, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)))
            {
                // header
                writer.Write((Int32)1);
                // Each chunk is an Int32 id followed by an Int32 byte size; chunk 1 declares a
                // size of 2 for the version value that follows.
                writer.Write((Int32)2);
                writer.Write(lib.Version);

                writer.Write((Int32)3);
                // The size is not known yet, so a zero placeholder is written and patched later:
                // if the contents take 100 bytes, end is pos + 4 + 100 and 100 is stored.
                Int64 pos = writer.BaseStream.Position;
                writer.Write((Int32)0);
                // Ids count only the objects written, so the sub-chunks are numbered 0, 1, 2 with
                // no gaps.
                UInt32 id = 0;
                foreach (DummyParticle obj in lib.Objects)
                {
                    if (obj.Type == 1)
                    {
                        Writer wr = new Writer(writer);
                        wr.open_chunk(id);
                        obj.Save(wr);
                        wr.close_chunk();
                        id++;
                    }
                }
                Int64 end = writer.BaseStream.Position;
                writer.BaseStream.Seek(pos, SeekOrigin.Begin);
                writer.Write((Int32)(end - pos - 4));
                // Returning to the end keeps chunk 4 after chunk 3's contents rather than over
                // them.
                writer.BaseStream.Seek(end, SeekOrigin.Begin);

                writer.Write((Int32)4);
                pos = writer.BaseStream.Position;
                writer.Write((Int32)0);
                id = 0;
                foreach (DummyParticle obj in lib.Objects)
                {
                    if (obj.Type == 3)
                    {
                        // Each record here is the running id, the body length as an Int32, then
                        // the raw body bytes.
                        writer.Write(id);
                        writer.Write(obj.Body.Length);
                        writer.Write(obj.Body);
                        id++;
                    }
                }
                end = writer.BaseStream.Position;
                writer.BaseStream.Seek(pos, SeekOrigin.Begin);
                writer.Write((Int32)(end - pos - 4));
                writer.BaseStream.Seek(end, SeekOrigin.Begin);
            }
        }

        private static void Export(string fileName)
        {
            DummyParticleLib lib = new DummyParticleLib();
            lib.Load(fileName);

            // The .ltx file holds only the version line; Import takes only its folder and
            // hard-codes version 1.
            using (StreamWriter writer = new StreamWriter(new FileStream(Path.ChangeExtension(fileName, ".ltx"), FileMode.Create)))
                writer.WriteLine("version={0}", lib.Version);

            string dirName = Path.GetDirectoryName(fileName);
            foreach (DummyParticle obj in lib.Objects)
            {
                string extension = "";

                switch (obj.Type)
                {
                    case 1:
                        extension = ".pe";
                        break;
                    case 3:
                        extension = ".pg";
                        break;
                    // Any type other than 1 or 3 is still written, as its raw body with a
                    // .particle extension.
                    default:
                        extension = ".particle";
                        break;
                }

                // A name can hold folder separators, so objects may land in nested folders, which
                // CreateDirectory makes as needed.
                string path = Path.GetFullPath(Path.Combine(dirName, obj.Name + extension));
                // A name such as "..\x" resolves above the output folder and stops the export at
                // that object; files written before it remain.
                if (!IsInsideFolder(dirName, path))
                    throw new InvalidDataException("Particle name points outside the output folder: " + obj.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                using(BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Create)))
                {
                    if (obj.Type == 1)
                    {
                        Writer wr = new Writer(writer);
                        obj.Save(wr);
                    }
                    else
                        writer.Write(obj.Body);
                }
            }
        }

        /// <summary>
        /// The trailing separator added to the root keeps "C:\out" from matching "C:\output\a.pe";
        /// the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string fullPath)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The requested full name is matched by substring, so any assembly name containing
            // "Nini" is answered with the embedded copy.
            if (args.Name.Contains("Nini"))
            {
                using (MemoryStream ms = new MemoryStream(Resources.Nini))
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    Int32 size = 1048576;
                    // ReadBytes returns at most 1,048,576 bytes and fewer when the resource is
                    // shorter.
                    return Assembly.Load(reader.ReadBytes(size));
                }
            }
            else if (args.Name.Contains("StalkerLib"))
            {
                using (MemoryStream ms = new MemoryStream(Resources.StalkerLib))
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    Int32 size = 1048576;
                    return Assembly.Load(reader.ReadBytes(size));
                }
            }
            // Returning null leaves any other assembly unresolved, and the runtime reports the
            // load failure.
            return null;
        }
    }
}
