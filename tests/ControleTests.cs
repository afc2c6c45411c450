/*
 * Tests `Controle.Verifier` against fake programs placed on PATH, using the manifest from the
 * package folder next to the test binary. PATH is saved when the instance is built and restored in
 * `Dispose`, so a test's change does not reach later tests. xUnit builds a new instance for each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Zaldadex.Installeur.Tests
{
    public class ControleTests : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("PATH");
        private readonly Manifeste paquet = Manifeste.Lire(File.ReadAllBytes(Path.Combine(PaquetTests.DossierPaquet, "MANIFESTE.json")));

        public void Dispose() { Environment.SetEnvironmentVariable("PATH", path); }

        // un dossier du PATH avec un faux programme : python.exe répond sa version et échoue tout import
        private static string Outil(string nom, string version)
        {
            string d = MoteurTests.Temporaire(), f = Path.Combine(d, nom);
            // The script prints the given version only when its second argument contains
            // `version_info`, and exits 1 for anything else, so every import check fails. With a
            // null version it prints an empty line.
            File.WriteAllText(f, "#!/bin/sh\ncase \"$2\" in *version_info*) echo \"" + version + "\"; exit 0;; esac\nexit 1\n");
            // Marks the script executable, so the tests need a `chmod` command and a shell at
            // `/bin/sh`.
            Process.Start("chmod", "+x \"" + f + "\"").WaitForExit();
            return d;
        }

        private static Prerequis Trouver(List<Prerequis> liste, string debut)
        {
            // Returns null when no name starts with `debut`; the bundled-Python test relies on
            // this.
            return liste.Find(p => p.Nom.StartsWith(debut));
        }

        [Fact]
        public void PythonRecentSansNaclEtClaudeCode()
        {
            // The two fake folders are joined with ';' into a new PATH, replacing the old one.
            Environment.SetEnvironmentVariable("PATH", Outil("python.exe", "3 12") + ";" + Outil("claude.cmd", null));
            List<Prerequis> liste = Controle.Verifier(paquet, null);
            Assert.True(Trouver(liste, "Python").Present);
            Prerequis modules = Trouver(liste, "Modules");
            Assert.False(modules.Present);
            // Every import fails in the fake, so the manifest's only required module, nacl, is
            // reported missing.
            Assert.Equal("manquant(s) : nacl", modules.Detail);
            Assert.EndsWith("-m pip install pynacl", modules.Marche);
            Assert.True(Trouver(liste, "Claude Code").Present);
        }

        [Fact]
        public void PythonTropAncien()
        {
            Environment.SetEnvironmentVariable("PATH", Outil("python.exe", "3 9"));
            Prerequis python = Trouver(Controle.Verifier(paquet, null), "Python");
            Assert.False(python.Present);
            Assert.Equal("seul Python 3.9 a été trouvé, trop ancien", python.Detail);
        }

        [Fact]
        public void PythonEmbarqueAvantInstallation()
        {
            // PATH is set to an empty folder, so only the bundled copy can satisfy the Python
            // check.
            Environment.SetEnvironmentVariable("PATH", MoteurTests.Temporaire());
            // Adds a bundled `runtime/python.exe` entry to the manifest; with it, Python counts as
            // present and no module entry is produced.
            paquet.Fichiers.Add(new Fichier { Chemin = "runtime/python.exe" });
            List<Prerequis> liste = Controle.Verifier(paquet, null);
            Assert.True(Trouver(liste, "Python").Present);
            Assert.StartsWith("livré avec", Trouver(liste, "Python").Detail);
            Assert.Null(Trouver(liste, "Modules"));
        }
    }
}
