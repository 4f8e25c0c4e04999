/*
 * Builds a resizable help window entirely in code: a header, a footer with a button to the
 * publisher's website and a close button, and a read-only rich-text guide filling the space
 * between them. The guide is written once at construction by appending styled runs of text. Clicks
 * on links the text box detects and clicks on the website button both go through one routine. That
 * routine hands the address to the Windows shell and, if this fails, shows the address so it can
 * be copied by hand. The form keeps no state beyond its controls.
 */
using Guna.UI2.WinForms;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    public class FormAide : Form
    {
        // URL du site web — a mettre a jour si le domaine change
        private const string SITE_WEB = "https://editeur-facturation.example";

        public FormAide()
        {
            BuildUI();
        }

        /// <summary>
        /// Builds the whole layout. MinimumSize keeps the footer wide enough that the
        /// right-anchored close button does not overlap the website button.
        /// </summary>
        private void BuildUI()
        {
            Text = "Aide — Guide d'utilisation DigiFact";
            Size = new Size(760, 620);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = GunaTheme.Bg;
            Font = GunaTheme.F9;

            // -- Barre du haut (titre) --
            var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = GunaTheme.Card };
            // The border is drawn at Height - 1 because a line at Height would fall just outside
            // the panel's client area and not show.
            header.Paint += (s, e) =>
            {
                using var pen = new Pen(GunaTheme.Border);
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            var lbIcon = new Label
            {
                Text = "❓",
                Font = new Font("Segoe UI", 22f),
                ForeColor = GunaTheme.Primary,
                AutoSize = true,
                Location = new Point(20, 16)
            };
            var lbTitre = new Label
            {
                Text = "Aide & guide d'utilisation",
                Font = GunaTheme.F13B,
                ForeColor = GunaTheme.Text,
                AutoSize = true,
                Location = new Point(66, 14)
            };
            var lbSous = new Label
            {
                Text = "Tout ce qu'il faut savoir pour bien démarrer avec DigiFact",
                Font = GunaTheme.F8,
                ForeColor = GunaTheme.Sub,
                AutoSize = true,
                Location = new Point(66, 40)
            };
            header.Controls.Add(lbIcon);
            header.Controls.Add(lbTitre);
            header.Controls.Add(lbSous);

            // -- Barre du bas (boutons) --
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Card };
            // The footer's separator is its top edge, at y = 0, mirroring the header's bottom
            // line.
            footer.Paint += (s, e) =>
            {
                using var pen = new Pen(GunaTheme.Border);
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            var btnSite = GunaTheme.MakeButton("🌐  Visiter editeur-facturation.example", GunaTheme.Primary, Color.White, 190, 38, 10);
            btnSite.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            btnSite.Location = new Point(20, 13);
            btnSite.Click += (s, e) => OuvrirSiteWeb();

            var btnFermer = GunaTheme.MakeOutlineButton("Fermer", GunaTheme.Sub, GunaTheme.Text, 110, 38, 10);
            btnFermer.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            // The footer is not docked yet at this point, so its width is not final. The Resize
            // handler below recomputes the position once docking sizes it: 744 px wide puts the
            // 110 px button at x 614, leaving a 20 px right margin.
            btnFermer.Location = new Point(footer.Width - 130, 13);
            btnFermer.Click += (s, e) => Close();
            footer.Resize += (s, e) => btnFermer.Location = new Point(footer.Width - 130, 13);

            footer.Controls.Add(btnSite);
            footer.Controls.Add(btnFermer);

            // -- Contenu du guide (RichTextBox scrollable, selectable, avec liens cliquables) --
            var rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = GunaTheme.Bg,
                ForeColor = GunaTheme.Text,
                Font = GunaTheme.F9,
                Margin = new Padding(24),
                WordWrap = true,
                DetectUrls = true,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            // Filled before any handler is attached. With DetectUrls on, the website address
            // appended at the end becomes a link whose text reaches OuvrirLien.
            RemplirGuide(rtb);
            rtb.LinkClicked += (s, e) => OuvrirLien(e.LinkText);

            // The visible inner spacing around the guide comes from this wrapper's Padding.
            var contentWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 16, 24, 16),
                BackColor = GunaTheme.Bg
            };
            contentWrap.Controls.Add(rtb);

            // The Fill panel is added first, so it is laid out after the header and footer and
            // only takes the space left between them. Adding it last would let it reach under both
            // bars.
            Controls.Add(contentWrap);
            Controls.Add(header);
            Controls.Add(footer);
        }

        /// <summary>
        /// Each helper sets SelectionFont and SelectionColor before AppendText, because appended
        /// text takes the current selection formatting. Without that, a bullet written after a
        /// title would stay large and coloured. Paragraphs end with a blank line while bullets do
        /// not, so Espace adds the gap after a bullet list. Espace sets no style and inherits the
        /// previous run's.
        /// </summary>
        private void RemplirGuide(RichTextBox rtb)
        {
            void Titre(string texte)
            {
                rtb.SelectionFont = GunaTheme.F11B;
                rtb.SelectionColor = GunaTheme.Primary;
                rtb.AppendText(texte + "\n");
            }
            void Paragraphe(string texte)
            {
                rtb.SelectionFont = GunaTheme.F9;
                rtb.SelectionColor = GunaTheme.Text;
                rtb.AppendText(texte + "\n\n");
            }
            void Puce(string texte)
            {
                rtb.SelectionFont = GunaTheme.F9;
                rtb.SelectionColor = GunaTheme.Text;
                rtb.AppendText("   •  " + texte + "\n");
            }
            void Espace() => rtb.AppendText("\n");

            // Bienvenue
            Titre("Bienvenue dans DigiFact");
            Paragraphe("DigiFact est un logiciel de facturation conforme à la norme algérienne, pensé pour vous faire gagner du temps au quotidien : factures, devis, clients, articles, taxes, comptes bancaires, paiements et créances, le tout au même endroit.");

            // Prise en main
            Titre("1. Prise en main");
            Puce("Commencez par renseigner vos informations via Fichier → Paramètres entreprise (raison sociale, NIF, NIS, RC, AI, coordonnées bancaires...).");
            Puce("Ces informations apparaissent automatiquement sur toutes vos factures et devis.");
            Espace();

            // Facturation
            Titre("2. Facturation");
            Puce("Facturation → Saisie facture pour créer une nouvelle facture : ajoutez le client, les articles, les taxes applicables, puis générez le PDF.");
            Puce("Facturation → Toutes les factures pour consulter, rechercher, modifier ou dupliquer une facture existante.");
            Puce("Facturation → Devis pour établir des devis, convertibles ensuite en facture.");
            Espace();

            // Gestion
            Titre("3. Gestion");
            Puce("Gestion → Clients : ajoutez et organisez votre fichier clients.");
            Puce("Gestion → Articles : gérez votre catalogue de produits et services (prix, unités...).");
            Puce("Gestion → Taxes : configurez vos taux de TVA et définissez un taux par défaut.");
            Puce("Gestion → Comptes bancaires : ajoutez les comptes affichés sur vos factures (IBAN, banque...).");
            Puce("Gestion → Paiements : consultez tous les règlements reçus, filtrables par client, mode et période, avec les totaux.");
            Puce("Gestion → Créances : liste des factures dont le solde n'est pas entièrement réglé, avec le retard par rapport à l'échéance, exportable en PDF ou Excel. La carte \"Impayés\" du tableau de bord y donne aussi un accès direct.");
            Espace();

            // Sauvegarde
            Titre("4. Sauvegarde automatique de vos données");
            Paragraphe("Fichier → Sauvegarde automatique... permet de programmer des sauvegardes régulières de votre base (clients, factures, paiements, logo) sur ce poste, un disque externe ou un dossier réseau : activation, fréquence (quotidienne, hebdomadaire ou mensuelle), dossier de destination, et nombre de sauvegardes à conserver. Un bouton \"Sauvegarder maintenant\" permet aussi une sauvegarde manuelle immédiate à tout moment.");
            Paragraphe("Pour transférer vos données vers un autre poste, utilisez Fichier → Exporter les données, puis Fichier → Importer les données sur le nouveau poste.");

            // Sécurité
            Titre("5. Sécurité — protection par mot de passe");
            Paragraphe("Fichier → Sécurité (mot de passe)... permet d'exiger un identifiant et un mot de passe à l'ouverture de DigiFact sur ce poste (utile si plusieurs personnes partagent le même ordinateur). Toute modification de ces réglages demande le mot de passe actuel.");
            Puce("En cas d'oubli, la fenêtre de connexion propose un lien \"Mot de passe oublié ?\" pour obtenir un code de réinitialisation auprès de ZENTATIX.");
            Espace();

            // Licence
            Titre("6. Licence et essai gratuit");
            Paragraphe("DigiFact propose un essai gratuit de 7 jours. Passé ce délai, une clé de licence ZENTATIX est nécessaire pour continuer à utiliser le logiciel. Rendez-vous dans Aide → Licence pour consulter votre statut ou activer votre clé.");
            Puce("Depuis cette fenêtre, envoyez votre identifiant machine à ZENTATIX en un clic (e-mail ou WhatsApp) pour recevoir votre clé d'activation.");
            Puce("Besoin de plus de temps avant d'acheter ? Un code de prolongation gratuit de 7 jours supplémentaires (jusqu'à 3 fois) est disponible auprès de ZENTATIX, à saisir dans la même fenêtre.");
            Puce("Une fois la licence activée, la fenêtre affiche simplement votre statut — plus besoin de ressaisir de clé.");
            Espace();

            // Aide supplementaire
            Titre("7. Besoin d'aide supplémentaire ?");
            Paragraphe("L'équipe ZENTATIX reste disponible pour toute question : consultez notre site web pour la documentation, les mises à jour et nos coordonnées de contact.");
            // The website address is set in bold primary colour so it stands out as the closing
            // link. The contact line after it goes back to regular size in the secondary colour.
            rtb.SelectionFont = GunaTheme.F9B;
            rtb.SelectionColor = GunaTheme.Primary;
            rtb.AppendText(SITE_WEB + "\n");
            rtb.SelectionFont = GunaTheme.F9;
            rtb.SelectionColor = GunaTheme.Sub;
            rtb.AppendText("contact@editeur-facturation.example  •  +213 555 00 00 00\n");
        }

        /// <summary>
        /// Receives the link text exactly as detected by the RichTextBox and passes it on
        /// unchanged.
        /// </summary>
        private void OuvrirLien(string url) => OuvrirUrl(url);

        private void OuvrirSiteWeb() => OuvrirUrl(SITE_WEB);

        /// <summary>
        /// OuvertureExterne opens the address with the default browser. Any exception is caught and
        /// reported without closing the window.
        /// </summary>
        private void OuvrirUrl(string url)
        {
            try
            {
                OuvertureExterne.Ouvrir(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Impossible d'ouvrir le lien automatiquement.\n\nMerci de le copier dans votre navigateur :\n{url}\n\n{ex.Message}",
                    "Ouverture impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
