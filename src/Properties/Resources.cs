// The StalkerLib and Nini assemblies, embedded by petools.csproj, as the resolve handler loads them.
using System;
using System.IO;

namespace ParticleExtractor.Properties
{
    internal static class Resources
    {
        internal static byte[] StalkerLib
        {
            get { return Read("StalkerLib"); }
        }

        internal static byte[] Nini
        {
            get { return Read("Nini"); }
        }

        private static byte[] Read(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
