/*
 * Builds a WPF window that runs either an installation or an uninstallation, chosen by
 * `Options.Desinstaller`, by stacking controls top to bottom in one panel. The constructor calls
 * one preparation method, which adds its own controls and wires the action button. It then appends
 * the shared progress, status and button controls, and starts a prerequisite check when a manifest
 * was read. `Lancer` runs each long job on a background thread and hands results back through the
 * Dispatcher; `Progres` sends progress updates the same way. `Code` starts at 1 and becomes 0
 * after a labelled job succeeds, 2 after a `Refus` and 1 after other exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Zaldadex.Installeur
{
    // ----- la fenêtre : les mêmes étapes que le mode silencieux, lancées par un bouton -----
    internal class Fenetre : Window
    {
        /// <summary>
        /// Only a job started with a result label can set this to 0; the startup prerequisite check
        /// copies the current value back unchanged.
        /// </summary>
        public int Code = 1;
        private readonly Options o;
        private readonly StackPanel pile = new StackPanel { Margin = new Thickness(16) };
        private readonly TextBox dossier = new TextBox();
        /// <summary>
        /// Created empty and filled later: `ancienne` holds the existing-version note, `prerequis`
        /// the check results, `fichier` the current file name, `etat` the final message or error.
        /// </summary>
        private readonly TextBlock ancienne = Texte(""), prerequis = Texte(""), fichier = Texte(""), etat = Texte("");
        private readonly ProgressBar barre = new ProgressBar { Height = 16 };
        private readonly Button action = new Button { Padding = new Thickness(12, 4, 12, 4) };
        private readonly Button fermer = new Button { Content = "Fermer", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        /// <summary>
        /// `bureau` and `menu` stay null in uninstall mode or with `SansRaccourcis`; `donnees`
        /// exists only in uninstall mode.
        /// </summary>
        private CheckBox bureau, menu, donnees;
        /// <summary>
        /// Stays null in uninstall mode or when the package could not be opened, which skips the
        /// startup check.
        /// </summary>
        private Manifeste manifeste;
        /// <summary>
        /// True while a background job runs; the Closing handler reads it.
        /// </summary>
        private bool occupe;

        public Fenetre(Options o)
        {
            this.o = o;
            Title = "Zaldadex";
            Width = 620; Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = new ScrollViewer { Content = pile, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Cancelling Closing blocks every way of closing the window, title bar included, until
            // the job reports back.
            Closing += (s, e) => { if (occupe) e.Cancel = true; };
            fermer.Click += delegate { Close(); };
            // The preparation method runs first so that its controls sit above the progress bar
            // and buttons added next.
            if (o.Desinstaller) PreparerDesinstallation(); else PreparerInstallation();
            Ajouter(barre); Ajouter(fichier); Ajouter(etat);
            var boutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            boutons.Children.Add(action); boutons.Children.Add(fermer);
            Ajouter(boutons);
            // Passing null as the result label leaves `Code` unchanged and the status text empty;
            // the null folder means no installed files are checked yet.
            if (manifeste != null)
                Lancer(delegate { return Controle.Verifier(manifeste, null); }, null, null);
        }

        private void PreparerInstallation()
        {
            Ajouter(new TextBlock { Text = "Installation de Zaldadex", FontSize = 18 });
            action.Content = "Installer";
            try
            {
                // Only the manifest is kept; the package is disposed as soon as it is read.
                using (Paquet p = Paquet.Ouvrir()) manifeste = p.Manifeste;
            }
            catch (Exception ex)
            {
                string message;
                // On failure the rest of the form is not built and `manifeste` stays null, so no
                // startup check runs.
                action.IsEnabled = false;
                Code = Echec(ex, out message);
                etat.Text = message;
                return;
            }
            Ajouter(Texte("Cet installeur contient la version " + manifeste.Version + "."));
            Ajouter(Texte("Dossier d'installation :"));
            // Subscribed before `Text` is set, so the starting folder also gets its
            // existing-version note.
            dossier.TextChanged += delegate
            {
                Manifeste installe = Moteur.ManifesteInstalle(dossier.Text);
                ancienne.Text = installe == null ? "" : "Ce dossier contient déjà Zaldadex " + installe.Version + " : il sera mis à jour.";
            };
            // Folder choice order: command line, then the registered folder, then the default.
            dossier.Text = o.Dossier ?? Moteur.DossierInscrit ?? Moteur.DossierParDefaut;
            Ajouter(dossier); Ajouter(ancienne);
            if (!o.SansRaccourcis)
            {
                bureau = Case("Créer un raccourci sur le Bureau", o.RaccourciBureau);
                menu = Case("Créer un raccourci dans le menu Démarrer", o.RaccourciMenu);
            }
            prerequis.Text = "Vérification des prérequis…";
            Ajouter(prerequis);
            action.Click += delegate
            {
                o.Dossier = dossier.Text;
                // Both boxes are created together, so testing `bureau` covers `menu`; `== true`
                // turns an unset box into false.
                if (bureau != null) { o.RaccourciBureau = bureau.IsChecked == true; o.RaccourciMenu = menu.IsChecked == true; }
                // Installs first, then checks prerequisites against the installed folder and logs
                // each one.
                Lancer(delegate
                {
                    Manifeste m = Moteur.Installer(o, Progres);
                    List<Prerequis> liste = Controle.Verifier(m, o.Dossier);
                    foreach (Prerequis p in liste) Moteur.Noter("prerequis " + p);
                    return liste;
                }, "installe", "Zaldadex " + manifeste.Version + " est installé dans ");
            };
        }

        private void PreparerDesinstallation()
        {
            Ajouter(new TextBlock { Text = "Désinstallation de Zaldadex", FontSize = 18 });
            action.Content = "Désinstaller";
            // Same fallback order as for installation, but here the folder is shown and cannot be
            // edited.
            string d = o.Dossier ?? Moteur.DossierInscrit ?? Moteur.DossierParDefaut;
            Manifeste m = Moteur.ManifesteInstalle(d);
            Ajouter(Texte("Dossier : " + d));
            Ajouter(Texte(m != null ? "Version installée : " + m.Version : "Aucune installation de Zaldadex dans ce dossier."));
            donnees = Case("Supprimer aussi tes données d'utilisation (" + Moteur.DossierDonnees + ")", o.SupprimerDonnees);
            action.Click += delegate
            {
                o.SupprimerDonnees = donnees.IsChecked == true;
                // Returns null, so no prerequisite list is shown after uninstalling.
                Lancer(delegate { Moteur.Desinstaller(o, Progres); return null; }, "desinstalle", "Zaldadex est désinstallé de ");
            };
        }

        // le travail long tourne hors de la fenêtre ; journal et code comme en mode silencieux
        private void Lancer(Func<List<Prerequis>> travail, string resultat, string reussite)
        {
            // Both buttons are disabled before the thread starts, so the same job cannot be
            // launched twice.
            occupe = true;
            action.IsEnabled = fermer.IsEnabled = false;
            var t = new Thread(delegate()
            {
                List<Prerequis> liste = null;
                string erreur = null;
                // Starts from the current code, so a job without a result label keeps it; the
                // startup check leaves 1 as 1.
                int code = Code;
                try
                {
                    liste = travail();
                    // Only a labelled job writes the result to the log and reports success as 0.
                    if (resultat != null) { Moteur.Noter("resultat=" + resultat); code = 0; }
                }
                catch (Exception ex) { code = Echec(ex, out erreur); }
                // The controls belong to the window thread, so every update is posted back to it.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    occupe = false;
                    Code = code;
                    fermer.IsEnabled = true;
                    // The action button comes back only when the result is not 0, which allows a
                    // retry after an error.
                    action.IsEnabled = code != 0;
                    if (liste != null) MontrerPrerequis(liste);
                    // The error message wins; otherwise the success text plus folder, or nothing
                    // for the startup check.
                    etat.Text = erreur ?? (reussite != null ? reussite + o.Dossier + "." : "");
                }));
            });
            t.IsBackground = true;
            // As a background thread it does not keep the process alive once the window's thread
            // ends.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// A `Refus` is logged as REFUS, its message is shown unchanged and it returns 2. Any other
        /// exception is logged with its type name, shown with a prefix and returns 1.
        /// </summary>
        private static int Echec(Exception ex, out string message)
        {
            message = ex.Message;
            if (ex is Refus) { Moteur.Noter("REFUS " + ex.Message); return 2; }
            Moteur.Noter("ERREUR " + ex.GetType().Name + " : " + ex.Message);
            message = "Erreur inattendue : " + ex.Message;
            return 1;
        }

        private void Progres(int fait, int total, string nom)
        {
            // Called from the worker thread, so the update is posted to the window; `Maximum` is
            // set before `Value`.
            Dispatcher.BeginInvoke(new Action(delegate { barre.Maximum = total; barre.Value = fait; fichier.Text = nom; }));
        }

        private void MontrerPrerequis(List<Prerequis> liste)
        {
            var sb = new StringBuilder("Prérequis :");
            foreach (Prerequis p in liste)
                sb.Append("\n" + (p.Present ? "OK" : p.Facultatif ? "Absent (facultatif)" : "Manquant") + " — " + p.Nom + " : " + p.Detail
                    + (p.Present || string.IsNullOrEmpty(p.Marche) ? "" : "\n      → " + p.Marche));
            prerequis.Text = sb.ToString();
        }

        /// <summary>
        /// The box is added to the panel at the moment of the call, so the order of calls sets its
        /// place.
        /// </summary>
        private CheckBox Case(string texte, bool coche)
        {
            var c = new CheckBox { Content = texte, IsChecked = coche, Margin = new Thickness(0, 4, 0, 4) };
            Ajouter(c);
            return c;
        }

        private void Ajouter(UIElement e) { pile.Children.Add(e); }

        private static TextBlock Texte(string texte)
        {
            return new TextBlock { Text = texte, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        }
    }
}
