/*
 * Shows a fixed-size modal help dialog whose content is built entirely in the constructor. A large
 * title comes first, then a bold heading and a wrapping body label for each entry in Sections,
 * then a close button, all stacked in one scrolling column. Nothing changes after construction, so
 * the form holds no state besides its controls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace YtDlpQueueDesktop
{
    /// <summary>
    /// Modal help dialog built in code like AboutForm: usage and problem solving in one scrollable
    /// column.
    /// </summary>
    public class HelpForm : Form
    {
        /// <summary>
        /// Each pair becomes a heading label and a body label, in array order, so changing,
        /// reordering or adding entries here is all it takes to change the dialog; the texts are
        /// Dutch like the rest of the interface.
        /// </summary>
        private static readonly (string Title, string Text)[] Sections =
        {
            ("Gebruik",
                "Plak een YouTube-URL in het invoerveld en druk op Enter of klik op Toevoegen. Een playlist-URL zet alle " +
                "video's in de wachtrij, in een submap met de naam van de playlist."),
            ("Zoeken",
                "Typ een zoekterm in plaats van een URL om video's te zoeken. Eindig met een uitroepteken (bijv. \"lofi!\") " +
                "om playlists te zoeken. Kies in het zoekvenster de resultaten en klik op Toevoegen; een playlist komt in " +
                "de map Zoekterm\\Playlistnaam. Meerdere zoekvensters kunnen tegelijk open blijven."),
            ("Formaten",
                "Video (beste kwaliteit): het beste beeld en geluid. Video (MP4): H.264-video met m4a-audio in een " +
                "mp4-bestand. Audio (mp3): alleen het geluid, omgezet naar mp3 met ffmpeg."),
            ("Wachtrij",
                "De knop in de laatste kolom annuleert een wachtende of lopende download, probeert een mislukte of " +
                "geannuleerde opnieuw en verwijdert een voltooide. Voltooide downloads verdwijnen na 10 seconden. " +
                "Klik met rechts op een rij om de foutmelding te kopiëren of de rij uit de wachtrij te verwijderen."),
            ("Instellingen",
                "Kies de outputmap en het aantal gelijktijdige downloads (actief na herstarten). Werk yt-dlp, ffmpeg en deno " +
                "bij met de Update-knoppen. Met \"Inloggen bij YouTube...\" log je in de ingebouwde browser in; " +
                "\"Cookies opslaan\" bewaart je cookies voor downloads die een login vragen."),
            ("Ontbrekende tools",
                "yt-dlp.exe, ffmpeg.exe en deno.exe horen in de map tools naast het programma. Ontbreekt er een, dan " +
                "meldt de app dat bij het starten en mislukken downloads."),
            ("403-fouten",
                "Weigert YouTube een download met HTTP 403, dan probeert de app het automatisch opnieuw; de statuskolom " +
                "telt af. Blijft het mislukken, werk yt-dlp bij of log opnieuw in. Privé-, verwijderde en " +
                "auteursrechtelijk geblokkeerde video's verdwijnen vanzelf uit de wachtrij."),
            ("Verlopen cookies",
                "Instellingen toont bij Cookie-status tot wanneer je cookies geldig zijn. Zijn ze verlopen of wordt het " +
                "bestand geweigerd, log dan opnieuw in via \"Inloggen bij YouTube...\"."),
            ("Zscaler of SSL-interceptie",
                "Onderschept een bedrijfsproxy de verbinding, dan meldt de app dat het certificaat niet gecontroleerd kon " +
                "worden. Klik in Instellingen op \"Cert vernieuwen\" om het Zscaler-rootcertificaat uit de Windows-" +
                "certificaatopslag over te nemen; de ingebouwde browser vertrouwt het dan. Helpt dat niet, vraag dan je " +
                "IT-afdeling om hulp."),
        };

        public HelpForm()
        {
            Text = "Help";
            ClientSize = new Size(520, 560);
            StartPosition = FormStartPosition.CenterParent;
            // FixedDialog with both boxes off keeps the window at 520 by 560 client pixels;
            // content that does not fit scrolls inside root instead of growing the window.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Window;

            // Top-down without wrapping keeps every label in a single column, and AutoScroll adds
            // a vertical scroll bar once the stacked labels are taller than the client area.
            var root = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24, 20, 24, 20)
            };

            root.Controls.Add(new Label
            {
                Text = "Help",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            });

            foreach (var (title, text) in Sections)
            {
                // The 4 px margin under a heading and the 12 px margin under its body keep each
                // heading visibly attached to its own text.
                root.Controls.Add(new Label
                {
                    Text = title,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 4)
                });
                // MaximumSize with height 0 caps only the width, so this AutoSize label wraps at
                // 450 px and grows downward as needed; the 24 px side padding leaves 472 px, so 22
                // px remain beside the text for the scroll bar.
                root.Controls.Add(new Label
                {
                    Text = text,
                    AutoSize = true,
                    MaximumSize = new Size(450, 0),
                    Margin = new Padding(0, 0, 0, 12)
                });
            }

            // DialogResult.OK makes a click close the modal dialog without a Click handler.
            var closeBtn = new Button
            {
                Text = "Sluiten",
                Width = 100,
                Height = 32,
                DialogResult = DialogResult.OK
            };
            root.Controls.Add(closeBtn);

            // root is docked Fill, so it takes the whole client area and is the form's only direct
            // child.
            Controls.Add(root);
            // As AcceptButton the same button also answers Enter, so the dialog closes from the
            // keyboard.
            AcceptButton = closeBtn;
        }
    }
}
