/*
 * Entry point: it parses options, settles whether to install or uninstall, then runs either the
 * silent path, which writes to Moteur.Journal, or a WPF window. An uninstall targeting the folder
 * that holds the running executable is handed to a temporary copy, relaunched with /depuis-temp.
 * After either path, the requested log file is written. Invalid options and refusals in silent
 * mode return 2, and other silent failures return 1.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace Zaldadex.Installeur
{
    internal static class Programme
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string erreur;
            Options opt = Options.Lire(args, out erreur);
            if (opt == null)
            {
                // Parsing failed, so opt is unavailable; the raw arguments are searched for the
                // exact, lowercase switch instead.
                if (Array.IndexOf(args, "/silencieux") < 0)
                    MessageBox.Show(erreur, "Zaldadex",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                return 2;
            }

            // La désinstallation se fait depuis une copie hors du dossier : elle
            // s'efface elle-même.
            string dossierExe = Path.GetDirectoryName(Moteur.CheminExe);
            bool copieDansDossier = string.Equals(
                Path.GetFileName(Moteur.CheminExe), Moteur.NomDesinstalleur,
                StringComparison.OrdinalIgnoreCase);
            // Running under the uninstaller's file name forces uninstall mode and defaults the
            // target to the executable's own folder, unless this process is already the temporary
            // relaunch.
            if (copieDansDossier && !opt.DepuisTemp)
            {
                opt.Desinstaller = true;
                if (opt.Dossier == null) opt.Dossier = dossierExe;
            }

            if (opt.SupprimerDonnees && !opt.Desinstaller)
            {
                if (!opt.Silencieux)
                    MessageBox.Show("/supprimer-donnees ne s'emploie qu'avec /desinstaller.",
                        "Zaldadex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 2;
            }

            // Files in the executable's own folder must be deleted, so the work moves to a copy
            // outside it.
            if (opt.Desinstaller && !opt.DepuisTemp && opt.Dossier != null
                && Moteur.MemeDossier(dossierExe, opt.Dossier))
                return RelancerDepuisTemp(opt, args);

            int code;
            if (opt.Silencieux)
            {
                code = Silencieux(opt);
            }
            else
            {
                var app = new Application();
                var fenetre = new Fenetre(opt);
                app.Run(fenetre);
                code = fenetre.Code;
            }

            EcrireJournal(opt);
            if (opt.DepuisTemp)
                Moteur.EffacerPlusTard(Moteur.CheminExe, null);
            return code;
        }

        private static int RelancerDepuisTemp(Options o, string[] args)
        {
            try
            {
                // An 8-hex-digit random suffix keeps copies from colliding, and File.Copy
                // overwrites if the name already exists.
                string copie = Path.Combine(Path.GetTempPath(),
                    "Zaldadex_desinstallation_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Moteur.CheminExe, copie, true);

                var arguments = new System.Collections.Generic.List<string>();
                bool aDossier = false;
                foreach (string a in args)
                {
                    if (a.ToLowerInvariant().StartsWith("/dossier=")) aDossier = true;
                    // Arguments containing spaces are quoted again, since the original quoting is
                    // lost once the command line is parsed into args; trailing backslashes are
                    // doubled so that they do not escape the closing quote.
                    arguments.Add(a.Contains(" ") ? "\"" + System.Text.RegularExpressions.Regex.Replace(a.Trim('"'), @"\\+$", "$0$0") + "\"" : a);
                }
                // The target folder is forwarded only when the caller gave none, since it may have
                // been derived from the executable's location.
                if (!aDossier) arguments.Add("\"/dossier=" + o.Dossier + "\"");
                // /desinstaller is added unless that exact argument is already present, which
                // covers uninstall mode inferred from the file name.
                if (!o.Desinstaller
                    || Array.IndexOf(args, "/desinstaller") < 0)
                    arguments.Add("/desinstaller");
                arguments.Add("/depuis-temp");

                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    copie, string.Join(" ", arguments.ToArray()))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath()
                });
                // Silent callers wait for the copy and return its exit code. Interactive runs
                // return 0 at once and leave the copy running.
                if (o.Silencieux) { p.WaitForExit(); return p.ExitCode; }
                return 0;
            }
            catch (Exception ex)
            {
                if (!o.Silencieux)
                    MessageBox.Show("La désinstallation ne peut pas démarrer : " + ex.Message,
                        "Zaldadex", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 1;
            }
        }

        /// <summary>
        /// Refus maps to 2 and any other exception to 1, each noted in the log. After an install,
        /// every prerequisite is logged in its string form.
        /// </summary>
        private static int Silencieux(Options o)
        {
            try
            {
                if (o.Desinstaller)
                {
                    Moteur.Desinstaller(o, null);
                    Moteur.Noter("resultat=desinstalle");
                }
                else
                {
                    Manifeste m = Moteur.Installer(o, null);
                    foreach (Prerequis p in Controle.Verifier(m, o.Dossier))
                        Moteur.Noter("prerequis " + p);
                    Moteur.Noter("resultat=installe");
                }
                return 0;
            }
            catch (Refus ex)
            {
                Moteur.Noter("REFUS " + ex.Message);
                return 2;
            }
            catch (Exception ex)
            {
                Moteur.Noter("ERREUR " + ex.GetType().Name + " : " + ex.Message);
                return 1;
            }
        }

        private static void EcrireJournal(Options o)
        {
            // Without a journal path nothing is written. The file is overwritten as UTF-8 without
            // a byte-order mark, and write failures are ignored, so they never change the exit
            // code.
            if (string.IsNullOrEmpty(o.Journal)) return;
            try
            {
                File.WriteAllLines(o.Journal, Moteur.Journal.ToArray(),
                    new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }
}
