/*
 * Builds the list of prerequisite results for an install: a WebView2 runtime version read from the
 * registry, a Python 3.11+ interpreter with its required modules, and two command-line tools
 * looked up on PATH. Verifier runs the checks in a fixed order and concatenates their Prerequis
 * values. The lookups share DansLePath, which walks PATH lazily, and Executer, which runs a child
 * process under a timeout and returns its trimmed output. Registry, file and process errors in
 * these lookups are caught and become an absent result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Zaldadex.Installeur
{
    /// <summary>Vérifie les prérequis juste avant de lancer Zaldadex.</summary>
    internal static class Controle
    {
        /// <summary>
        /// Result order is WebView2, Python, the required tool, then the optional one. The Python
        /// check adds one entry, or two when a valid interpreter is found and the manifest lists
        /// modules.
        /// </summary>
        public static List<Prerequis> Verifier(Manifeste m, string dossierInstalle)
        {
            var liste = new List<Prerequis>();
            liste.Add(WebView2());
            liste.AddRange(PythonEtModules(m, dossierInstalle));
            liste.Add(ClaudeCode());
            liste.Add(Codex());
            return liste;
        }

        /// <summary>WebView2 sert à l'interface.</summary>
        private static Prerequis WebView2()
        {
            string version = null;
            foreach (RegistryKey racine in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string cle in new[] {
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" })
                {
                    try
                    {
                        using (RegistryKey k = racine.OpenSubKey(cle))
                        {
                            string v = k == null ? null : k.GetValue("pv") as string;
                            if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") version = v;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return new Prerequis
            {
                Nom = "Microsoft Edge WebView2 Runtime",
                Present = version != null,
                Detail = version != null ? "version " + version : "absent : la fenêtre de Zaldadex ne peut pas s'afficher",
                Marche = "installe « WebView2 Runtime Evergreen » depuis le site de Microsoft "
                       + "(developer.microsoft.com/microsoft-edge/webview2)."
            };
        }

        /// <summary>Chemins exécutables trouvés dans le PATH de l'utilisateur.</summary>
        private static IEnumerable<string> DansLePath(params string[] noms)
        {
            // PATH is split on ';' only. Each entry is trimmed of spaces and surrounding quotes
            // and has %VARIABLES% expanded. Results are yielded lazily in PATH order, and within
            // one folder in the order of noms, so a caller that stops at the first result gets the
            // earliest folder.
            string chemin = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string dossier in chemin.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(dossier)) continue;
                foreach (string nom in noms)
                {
                    string candidat = null;
                    try
                    {
                        string essai = Path.Combine(Environment.ExpandEnvironmentVariables(
                            dossier.Trim().Trim('"')), nom);
                        if (File.Exists(essai)) candidat = essai;
                    }
                    catch (Exception) { candidat = null; }
                    // The yield sits outside the try because C# forbids yield return inside a try
                    // block that has a catch clause.
                    if (candidat != null) yield return candidat;
                }
            }
        }

        private static string Executer(string exe, string arguments, out int code)
        {
            // code stays -1 when the process cannot start, times out or throws, so callers that
            // read only code treat all of these as failure.
            code = -1;
            try
            {
                var infos = new ProcessStartInfo(exe, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (Process pr = Process.Start(infos))
                {
                    // Starting the read before waiting keeps a child that writes a lot from
                    // blocking on a full output pipe while this thread waits for it to exit.
                    var flux = pr.StandardOutput.ReadToEndAsync();
                    // After 10 s the child is killed and null is returned. After a normal exit,
                    // output not complete within 2 more seconds also gives null, though code is
                    // already set.
                    if (!pr.WaitForExit(10000))
                    {
                        try { pr.Kill(); } catch (Exception) { }
                        return null;
                    }
                    code = pr.ExitCode;
                    return flux.Wait(2000) ? flux.Result.Trim() : null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Python 3.11 au moins et modules imports à l'exécution.
        /// On ignore le stub « App execution alias » de Microsoft Store
        /// (WindowsApps) : il ouvre le magasin au lieu d'exécuter Python.
        /// </summary>
        private static List<Prerequis> PythonEtModules(Manifeste m, string dossierInstalle)
        {
            var resultat = new List<Prerequis>();

            // Candidats, du meilleur (interpréteur embarqué) au moins bon.
            var candidats = new List<string[]>();
            if (dossierInstalle != null)
                candidats.Add(new[] {
                    Path.Combine(dossierInstalle, "runtime", "python.exe"),
                    "", "Python embarqué" });
            foreach (string py in DansLePath("py.exe"))
                candidats.Add(new[] { py, "-3 ", "py.exe" });
            foreach (string py in DansLePath("python.exe"))
                candidats.Add(new[] { py, "", "python.exe" });

            string[] valide = null;     // {chemin, argsPrefixe, description}
            string version = null;
            string trop = null;
            foreach (string[] c in candidats)
            {
                if (!File.Exists(c[0])) continue;
                if (c[0].IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int code;
                string sortie = Executer(c[0],
                    c[1] + "-c \"import sys;print(sys.version_info[0],sys.version_info[1])\"",
                    out code);
                // The probe prints major and minor separated by a space. "3 12" is accepted as
                // 3.12, while "3 9" stores "3.9" in trop and the search goes on. Any other output
                // or a nonzero exit skips the candidate.
                if (sortie == null || code != 0) continue;
                string[] parties = sortie.Split(' ');
                int maj, min;
                if (parties.Length != 2 || !int.TryParse(parties[0], out maj)
                    || !int.TryParse(parties[1], out min))
                    continue;
                if (maj == 3 && min >= 11) { valide = c; version = maj + "." + min; break; }
                trop = maj + "." + min;
            }

            // The manifest path is compared case-insensitively, written with a forward slash.
            bool embarqueLivre = false;
            foreach (Fichier f in m.Fichiers)
                if (f.Chemin.Equals("runtime/python.exe", StringComparison.OrdinalIgnoreCase))
                    embarqueLivre = true;

            if (valide == null && embarqueLivre && dossierInstalle == null)
            {
                // Avant l'installation, l'absence de Python sur le poste n'est pas
                // bloquante : l'embarqué livré en fournit un.
                resultat.Add(new Prerequis
                {
                    Nom = "Python 3.11 ou plus récent",
                    Present = true,
                    Detail = "livré avec Zaldadex (Python embarqué)"
                });
                return resultat;
            }
            resultat.Add(new Prerequis
            {
                Nom = "Python 3.11 ou plus récent",
                Present = valide != null,
                Detail = valide != null ? "version " + version + " (" + valide[0] + ")"
                       : (trop != null ? "seul Python " + trop + " a été trouvé, trop ancien" : "introuvable"),
                Marche = "installe Python 3.11 ou plus récent depuis python.org en cochant "
                       + "« Add python.exe to PATH », ou indique son chemin dans app\\zaldadex.json."
            });
            // Module checks need a working interpreter, so with none found, or no modules listed,
            // only the Python entry is returned.
            if (valide == null || m.ModulesRequis.Count == 0) return resultat;

            var manquantsListe = new List<string>();
            foreach (string mod in m.ModulesRequis)
            {
                // A null name, or one that is not a dotted identifier such as a.b_c, is reported
                // missing without running anything. Only identifier text reaches the quoted -c
                // command.
                if (!Regex.IsMatch(mod ?? "", @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$"))
                {
                    manquantsListe.Add(mod);
                    continue;
                }
                int code;
                // The output is ignored. A failed import gives a nonzero code, and a timeout or
                // launch failure leaves -1; both count as missing.
                Executer(valide[0], valide[1] + "-c \"import " + mod + "\"", out code);
                if (code != 0) manquantsListe.Add(mod);
            }
            var paquets = new List<string>();
            foreach (string mod in manquantsListe)
                paquets.Add(mod == "nacl" ? "pynacl" : mod == "argon2" ? "argon2-cffi" : mod);

            resultat.Add(new Prerequis
            {
                Nom = "Modules Python (" + string.Join(", ", m.ModulesRequis) + ")",
                Present = manquantsListe.Count == 0,
                Detail = manquantsListe.Count == 0 ? "tous présents" : "manquant(s) : " + string.Join(", ", manquantsListe),
                Marche = "dans une invite de commandes, tape : \"" + valide[0] + "\" " + valide[1]
                       + "-m pip install " + string.Join(" ", paquets.ToArray())
            });
            return resultat;
        }

        private static Prerequis ClaudeCode()
        {
            string chemin = null;
            // The first PATH match of either name is taken. Without one, a fixed location under
            // the user profile is tried.
            foreach (string e in DansLePath("claude.exe", "claude.cmd"))
            {
                chemin = e; break;
            }
            if (chemin == null)
            {
                string emplacement = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local\\bin\\claude.exe");
                if (File.Exists(emplacement)) chemin = emplacement;
            }
            return new Prerequis
            {
                Nom = "Claude Code",
                Present = chemin != null,
                Detail = chemin ?? "claude.exe introuvable : les agents ne pourront pas travailler",
                Marche = "installe Claude Code (guide officiel : docs.claude.com, rubrique Claude Code), "
                       + "puis lance « claude » une fois dans un terminal pour te connecter."
            };
        }

        private static Prerequis Codex()
        {
            string chemin = null;
            // Same PATH lookup, with no fallback location. Facultatif marks the entry optional.
            foreach (string e in DansLePath("codex.exe", "codex.cmd"))
            {
                chemin = e; break;
            }
            return new Prerequis
            {
                Nom = "Codex (facultatif)",
                Present = chemin != null,
                Facultatif = true,
                Detail = chemin ?? "non installé : Zaldadex fonctionne sans, le second moteur restera simplement indisponible",
                Marche = "pour l'activer plus tard, installe l'outil Codex d'OpenAI et relance Zaldadex."
            };
        }
    }
}
