// Stand-in for the Windows certificate dialogs, System.Security.Cryptography.X509Certificates.
// X509Certificate2UI, which throws NotImplementedException under Mono. SelectFromCollection shows the
// certificates given in a small Windows Forms window and returns the chosen one (an empty collection on
// Cancel); DisplayCertificate shows one certificate's fields. Compiled into BrineNor.eDek only off Windows.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            // MultiSelect is off and selectionFlag is never read, so at most one certificate comes
            // back even for X509SelectionFlag.MultiSelection, which in .NET lets the user pick
            // several.
            var list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill, MultiSelect = false };
            list.Columns.Add("Wystawiony dla", 170);
            list.Columns.Add("Wystawiony przez", 170);
            list.Columns.Add("Ważny do", 90);
            list.Columns.Add("Przyjazna nazwa", 110);
            foreach (X509Certificate2 cert in certificates)
            {
                list.Items.Add(new ListViewItem(new[] { cert.GetNameInfo(X509NameType.SimpleName, false),
                    cert.GetNameInfo(X509NameType.SimpleName, true), cert.NotAfter.ToShortDateString(), cert.FriendlyName }) { Tag = cert });
            }
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            using (var form = dialog(title, message, list, true))
            {
                list.DoubleClick += (s, e) => form.DialogResult = DialogResult.OK;
                var selected = new X509Certificate2Collection();
                if (form.ShowDialog() == DialogResult.OK)
                {
                    foreach (ListViewItem item in list.SelectedItems) selected.Add((X509Certificate2)item.Tag);
                }
                return selected;
            }
        }

        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            var list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
            list.Columns.Add("Pole", 140);
            list.Columns.Add("Wartość", 400);
            var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            var fields = new[]
            {
                new[] { "Wersja", "V" + certificate.Version },
                new[] { "Numer seryjny", certificate.SerialNumber },
                new[] { "Algorytm podpisu", certificate.SignatureAlgorithm.FriendlyName },
                new[] { "Wystawca", certificate.Issuer },
                new[] { "Ważny od", certificate.NotBefore.ToString() },
                new[] { "Ważny do", certificate.NotAfter.ToString() },
                new[] { "Podmiot", certificate.Subject },
                new[] { "Klucz publiczny", certificate.PublicKey.Oid.FriendlyName + " (" + certificate.PublicKey.Key.KeySize + " bitów)" },
                new[] { "Użycie klucza", usage == null ? "" : usage.KeyUsages.ToString() },
                new[] { "Odcisk palca", certificate.Thumbprint },
                new[] { "Klucz prywatny", certificate.HasPrivateKey ? "Tak" : "Nie" },
            };
            foreach (var f in fields) list.Items.Add(new ListViewItem(f));
            string message = "Wystawiony dla: " + certificate.GetNameInfo(X509NameType.SimpleName, false) + Environment.NewLine +
                "Wystawiony przez: " + certificate.GetNameInfo(X509NameType.SimpleName, true);
            using (var form = dialog("Certyfikat", message, list, false))
            {
                form.ShowDialog();
            }
        }

        /// <summary>A fixed dialog: the message on top, the list, then the buttons (OK/Anuluj, or only OK).</summary>
        private static Form dialog(string title, string message, ListView list, bool choose)
        {
            var form = new Form { Text = title, ClientSize = new Size(580, 320), StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            form.AcceptButton = ok;
            if (choose)
            {
                var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
                form.CancelButton = cancel;
                buttons.Controls.AddRange(new Control[] { cancel, ok });
            }
            else
            {
                form.CancelButton = ok;
                buttons.Controls.Add(ok);
            }
            var label = new Label { Text = message, Dock = DockStyle.Top, AutoSize = false, Height = 40, Padding = new Padding(6) };
            form.Controls.Add(list);
            form.Controls.Add(buttons);
            form.Controls.Add(label);
            return form;
        }
    }
}
