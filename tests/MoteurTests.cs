/*
 * Tests how `Moteur` normalises the chosen folder and that uninstalling refuses a folder without a
 * manifest. Each test works in fresh temporary folders from `Temporaire`, which other test classes
 * also use.
 */
using System;
using System.IO;
using Xunit;

namespace Zaldadex.Installeur.Tests
{
    public class MoteurTests
    {
        internal static string Temporaire()
        {
            // The GUID in "N" format (32 hex digits, no dashes) gives each call its own folder;
            // nothing deletes it afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zaldadex_test_" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void NormaliserLeDossierChoisi()
        {
            Assert.Throws<Refus>(() => Moteur.Normaliser(" "));
            string rempli = Temporaire();
            File.WriteAllText(Path.Combine(rempli, "autre.txt"), "x");
            // A non-empty folder without a manifest is redirected to a `Zaldadex` subfolder; once
            // that subfolder also holds files, the folder is refused.
            string sous = Moteur.Normaliser(rempli);
            Assert.Equal("Zaldadex", Path.GetFileName(sous));
            Directory.CreateDirectory(sous);
            File.WriteAllText(Path.Combine(sous, "autre.txt"), "x");
            Assert.Throws<Refus>(() => Moteur.Normaliser(rempli));

            string installe = Temporaire();
            File.Copy(Path.Combine(PaquetTests.DossierPaquet, "MANIFESTE.json"), Path.Combine(installe, "MANIFESTE.json"));
            // A folder that already holds `MANIFESTE.json` is returned as it is.
            Assert.Equal(installe, Moteur.Normaliser(installe));
        }

        [Fact]
        public void DesinstallerSansManifesteNeRetireRien()
        {
            string d = Temporaire();
            File.WriteAllText(Path.Combine(d, "Zaldadex.exe"), "x");
            File.WriteAllText(Path.Combine(d, "zaldadex.json"), "{}");
            Assert.Throws<Refus>(() => Moteur.Desinstaller(new Options { Dossier = d }, null));
            // Both files are still there after the refusal.
            Assert.Equal(2, Directory.GetFiles(d).Length);
        }
    }
}
