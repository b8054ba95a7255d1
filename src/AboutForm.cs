using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace YtDlpQueueDesktop
{
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "Over yt-dlp Queue";
            ClientSize = new Size(480, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Window;

            // The 24-pixel left and right padding leave 480 - 24 - 24 = 432 pixels of width, which
            // is why the description label and both separator panels use Width = 432. WrapContents
            // = false keeps everything in one column, and AutoScroll adds a scrollbar if the stack
            // grows taller than the 520-pixel client area.
            var root = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(24, 20, 24, 20)
            };

            // Titel
            root.Controls.Add(new Label
            {
                Text = "yt-dlp Queue",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });

            // Versie
            var version = AppVersion.Version;

            // The version comes from AppVersion, not from the assembly, so AppVersion must be kept
            // in step with the newest entry in Changelog.Entries.
            root.Controls.Add(new Label
            {
                Text = $"Versie {version}",
                ForeColor = SystemColors.GrayText,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4)
            });

            root.Controls.Add(new Label
            {
                Text = "© 2026 Voorbeeldsoft — Jan Jansen",
                ForeColor = SystemColors.GrayText,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 16)
            });

            // Beschrijving
            root.Controls.Add(new Label
            {
                Text = "yt-dlp Queue is een gratis downloadmanager voor YouTube, gebouwd op yt-dlp. " +
                       "Als je de app nuttig vindt, overweeg dan een kleine donatie om de ontwikkeling te ondersteunen.",
                AutoSize = false,
                Width = 432,
                Height = 56,
                Margin = new Padding(0, 0, 0, 20)
            });

            // Scheidingslijn
            root.Controls.Add(new Panel
            {
                Height = 1,
                Width = 432,
                BackColor = SystemColors.ControlLight,
                Margin = new Padding(0, 0, 0, 16)
            });

            // Donatie sectie
            root.Controls.Add(new Label
            {
                Text = "Doneren",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            });

            // QR codes rij
            var qrRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            };

            // PayPal QR
            var paypalBox = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                Margin = new Padding(0, 0, 24, 0)
            };
            // LoadQrImage returns null when the resource is missing or unreadable. The null check
            // then leaves this box with just its two labels instead of failing the constructor.
            var paypalQr = LoadQrImage("donate-paypal.png", 180);
            if (paypalQr != null) paypalBox.Controls.Add(paypalQr);
            paypalBox.Controls.Add(new Label
            {
                Text = "PayPal",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            });
            paypalBox.Controls.Add(new Label
            {
                Text = "Scan met PayPal-app",
                ForeColor = SystemColors.GrayText,
                AutoSize = true
            });
            // The 24-pixel right margin given to paypalBox is what spaces the two QR columns apart
            // inside the left-to-right qrRow.
            qrRow.Controls.Add(paypalBox);

            // Revolut QR
            var revolutBox = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true
            };
            var revolutQr = LoadQrImage("donate-revolut.png", 180);
            if (revolutQr != null) revolutBox.Controls.Add(revolutQr);
            revolutBox.Controls.Add(new Label
            {
                Text = "Revolut",
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 0)
            });
            revolutBox.Controls.Add(new Label
            {
                Text = "Scan met Revolut-app",
                ForeColor = SystemColors.GrayText,
                AutoSize = true
            });
            qrRow.Controls.Add(revolutBox);

            root.Controls.Add(qrRow);

            // Tweede scheidingslijn
            root.Controls.Add(new Panel
            {
                Height = 1,
                Width = 432,
                BackColor = SystemColors.ControlLight,
                Margin = new Padding(0, 8, 0, 12)
            });

            // Sluit knop
            var closeBtn = new Button
            {
                Text = "Sluiten",
                Width = 100,
                Height = 32,
                DialogResult = DialogResult.OK
            };
            // DialogResult.OK on the button closes the form on click when it is shown with
            // ShowDialog, without any Click handler.
            root.Controls.Add(closeBtn);

            Controls.Add(root);
            // AcceptButton makes the Enter key trigger the same close as clicking the button.
            AcceptButton = closeBtn;
        }

        /// <summary>
        /// Finds an embedded resource whose manifest name ends with fileName, ignoring case, so a
        /// namespace or folder prefix in the resource name does not matter. If several names match,
        /// the first one listed wins. The decoded image is wrapped in a square PictureBox of size
        /// by size pixels. With 180 the box is 180x180, and Zoom scales the image to fit while
        /// keeping its aspect ratio.
        /// </summary>
        private static PictureBox? LoadQrImage(string fileName, int size)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));

                if (resourceName == null) return null;

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null) return null;

                var image = Image.FromStream(stream);
                return new PictureBox
                {
                    Image = image,
                    Size = new Size(size, size),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White
                };
            }
            catch
            {
                // Any exception, such as data Image.FromStream cannot decode, is swallowed and
                // handled exactly like a missing resource.
                return null;
            }
        }
    }
}
