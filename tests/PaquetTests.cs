/*
 * Tests option parsing, manifest reading and reading the package folder found beside
 * `Moteur.CheminExe`. `DossierPaquet` is shared with the other test classes as the source of the
 * test manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Zaldadex.Installeur.Tests
{
    public class PaquetTests
    {
        /// <summary>
        /// The `paquet` folder next to the executable; the tests need it to exist with
        /// `MANIFESTE.json` and `app/index.html`.
        /// </summary>
        internal static readonly string DossierPaquet = Path.Combine(Path.GetDirectoryName(Moteur.CheminExe), "paquet");

        [Fact]
        public void LireLesOptions()
        {
            string erreur;
            // Option names are matched regardless of case, quotes around a value are removed, and
            // the value keeps its own case.
            Options o = Options.Lire(new[] { "/DOSSIER=\"C:\\Mes Apps\\Z\"", "/Journal=D:\\Log.TXT", "/silencieux", "/Sans-Raccourcis",
                "/sans-registre", "/desinstaller", "/supprimer-donnees", "/depuis-temp" }, out erreur);
            Assert.Null(erreur);
            Assert.Equal("C:\\Mes Apps\\Z", o.Dossier);
            Assert.Equal("D:\\Log.TXT", o.Journal);
            Assert.True(o.Silencieux && o.SansRaccourcis && o.SansRegistre && o.Desinstaller && o.SupprimerDonnees && o.DepuisTemp);
            // An unknown argument makes `Lire` return null and fill `erreur` with the argument
            // named.
            Assert.Null(Options.Lire(new[] { "/silencieux", "/vite" }, out erreur));
            Assert.Equal("Argument inconnu : /vite", erreur);
        }

        [Fact]
        public void LireLeManifesteAvecBom()
        {
            // Turns every 64-digit hex string into upper case and prepends a UTF-8 BOM. Lire must
            // skip the BOM and give back lower-case hashes to match `Empreinte`.
            string texte = Regex.Replace(File.ReadAllText(Path.Combine(DossierPaquet, "MANIFESTE.json")), "[0-9a-f]{64}", x => x.Value.ToUpperInvariant());
            Manifeste m = Manifeste.Lire(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(texte)).ToArray());
            // File entries must come back in manifest order.
            Assert.Equal(new[] { "Zaldadex.exe", "serveur_agents.py", "app/index.html" }, m.Fichiers.Select(f => f.Chemin));
            Assert.Equal(Empreinte(File.ReadAllBytes(Path.Combine(DossierPaquet, "app", "index.html"))), m.Fichiers[2].Sha256);
            Assert.Equal(new[] { "nacl" }, m.ModulesRequis);
        }

        [Fact]
        public void RefuserUnAutreProduitOuUnPaquetVide()
        {
            // A manifest for another product is refused even with a valid file list.
            Assert.Throws<Refus>(() => Manifeste.Lire(Encoding.UTF8.GetBytes(
                "{\"produit\":\"Autre\",\"fichiers\":[{\"chemin\":\"a\",\"taille\":1,\"sha256\":\"b\"}]}")));
            Assert.Throws<Refus>(() => Manifeste.Lire(Encoding.UTF8.GetBytes("{\"produit\":\"Zaldadex\",\"fichiers\":[]}")));
        }

        [Fact]
        public void OuvrirLePaquetACoteDeLExe()
        {
            using (Paquet p = Paquet.Ouvrir())
            {
                foreach (Fichier f in p.Manifeste.Fichiers)
                    using (Stream s = p.Lire(f.Chemin))
                    using (var tampon = new MemoryStream())
                    {
                        s.CopyTo(tampon);
                        // Each file read from the package must match the size and hash in its
                        // manifest entry.
                        Assert.Equal(f.Taille, tampon.Length);
                        Assert.Equal(f.Sha256, Empreinte(tampon.ToArray()));
                    }
                // Reading a path that is not in the package throws `Refus`.
                Assert.Throws<Refus>(() => p.Lire("app/absent.html"));
            }
        }

        private static string Empreinte(byte[] octets)
        {
            // Returns the hash as lower-case hex without dashes, the form the manifest uses.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(octets)).Replace("-", "").ToLowerInvariant();
        }
    }
}
