/*
 * Loads the executable named in this test assembly's metadata and checks that each of three
 * embedded zip resources opens as an archive with at least one non-empty entry.
 */
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Streckenbauer.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Install() öffnet die drei eingebetteten Archive unter diesen Namen und entpackt jeden
        /// Eintrag mit Inhalt.
        /// </summary>
        [Fact]
        public void Install_FindsEachArchiveWithFilesToExtract()
        {
            // Single throws unless exactly one attribute has this key, so a missing or duplicated
            // path fails before loading.
            string exe = typeof(InstallTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "StreckenbauerExe").Value;
            Assembly assembly = Assembly.LoadFrom(exe);

            foreach (string resource in new[] { "Streckenbauer.Resources.eta150.zip", "Streckenbauer.Resources.rt_marschbahn.zip", "Streckenbauer.Resources.tt_marschbahn.zip" })
            {
                // A missing resource yields a null stream, which the ZipArchive constructor
                // rejects. Passing false means disposing the archive also closes the stream.
                using (ZipArchive archive = new ZipArchive(assembly.GetManifestResourceStream(resource), ZipArchiveMode.Read, false))
                {
                    // Length is the uncompressed size, so directory entries alone, at zero bytes,
                    // would fail.
                    Assert.Contains(archive.Entries, entry => entry.Length > 0);
                }
            }
        }
    }
}
