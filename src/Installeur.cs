/*
 * Installs and uninstalls a per-user Windows application from a package that is either a
 * "paquet.zip" resource embedded in the running exe or a "paquet" folder beside it. Options turns
 * command-line switches into settings, Paquet opens the package source, and Manifeste parses
 * MANIFESTE.json into the list of files with their sizes and SHA-256 hashes. Moteur.Installer
 * settles the target folder, copies and hashes each listed file, removes files that only a
 * previous manifest listed, writes the new manifest, copies the running exe in as the uninstaller,
 * then adds shortcuts and an HKCU uninstall key. Moteur.Desinstaller reads the installed manifest
 * back, stops matching processes and deletes only what that manifest lists plus a few known
 * extras. Errors meant for the user are raised as Refus, and progress lines go through Noter into
 * the shared Moteur.Journal list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Zaldadex.Installeur
{
    // ----- options données sur la ligne de commande -----
    internal class Options
    {
        /// <summary>
        /// Target folder. Null means the default: Installer uses DossierParDefaut, and Desinstaller
        /// tries the registered location first. Both methods overwrite it with the resolved full
        /// path.
        /// </summary>
        public string Dossier;
        /// <summary>
        /// All false unless their switch is present. SansRaccourcis and SansRegistre apply to both
        /// installation and removal.
        /// </summary>
        public bool Silencieux, SansRaccourcis, SansRegistre, Desinstaller, SupprimerDonnees, DepuisTemp;
        /// <summary>
        /// Both start true and Lire never changes them. SansRaccourcis overrides both, because they
        /// are only read inside its negative branch.
        /// </summary>
        public bool RaccourciBureau = true, RaccourciMenu = true;
        /// <summary>
        /// Path given with /journal=, quotes trimmed, case kept.
        /// </summary>
        public string Journal;

        /// <summary>
        /// Each argument is trimmed and matched in lower case, but the value of a /dossier= or
        /// /journal= switch is cut from the untrimmed-case text, so "/Dossier=\"D:\\Apps\"" yields
        /// D:\Apps. The first unrecognised argument, including an empty one, stops parsing and
        /// returns null with the message in erreur. No arguments at all gives the defaults. A
        /// repeated switch simply sets its field again, and the last value wins.
        /// </summary>
        public static Options Lire(string[] args, out string erreur)
        {
            erreur = null;
            Options o = new Options();
            foreach (string brut in args)
            {
                string a = brut.Trim();
                string bas = a.ToLowerInvariant();
                // 9 is the length of both "/dossier=" and "/journal=".
                if (bas.StartsWith("/dossier=")) o.Dossier = a.Substring(9).Trim('"');
                else if (bas.StartsWith("/journal=")) o.Journal = a.Substring(9).Trim('"');
                else if (bas == "/silencieux") o.Silencieux = true;
                else if (bas == "/sans-raccourcis") o.SansRaccourcis = true;
                else if (bas == "/sans-registre") o.SansRegistre = true;
                else if (bas == "/desinstaller") o.Desinstaller = true;
                else if (bas == "/supprimer-donnees") o.SupprimerDonnees = true;
                else if (bas == "/depuis-temp") o.DepuisTemp = true;
                else { erreur = "Argument inconnu : " + a; return null; }
            }
            return o;
        }
    }

    // ----- refus propres : toujours un message clair, jamais rien d'abîmé -----
    internal class Refus : Exception { public Refus(string message) : base(message) { } }

    /// <summary>
    /// One manifest entry: a package-relative path with forward slashes, the expected byte count,
    /// and the lowercase hex SHA-256 that Installer compares after copying.
    /// </summary>
    internal class Fichier
    {
        public string Chemin;
        public long Taille;
        public string Sha256;
    }

    /// <summary>
    /// Parsed MANIFESTE.json. Installer reads it from the package and again from an existing
    /// install, and Desinstaller reads it from the install folder.
    /// </summary>
    internal class Manifeste
    {
        public string Produit, Version, Executable;
        public bool Diffusable;
        public List<Fichier> Fichiers = new List<Fichier>();
        public List<string> ModulesRequis = new List<string>();
        /// <summary>
        /// Stays 0 when "taille_totale" is absent. It feeds the free-space check and the registry
        /// EstimatedSize.
        /// </summary>
        public long TailleTotale;
        public byte[] Brut;                       // les octets exacts du manifeste, recopiés verbatim à l'installation

        /// <summary>
        /// Decodes UTF-8, strips a leading BOM character, and deserializes into nested
        /// dictionaries. Missing string keys become "" through Texte. Non-object entries in
        /// "fichiers" are skipped, while an object without "taille" makes the indexer throw.
        /// Product and emptiness are checked only after everything is read, so both the package
        /// manifest and an installed one must name Zaldadex and list at least one file.
        /// </summary>
        public static Manifeste Lire(byte[] brut)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> d = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(brut).TrimStart('\uFEFF'));
            Manifeste m = new Manifeste { Brut = brut };
            m.Produit = Texte(d, "produit");
            m.Version = Texte(d, "version");
            m.Executable = Texte(d, "executable");
            object v;
            // Only a real JSON true counts. A string "true" or a number leaves it false.
            m.Diffusable = d.TryGetValue("diffusable", out v) && v is bool && (bool)v;
            // Convert.ToInt64 accepts whichever integer or decimal type the serializer produced
            // for the number.
            if (d.TryGetValue("taille_totale", out v) && v != null) m.TailleTotale = Convert.ToInt64(v);
            if (d.TryGetValue("fichiers", out v) && v is System.Collections.IEnumerable)
                foreach (object entree in (System.Collections.IEnumerable)v)
                {
                    Dictionary<string, object> f = entree as Dictionary<string, object>;
                    if (f == null) continue;
                    // The hash is lowercased so that it compares equal to Hex output, which is
                    // always lowercase.
                    m.Fichiers.Add(new Fichier { Chemin = Texte(f, "chemin"), Taille = Convert.ToInt64(f["taille"]), Sha256 = Texte(f, "sha256").ToLowerInvariant() });
                }
            object requis;
            // Only the keys of dependances_python.requis are read, and key names beginning with
            // "?" are left out.
            if (d.TryGetValue("dependances_python", out v) && v is Dictionary<string, object>
                && ((Dictionary<string, object>)v).TryGetValue("requis", out requis) && requis is Dictionary<string, object>)
                foreach (string module in ((Dictionary<string, object>)requis).Keys)
                    if (!module.StartsWith("?")) m.ModulesRequis.Add(module);
            if (m.Produit != "Zaldadex") throw new Refus("Ce paquet n'est pas un paquet Zaldadex.");
            if (m.Fichiers.Count == 0) throw new Refus("Le paquet Zaldadex est vide.");
            return m;
        }

        /// <summary>
        /// Returns "" for a missing key or a JSON null, so callers never get null from it.
        /// </summary>
        private static string Texte(Dictionary<string, object> d, string cle)
        {
            object v;
            return d.TryGetValue(cle, out v) && v != null ? v.ToString() : "";
        }
    }

    // ----- l'installeur se suffit : le paquet est soit embarqué dans l'exe, soit un dossier "paquet" à côté -----
    internal class Paquet : IDisposable
    {
        /// <summary>
        /// Set only for an embedded package. Lire uses it to choose between the zip and the folder.
        /// </summary>
        private ZipArchive zip;
        /// <summary>
        /// Zip entries keyed with forward slashes and compared case-insensitively, so manifest
        /// paths match entries stored with either separator.
        /// </summary>
        private Dictionary<string, ZipArchiveEntry> entrees;
        /// <summary>
        /// Set only in folder mode.
        /// </summary>
        private string dossier;
        public Manifeste Manifeste;
        public string Origine;

        /// <summary>
        /// Prefers the embedded resource and falls back to the "paquet" folder next to the exe. In
        /// folder mode it requires MANIFESTE.json to be present before accepting the folder. The
        /// manifest is then read through Lire, so both sources follow the same lookup rules.
        /// </summary>
        public static Paquet Ouvrir()
        {
            Paquet p = new Paquet();
            Stream embarque = Assembly.GetExecutingAssembly().GetManifestResourceStream("paquet.zip");
            if (embarque != null)
            {
                p.zip = new ZipArchive(embarque, ZipArchiveMode.Read);
                p.entrees = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                // If two entries normalise to the same name, the later one replaces the earlier.
                foreach (ZipArchiveEntry e in p.zip.Entries) p.entrees[e.FullName.Replace('\\', '/')] = e;
                p.Origine = "paquet embarqué";
            }
            else
            {
                string dossierPaquet = Path.Combine(Path.GetDirectoryName(Moteur.CheminExe), "paquet");
                if (!File.Exists(Path.Combine(dossierPaquet, "MANIFESTE.json")))
                    throw new Refus("Le paquet Zaldadex est introuvable : ni embarqué dans l'installeur, ni dans un dossier « paquet » à côté de lui.");
                p.dossier = dossierPaquet;
                p.Origine = "dossier " + dossierPaquet;
            }
            // The manifest stream is buffered into memory so that Manifeste keeps the exact bytes
            // and Installer can write them back unchanged.
            using (Stream man = p.Lire("MANIFESTE.json"))
            using (MemoryStream tampon = new MemoryStream())
            {
                man.CopyTo(tampon);
                p.Manifeste = Manifeste.Lire(tampon.ToArray());
            }
            return p;
        }

        /// <summary>
        /// Returns a new stream that the caller must dispose. A path missing from either source
        /// raises Refus rather than a file-system exception. In folder mode, forward slashes become
        /// backslashes before the path is combined with the folder.
        /// </summary>
        public Stream Lire(string chemin)
        {
            if (zip != null)
            {
                ZipArchiveEntry e;
                if (!entrees.TryGetValue(chemin, out e)) throw new Refus("Fichier absent du paquet : " + chemin);
                return e.Open();
            }
            string fichier = Path.Combine(dossier, chemin.Replace('/', '\\'));
            if (!File.Exists(fichier)) throw new Refus("Fichier absent du paquet : " + chemin);
            return File.OpenRead(fichier);
        }

        /// <summary>
        /// Disposing the archive also closes the resource stream it was opened on. Folder mode
        /// holds nothing open.
        /// </summary>
        public void Dispose() { if (zip != null) zip.Dispose(); }
    }

    /// <summary>
    /// Shared paths, checks and the two operations. Noter is the only writer to Journal, and it
    /// locks the list.
    /// </summary>
    internal static class Moteur
    {
        public const string Produit = "Zaldadex";
        public const string CleDesinstallation = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zaldadex";
        public const string NomDesinstalleur = "Desinstaller.exe";
        public static readonly List<string> Journal = new List<string>();

        /// <summary>
        /// Location of the running assembly. It is used to find the "paquet" folder, to copy the
        /// exe as the uninstaller, and to tell whether the uninstaller is deleting itself.
        /// </summary>
        public static string CheminExe { get { return Assembly.GetExecutingAssembly().Location; } }

        public static void Noter(string ligne)
        {
            lock (Journal) Journal.Add(ligne);
        }

        // ----- l'emplacement par défaut : propre à chaque compte, sans rien demander -----
        private static string DossierLocal
        {
            get
            {
                // The LOCALAPPDATA environment variable wins when set, and the shell folder path
                // is the fallback.
                string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                return !string.IsNullOrWhiteSpace(local) ? local
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
        }
        /// <summary>
        /// Gives %LOCALAPPDATA%\Programs\Zaldadex. The data folder in the next line lies outside
        /// it, at %LOCALAPPDATA%\Zaldadex\data, so removing the install folder cannot reach the
        /// data.
        /// </summary>
        public static string DossierParDefaut { get { return Path.Combine(DossierLocal, "Programs", Produit); } }
        public static string DossierDonnees { get { return Path.Combine(DossierLocal, Produit, "data"); } }
        public static string RaccourciBureau { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Produit + ".lnk"); } }
        public static string RaccourciMenu { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Produit + ".lnk"); } }

        // dossier d'une installation déjà faite par cet installeur, sinon null
        public static string DossierInscrit
        {
            get
            {
                try
                {
                    // Reads InstallLocation from the HKCU key that Inscrire writes. An empty
                    // value, a missing key or any registry error gives null, which lets callers
                    // chain it with ??.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CleDesinstallation))
                    {
                        string d = k == null ? null : k.GetValue("InstallLocation") as string;
                        return string.IsNullOrWhiteSpace(d) ? null : d.TrimEnd('\\');
                    }
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing backslashes before a
        /// case-insensitive compare, so "C:\App\" equals "c:\app". A null, empty or invalid path is
        /// never equal to anything.
        /// </summary>
        public static bool MemeDossier(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Strict descendant test. The added backslash stops "C:\App2\x" from counting as inside
        /// "C:\App", and a folder does not count as inside itself.
        /// </summary>
        private static bool Sous(string chemin, string dossier)
        {
            return chemin.StartsWith(dossier.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // le manifeste d'une installation déjà en place, null sinon
        public static Manifeste ManifesteInstalle(string dossier)
        {
            // Any read or parse failure, including the Refus thrown for a foreign product or an
            // empty list, yields null. A MANIFESTE.json from another product therefore counts as
            // no install.
            try
            {
                string man = Path.Combine(dossier, "MANIFESTE.json");
                return File.Exists(man) ? Manifeste.Lire(File.ReadAllBytes(man)) : null;
            }
            catch (Exception) { return null; }
        }

        // ----- le dossier réellement visé : on n'écrit jamais à la racine d'un disque ni dans Windows -----
        public static string Normaliser(string choisi)
        {
            // Resolves the requested folder and refuses network paths and the Windows folder. A
            // bare drive root, or a non-empty folder without a parsable manifest, is redirected
            // into a Zaldadex subfolder. An existing install folder is accepted as is, which is
            // what makes updates land in place.
            if (string.IsNullOrWhiteSpace(choisi)) throw new Refus("Aucun dossier choisi.");
            string dossier;
            // Relative input is resolved against the current directory. Quotes and the trailing
            // backslash are removed, so "D:\" becomes "D:".
            try { dossier = Path.GetFullPath(choisi.Trim().Trim('"')).TrimEnd('\\'); }
            catch (Exception) { throw new Refus("Ce chemin n'est pas valide : " + choisi); }
            // After GetFullPath, a UNC path is the only form that starts with two backslashes.
            if (dossier.StartsWith(@"\\")) throw new Refus("Choisis un dossier sur un disque de ce PC, pas sur le réseau.");
            // un chemin de disque nu (C:) ou un dossier existant déjà rempli par autre chose
            // reçoit un sous-dossier Zaldadex au lieu d'étaler l'application à même le dossier
            bool racineDisque = dossier.Length <= 2;                      // "C:"
            // A folder holding a MANIFESTE.json that parses is an earlier install and is accepted
            // as is; any other non-empty folder gets a Zaldadex subfolder instead.
            bool dejaRempli = !racineDisque && Directory.Exists(dossier)
                && Directory.GetFileSystemEntries(dossier).Length > 0
                && ManifesteInstalle(dossier) == null;
            // Example: "D:\" arrives as "D:" and becomes "D:\Zaldadex". A folder D:\Tools that
            // holds other files becomes D:\Tools\Zaldadex.
            if (racineDisque || dejaRempli) dossier = Path.Combine(dossier + "\\", Produit);
            // Refuses both the Windows folder itself and anything under it. The check runs after
            // redirection, so the final path is the one tested.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            if (MemeDossier(dossier, windows) || Sous(dossier, windows))
                throw new Refus("Le dossier de Windows est interdit : choisis un autre dossier.");
            // The same test repeated on the final path refuses a Zaldadex subfolder that itself
            // already holds foreign content.
            if (Directory.Exists(dossier) && Directory.GetFileSystemEntries(dossier).Length > 0 && ManifesteInstalle(dossier) == null)
                throw new Refus("Le dossier " + dossier + " contient déjà autre chose : choisis un autre dossier.");
            return dossier;
        }

        // un chemin du manifeste n'a pas le droit de sortir du dossier d'installation
        private static string Cible(string dossier, string chemin)
        {
            // Refuses empty paths, any "..", drive letters or streams (colons) and rooted paths.
            // It then confirms the resolved path is strictly inside the folder. Example:
            // "app/main.py" gives <folder>\app\main.py, while "." resolves to the folder itself
            // and is refused by Sous.
            if (string.IsNullOrEmpty(chemin) || chemin.Contains("..") || chemin.Contains(":") || chemin.StartsWith("/") || chemin.StartsWith("\\"))
                throw new Refus("Chemin refusé dans le manifeste : " + chemin);
            string absolu = Path.GetFullPath(Path.Combine(dossier, chemin.Replace('/', '\\')));
            if (!Sous(absolu, dossier)) throw new Refus("Chemin refusé dans le manifeste : " + chemin);
            return absolu;
        }

        /// <summary>
        /// Only processes named Zaldadex whose main module lies under the folder are returned. A
        /// copy running from somewhere else is ignored.
        /// </summary>
        public static List<Process> ZaldadexOuverts(string dossier)
        {
            List<Process> trouves = new List<Process>();
            foreach (Process p in Process.GetProcessesByName(Produit))
            {
                try { if (Sous(p.MainModule.FileName, dossier)) trouves.Add(p); }
                catch (Exception) { }          // processus d'un autre niveau de droits : sans effet sur l'installation
            }
            return trouves;
        }

        // ============================= installation =============================
        public static Manifeste Installer(Options o, Action<int, int, string> progres)
        {
            // Steps run in a fixed order: resolve the folder, refuse if the app is running, open
            // the package, then copy and verify. Old files are cleaned up, and only then are the
            // manifest, uninstaller, shortcuts and registry key written.
            string dossier = Normaliser(o.Dossier ?? DossierParDefaut);
            // The resolved path is written back so the caller sees where the files actually went.
            o.Dossier = dossier;
            if (ZaldadexOuverts(dossier).Count > 0)
                throw new Refus("Zaldadex est ouvert. Ferme sa fenêtre, puis relance l'installation.");
            using (Paquet paquet = Paquet.Ouvrir())
            {
                Manifeste m = paquet.Manifeste;
                Noter("paquet=" + paquet.Origine + " version=" + m.Version + " fichiers=" + m.Fichiers.Count + " diffusable=" + m.Diffusable);
                Manifeste ancien = ManifesteInstalle(dossier);
                try { Directory.CreateDirectory(dossier); }
                catch (UnauthorizedAccessException) { throw new Refus("Windows refuse d'écrire dans " + dossier + ". Choisis un autre dossier."); }
                // The space check runs after the folder is created, so it can ask for the folder's
                // drive root.
                DriveInfo disque = new DriveInfo(Path.GetPathRoot(dossier));
                // Requires the package size plus 50 MiB. Example: with TailleTotale = 200 MiB, 250
                // MiB must be free, and the message says "250 Mo". The check is skipped when the
                // drive reports not ready.
                if (disque.IsReady && disque.AvailableFreeSpace < m.TailleTotale + 50L * 1024 * 1024)
                    throw new Refus("Il n'y a pas assez de place sur le disque " + disque.Name + " (" + (m.TailleTotale / 1048576 + 50) + " Mo nécessaires).");

                // Full target paths of the new files, compared case-insensitively. The cleanup
                // below uses them to spare every file this package just wrote.
                HashSet<string> attendus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int copies = 0;
                foreach (Fichier f in m.Fichiers)
                {
                    // A refused manifest path raises Refus here and stops the installation at this
                    // file.
                    string cible = Cible(dossier, f.Chemin);
                    attendus.Add(cible);
                    Directory.CreateDirectory(Path.GetDirectoryName(cible));
                    long taille = 0;
                    string empreinte;
                    try
                    {
                        // copie et empreinte en un seul passage
                        using (Stream entree = paquet.Lire(f.Chemin))
                        using (FileStream sortie = new FileStream(cible, FileMode.Create, FileAccess.Write, FileShare.None))
                        using (SHA256 sha = SHA256.Create())
                        {
                            // Each 64 KiB chunk is written and fed to the hash before the next
                            // read, so the file is read once.
                            byte[] tampon = new byte[64 * 1024];
                            int lu;
                            while ((lu = entree.Read(tampon, 0, tampon.Length)) > 0)
                            {
                                sortie.Write(tampon, 0, lu);
                                sha.TransformBlock(tampon, 0, lu, null, 0);
                                taille += lu;
                            }
                            // A zero-length final block only completes the hash. Every data byte
                            // has already gone through TransformBlock.
                            sha.TransformFinalBlock(tampon, 0, 0);
                            empreinte = Hex(sha.Hash);
                        }
                    }
                    catch (IOException ex) { throw new Refus("Impossible d'écrire " + f.Chemin + " : " + ex.Message); }
                    catch (UnauthorizedAccessException) { throw new Refus("Windows refuse d'écrire " + f.Chemin + " (fichier ouvert ou protégé)."); }
                    // Verification runs on the bytes actually read from the package. Any size or
                    // hash difference stops the installation with a message to fetch the installer
                    // again.
                    if (taille != f.Taille || empreinte != f.Sha256)
                        throw new Refus("Le fichier " + f.Chemin + " ne correspond pas au manifeste : l'installeur est abîmé, récupère-le à nouveau.");
                    copies++;
                    // Reports (files done, total files, current path) after each verified file.
                    if (progres != null) progres(copies, m.Fichiers.Count, f.Chemin);
                }
                Noter("copies=" + copies + " verifies=" + copies);

                // les fichiers d'une version antérieure qui ne sont plus dans ce paquet quittent le dossier
                // (les données d'utilisation ne sont jamais dans le paquet : elles ne sont jamais touchées)
                int retires = 0;
                // Only an earlier manifest's own entries are candidates. Files it never listed,
                // such as user data, are not examined.
                if (ancien != null)
                    foreach (Fichier f in ancien.Fichiers)
                    {
                        string cible;
                        try { cible = Cible(dossier, f.Chemin); }
                        catch (Refus) { continue; }                // chemin refusé : jamais touché
                        // Example: if the old manifest listed app/ancien.py and the new one does
                        // not, that file is deleted. A file listed in both sets is kept.
                        if (!attendus.Contains(cible) && File.Exists(cible))
                        {
                            try { File.Delete(cible); retires++; }
                            catch (Exception) { }                 // verrouillé : il reste, sans empêcher l'installation
                        }
                    }
                // Passing false removes subfolders left empty by the cleanup but keeps the install
                // folder itself.
                if (ancien != null) { Noter("mise_a_jour_depuis=" + ancien.Version + " obsoletes_retires=" + retires); SupprimerDossiersVides(dossier, false); }
                // The new manifest is written only after every file has been verified, and it
                // becomes what a later update or uninstall reads.
                File.WriteAllBytes(Path.Combine(dossier, "MANIFESTE.json"), m.Brut);

                // le désinstalleur : le même exe, recopié dans le dossier
                string desinstalleur = Path.Combine(dossier, NomDesinstalleur);
                // Skips the copy only when the running exe already is <folder>\Desinstaller.exe,
                // since it cannot copy itself onto itself. Otherwise any existing uninstaller is
                // overwritten.
                if (!MemeDossier(Path.GetDirectoryName(CheminExe), dossier) || !string.Equals(Path.GetFileName(CheminExe), NomDesinstalleur, StringComparison.OrdinalIgnoreCase))
                    File.Copy(CheminExe, desinstalleur, true);

                // The launch path goes through the same containment rules as the package files, so
                // an empty or outside "executable" raises Refus here.
                string exe = Cible(dossier, m.Executable);
                if (!o.SansRaccourcis)
                {
                    if (o.RaccourciBureau) CreerRaccourci(RaccourciBureau, exe);
                    if (o.RaccourciMenu) CreerRaccourci(RaccourciMenu, exe);
                    Noter("raccourcis=bureau:" + o.RaccourciBureau + ",menu:" + o.RaccourciMenu);
                }
                else Noter("raccourcis=non (demandé)");

                // Registration happens after everything else, so the uninstall entry appears only
                // once the folder is complete.
                if (!o.SansRegistre) { Inscrire(dossier, exe, desinstalleur, m); Noter("registre=inscrit"); }
                else Noter("registre=non (demandé)");

                Noter("dossier=" + dossier);
                return m;
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte. A 32-byte SHA-256 gives 64 characters, matching the
        /// lowercased manifest value.
        /// </summary>
        private static string Hex(byte[] octets)
        {
            StringBuilder sb = new StringBuilder(octets.Length * 2);
            foreach (byte b in octets) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Writes under HKCU, so no elevation is needed. EstimatedSize is in KiB as a DWORD:
        /// TailleTotale = 10485760 gives 10240. Both uninstall commands quote the uninstaller path
        /// and pass /desinstaller, and the quiet one adds /silencieux.
        /// </summary>
        private static void Inscrire(string dossier, string exe, string desinstalleur, Manifeste m)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CleDesinstallation))
            {
                k.SetValue("DisplayName", Produit);
                k.SetValue("DisplayVersion", m.Version);
                k.SetValue("Publisher", Produit);
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", dossier);
                k.SetValue("UninstallString", "\"" + desinstalleur + "\" /desinstaller");
                k.SetValue("QuietUninstallString", "\"" + desinstalleur + "\" /desinstaller /silencieux");
                k.SetValue("EstimatedSize", (int)(m.TailleTotale / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        // ----- raccourcis : l'objet COM WScript.Shell, pas de dépendance externe -----
        private static object Shell()
        {
            // Late-bound through its ProgID, so every call on the object below goes through
            // reflection.
            return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        }

        /// <summary>
        /// CreateShortcut returns an object for the .lnk path, and only Save writes it.
        /// IconLocation ",0" means the first icon in the exe. Any failure is logged and swallowed,
        /// so a missing shortcut never fails the installation.
        /// </summary>
        private static void CreerRaccourci(string lnk, string exe)
        {
            try
            {
                object shell = Shell();
                object raccourci = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type t = raccourci.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, raccourci, new object[] { exe });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, raccourci, new object[] { Path.GetDirectoryName(exe) });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, raccourci, new object[] { Produit });
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, raccourci, new object[] { exe + ",0" });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, raccourci, null);
            }
            catch (Exception ex) { Noter("raccourci_impossible=" + lnk + " : " + ex.Message); }
        }

        /// <summary>
        /// Opening an existing .lnk with CreateShortcut loads its target. Any failure returns null,
        /// which makes the caller leave the shortcut alone.
        /// </summary>
        private static string CibleRaccourci(string lnk)
        {
            try
            {
                object shell = Shell();
                object raccourci = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return raccourci.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, raccourci, null) as string;
            }
            catch (Exception) { return null; }
        }

        // ============================= désinstallation =============================
        public static void Desinstaller(Options o, Action<int, int, string> progres)
        {
            string dossier;
            // The folder comes from the option, then the registered location, then the default. It
            // does not go through Normaliser, so no Zaldadex subfolder is added here.
            try { dossier = Path.GetFullPath((o.Dossier ?? DossierInscrit ?? DossierParDefaut).Trim('"')).TrimEnd('\\'); }
            catch (Exception) { throw new Refus("Ce chemin n'est pas valide."); }
            o.Dossier = dossier;

            // Without a manifest that parses as Zaldadex, nothing is deleted at all.
            Manifeste m = ManifesteInstalle(dossier);
            if (m == null) throw new Refus("Aucune installation de Zaldadex dans " + dossier + " (MANIFESTE.json absent) : rien n'a été retiré.");

            // Processes are stopped first, so their files are not locked during deletion.
            ArreterProcessus(dossier);

            // 1) EXACTEMENT les fichiers du manifeste, à l'intérieur du dossier uniquement — rien d'autre n'est touché
            int retires = 0, bloques = 0, total = 0;
            // Manifest entries that fail Cible are dropped instead of stopping the removal.
            List<string> a_retirer = new List<string>();
            foreach (Fichier f in m.Fichiers)
            {
                try { a_retirer.Add(Cible(dossier, f.Chemin)); }
                catch (Refus) { }                          // chemin hors dossier : refusé, jamais retiré
            }
            // The manifest and the two zaldadex.json files are added even though no manifest lists
            // them.
            a_retirer.Add(Path.Combine(dossier, "MANIFESTE.json"));
            a_retirer.Add(Path.Combine(dossier, "zaldadex.json"));
            a_retirer.Add(Path.Combine(dossier, "app", "zaldadex.json"));

            string desinstalleur = Path.Combine(dossier, NomDesinstalleur);
            // Clearing attributes first lets read-only files be deleted. Each failure is counted
            // and logged, and the loop continues through the whole list.
            foreach (string f in a_retirer)
            {
                total++;
                if (File.Exists(f))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); retires++; }
                    catch (Exception ex) { bloques++; Noter("non_retire=" + f + " : " + ex.Message); }
                }
                if (progres != null) progres(total, a_retirer.Count, Path.GetFileName(f));
            }

            // 2) les .pyc écrits à l'exécution dans les dossiers __pycache__ — inutiles une fois le code retiré
            if (Directory.Exists(dossier))
                foreach (string cache in Directory.GetDirectories(dossier, "__pycache__", SearchOption.AllDirectories))
                    foreach (string pyc in Directory.GetFiles(cache, "*.pyc"))
                    {
                        // Compiled caches are deleted quietly. A locked .pyc does not count as a
                        // failure.
                        try { File.Delete(pyc); retires++; } catch (Exception) { }
                    }

            // 3) le .exe en cours d'exécution ne peut pas se supprimer lui-même : il s'efface tout seul,
            //    quelques secondes plus tard, après avoir quitté le processus
            // When the running exe is the uninstaller, it is not tried here; the attempt is left
            // to the delayed cmd step.
            bool differe = string.Equals(CheminExe, desinstalleur, StringComparison.OrdinalIgnoreCase);
            // An uninstaller that cannot be deleted now falls back to the delayed deletion.
            if (File.Exists(desinstalleur) && !differe)
                try { File.SetAttributes(desinstalleur, FileAttributes.Normal); File.Delete(desinstalleur); retires++; }
                catch (Exception) { differe = true; }

            // Removes empty folders bottom-up, including the install folder itself. A folder
            // holding foreign files, or the uninstaller awaiting delayed deletion, stays.
            SupprimerDossiersVides(dossier, true);
            // The folder is passed along so the delayed command can remove it once the exe is
            // gone, if it is empty by then.
            if (differe) { EffacerPlusTard(desinstalleur, dossier); Noter("desinstalleur=effacement différé de quelques secondes"); }

            // Counts the files left behind for the log line that follows.
            int restes = Directory.Exists(dossier) ? Directory.GetFiles(dossier, "*", SearchOption.AllDirectories).Length : 0;
            Noter("retires=" + retires + " echecs=" + bloques + " fichiers_inconnus_laisses=" + restes + " dossier_supprime=" + !Directory.Exists(dossier));

            // 4) raccourcis et registre : seulement s'ils visent CE dossier-là
            if (!o.SansRaccourcis)
                foreach (string lnk in new[] { RaccourciBureau, RaccourciMenu })
                    if (File.Exists(lnk))
                    {
                        // A shortcut is deleted only when its target lies inside this folder.
                        // Shortcuts to another install are left in place.
                        string cible = CibleRaccourci(lnk);
                        if (cible != null && Sous(cible, dossier))
                            try { File.Delete(lnk); Noter("raccourci_retire=" + lnk); } catch (Exception) { }
                    }
            // The key is removed only when it is registered for this same folder. The false
            // argument makes a missing key a no-op.
            if (!o.SansRegistre && MemeDossier(DossierInscrit, dossier)) { Registry.CurrentUser.DeleteSubKeyTree(CleDesinstallation, false); Noter("registre=retire"); }

            // 5) les données d'utilisation : gardées par défaut, supprimées seulement si demandé
            if (o.SupprimerDonnees) SupprimerDonnees();
            else Noter("donnees=gardees (" + DossierDonnees + ")");

            // Thrown only after the shortcut, registry and data steps have run, so those are done
            // even when some files resisted.
            if (bloques > 0)
                throw new Refus(bloques + " fichier(s) n'ont pas pu être retirés (encore ouverts ?). Ferme Zaldadex et recommence.");
        }

        // efface un fichier après un court délai, hors du processus qui se termine
        public static void EffacerPlusTard(string fichier, string dossierSiVide)
        {
            try
            {
                // ping -n 4 sends four echoes about a second apart, a pause of roughly three
                // seconds that lets this process exit before del runs. rmdir without /s removes
                // the folder only if it is empty.
                string arguments = "/d /c ping -n 4 127.0.0.1 >nul & del /f /q \"" + fichier + "\"";
                if (dossierSiVide != null) arguments += " & rmdir \"" + dossierSiVide + "\"";
                // cmd starts in the temp folder because a process's current directory cannot be
                // removed, and starting it in the install folder would stop the rmdir.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), arguments)
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
            }
            catch (Exception) { }
        }

        private static void SupprimerDonnees()
        {
            string d = DossierDonnees;
            // Deletes only a path ending in \Zaldadex\data, whatever LOCALAPPDATA resolves to.
            if (!d.EndsWith(@"\" + Produit + @"\data", StringComparison.OrdinalIgnoreCase))
            { Noter("donnees=chemin inattendu, rien supprimé"); return; }
            if (!Directory.Exists(d)) { Noter("donnees=absentes"); return; }
            try
            {
                // Removes the data folder recursively, then its Zaldadex parent only when nothing
                // else is left in it.
                Directory.Delete(d, true);
                string parent = Path.GetDirectoryName(d);
                // The parent Zaldadex folder is removed only when empty; other content beside data
                // is kept.
                if (Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0) Directory.Delete(parent);
                Noter("donnees=supprimees (" + d + ")");
            }
            catch (Exception ex) { Noter("donnees=suppression incomplète : " + ex.Message); }
        }

        // supprime les dossiers devenus vides, de bas en haut ; racine gardée si racineAussi = false
        private static void SupprimerDossiersVides(string dossier, bool racineAussi)
        {
            // Depth-first: children are emptied before their parent is tested. Subfolders are
            // always allowed to go, while the top folder goes only when racineAussi is true.
            if (!Directory.Exists(dossier)) return;
            foreach (string sous in Directory.GetDirectories(dossier)) SupprimerDossiersVides(sous, true);
            if (racineAussi && Directory.GetFileSystemEntries(dossier).Length == 0)
                try { Directory.Delete(dossier); } catch (Exception) { }
        }

        private static void ArreterProcessus(string dossier)
        {
            // Each kill waits up to 4 seconds for the exit. Failures are ignored, since access
            // denial is expected for some processes.
            foreach (Process p in ZaldadexOuverts(dossier))
            {
                try { p.Kill(); p.WaitForExit(4000); Noter("arrete=Zaldadex.exe pid " + p.Id); }
                catch (Exception) { }
            }
            // le serveur local s'il tourne encore depuis ce dossier
            string serveur = Path.Combine(dossier, "serveur_agents.py");
            try
            {
                // Asks WMI for python, pythonw, py and cmd processes. Only those whose command
                // line contains the full path of this folder's serveur_agents.py are killed.
                ManagementObjectSearcher recherche = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='python.exe' OR Name='pythonw.exe' OR Name='py.exe' OR Name='cmd.exe'");
                using (recherche)
                    foreach (ManagementObject proc in recherche.Get())
                    {
                        string ligne = proc["CommandLine"] as string;
                        if (ligne == null || ligne.IndexOf(serveur, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        try
                        {
                            Process p = Process.GetProcessById(Convert.ToInt32(proc["ProcessId"]));
                            p.Kill(); p.WaitForExit(4000); Noter("arrete=serveur pid " + p.Id);
                        }
                        catch (Exception) { }
                    }
            }
            catch (Exception ex) { Noter("recherche_serveur_impossible=" + ex.Message); }
        }
    }

    /// <summary>
    /// One prerequisite check line. ToString pads the status to eight columns and appends " -&gt; "
    /// plus Marche only when the item is absent and Marche is set. Example: a missing mandatory
    /// item prints "MANQUE  Python : absent -&gt; install it".
    /// </summary>
    internal class Prerequis
    {
        public string Nom, Detail, Marche;
        public bool Present, Facultatif;
        public override string ToString()
        {
            return (Present ? "OK      " : Facultatif ? "ABSENT  " : "MANQUE  ") + Nom + " : " + Detail
                + (Present || string.IsNullOrEmpty(Marche) ? "" : " -> " + Marche);
        }
    }

}
