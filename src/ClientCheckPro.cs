/*
 * Decides at start-up whether the program may run. It asks once for acceptance of the embedded
 * licence terms, then looks for an RSA-signed licence key and, if none is valid, falls back to a
 * 14-day trial. Main drives the sequence: Licensing records acceptance and the trial start in the
 * current user's registry and AppData folder, and LicenseInfo checks keys. EulaForm and
 * LicenseForm are modal dialogs built from the DPI-scaled helpers in Ui. The licence dialog can
 * also save a pasted or loaded key, which Find picks up on the next start.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClientCheckPro {
// ---------------------------------------------------------------------------
//  Lizenz
// ---------------------------------------------------------------------------
internal class LicenseInfo {
    /// <summary>
    /// Set only after the signature, the format tag and both dates have all passed, so a key that
    /// throws during parsing stays unsigned.
    /// </summary>
    public bool SignatureOk;
    public string Company = "", Type = "", Number = "", Error = "";
    public DateTime Issued, Expires;
    /// <summary>
    /// The expiry day itself still counts as valid, because the comparison is against midnight of
    /// Expires and uses &lt;=. Expired is the exact complement for a signed key, and both are false
    /// for an unsigned one.
    /// </summary>
    public bool Valid { get { return SignatureOk && DateTime.Today <= Expires.Date; } }
    public bool Expired { get { return SignatureOk && DateTime.Today > Expires.Date; } }

    public static LicenseInfo Parse(string text) {
        LicenseInfo li = new LicenseInfo();
        try {
            StringBuilder sb = new StringBuilder();
            // Lines are joined without separators, so a key wrapped over several lines becomes one
            // token again before it is split.
            foreach (string raw in (text ?? "").Split('\n')) {
                string l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("-----") || l.Contains(":")) continue;   // Kommentare auslassen
                sb.Append(l);
            }
            // The expected shape is payload.signature, both base64url. Any other number of dots is
            // rejected before any decoding.
            string[] parts = sb.ToString().Split('.');
            if (parts.Length != 2) { li.Error = "Das ist kein gültiger Lizenzschlüssel."; return li; }
            byte[] data = B64UrlDecode(parts[0]), sig = B64UrlDecode(parts[1]);
            using (System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider()) {
                // Keeps the imported public key out of the machine's persistent key containers.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString("<RSAKeyValue><Modulus>zmslDhAIrd39HiPbR4/uZEMWxgLQ2AHnYgjBFSaWhTqaCEPCixXuk2zFbqsBPBBhxfyAixZa98bYbTxvcX+IadwUwRRQ9nKfAnuzcMkvzcqPw/dlTdclQw+Chz2T0xzjsipd94PklfvvwqnvuglV+JtPtMjNcwV+t8hCiMSbCVfUgwMbDyZ2xYMRujkdRRaqiKxps1Bli9KU7jQTbrDQwd1Iih1VTBumB7Ayx9CLZOOOUvkm1m6maaqgB9ZVteacMCn/O3sAWaDp8zcR2iHVfkAdg5vc9NgmDGzLufknuOQTkjRO0ErPW3eyDkeMk42Uy2NehqLPJV2rd7z/oiidcQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                // VerifyData hashes the decoded payload with SHA-256 and checks the signature
                // against that hash. Nothing in the payload is read until this passes.
                if (!rsa.VerifyData(data, "SHA256", sig)) { li.Error = "Die Signatur des Lizenzschlüssels ist ungültig."; return li; }
            }
            // The payload has pipe-separated fields: tag, company, type, number, issue date,
            // expiry date. Extra trailing fields are accepted and ignored.
            string[] f = Encoding.UTF8.GetString(data).Split('|');
            if (f.Length < 6 || f[0] != "CCP1") { li.Error = "Unbekanntes Lizenzformat."; return li; }
            li.Company = f[1]; li.Type = f[2]; li.Number = f[3];
            // ParseExact throws on a malformed date, which the catch below turns into an
            // unreadable-key message with SignatureOk still false.
            li.Issued  = DateTime.ParseExact(f[4], "yyyy-MM-dd", null);
            li.Expires = DateTime.ParseExact(f[5], "yyyy-MM-dd", null);
            li.SignatureOk = true;
            // A correctly signed but expired key still returns SignatureOk true, so callers can
            // tell "expired" apart from "forged or broken".
            if (li.Expired) li.Error = "Die Lizenz ist am " + li.Expires.ToString("dd.MM.yyyy") + " abgelaufen.";
        } catch (Exception ex) {
            li.Error = "Der Lizenzschlüssel konnte nicht gelesen werden (" + ex.Message + ").";
        }
        return li;
    }

    public static byte[] B64UrlDecode(string s) {
        // Maps the URL-safe alphabet back to standard base64 and restores the padding that
        // base64url omits. For example, a 6-character input gets "==" to make 8. A length with
        // remainder 1 cannot be padded and makes FromBase64String throw.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }
}

internal static class Licensing {
    /// <summary>
    /// The per-user key location. It is checked first by Find and is the only place Save writes to.
    /// </summary>
    public static string UserLicenseFile { get { return Path.Combine(Program.AppDir, "lizenz.key"); } }

    /// <summary>
    /// Returns null when none of the three files exists. Unreadable files are skipped.
    /// </summary>
    public static LicenseInfo Find() {
        string[] candidates = new string[] {
            UserLicenseFile,
            Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "lizenz.key"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClientCheckPro\\lizenz.key")
        };
        LicenseInfo best = null;
        foreach (string f in candidates) {
            try {
                if (!File.Exists(f)) continue;
                LicenseInfo li = LicenseInfo.Parse(File.ReadAllText(f));
                // Replacement rule: the first key found is taken, then a valid key beats an
                // invalid one, a valid key with a later expiry beats a valid one, and any signed
                // key beats an unsigned one. For example, an expired signed key never displaces a
                // valid one, because the last clause needs the current best to be unsigned.
                if (best == null || li.Valid && (!best.Valid || li.Expires > best.Expires) || !best.SignatureOk && li.SignatureOk) best = li;
            } catch { }
        }
        return best;
    }

    public static void Save(string text) {
        Directory.CreateDirectory(Program.AppDir);
        // Overwrites any earlier key, writing UTF-8 without a byte-order mark plus one trailing
        // newline.
        File.WriteAllText(UserLicenseFile, text.Trim() + Environment.NewLine, new UTF8Encoding(false));
    }

    // -- Testzeitraum: HMAC-signierter Startzeitpunkt in Registry und Datei --
    private static string Sign(string value) {
        // The HMAC key combines a fixed string with the Windows user name, so a stamp copied from
        // another account fails verification.
        using (System.Security.Cryptography.HMACSHA256 h = new System.Security.Cryptography.HMACSHA256(
                Encoding.UTF8.GetBytes("<RSAKeyValue><Modulus>zmslDhAIrd39HiPbR4/uZEMWxgLQ2AHnYgjBFSaWhTqaCEPCixXuk2zFbqsBPBBhxfyAixZa98bYbTxvcX+IadwUwRRQ9nKfAnuzcMkvzcqPw/dlTdclQw+Chz2T0xzjsipd94PklfvvwqnvuglV+JtPtMjNcwV+t8hCiMSbCVfUgwMbDyZ2xYMRujkdRRaqiKxps1Bli9KU7jQTbrDQwd1Iih1VTBumB7Ayx9CLZOOOUvkm1m6maaqgB9ZVteacMCn/O3sAWaDp8zcR2iHVfkAdg5vc9NgmDGzLufknuOQTkjRO0ErPW3eyDkeMk42Uy2NehqLPJV2rd7z/oiidcQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>|trial|" + Environment.UserName)))
            return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    private static DateTime? ReadStamp(string stamp) {
        if (String.IsNullOrEmpty(stamp)) return null;
        string[] p = stamp.Split('.');
        // Distinguishes "no stamp" (null) from "stamp present but not verifiable" (MinValue), so
        // TrialStart can treat a tampered stamp as an ended trial.
        if (p.Length != 2 || Sign(p[0]) != p[1]) return DateTime.MinValue;   // Signatur ungültig
        long t; if (!long.TryParse(p[0], out t)) return DateTime.MinValue;
        // A tick count outside DateTime's range throws here. TrialStart's catch then treats that
        // source as having no stamp.
        return new DateTime(t);
    }

    public static DateTime TrialStart() {
        string file = Path.Combine(Program.AppDir, ".trial");
        DateTime? a = null, b = null;
        // Registry and file are read independently, and a failure in either only leaves that
        // source null.
        try { using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\ClientCheckPro")) if (rk != null) a = ReadStamp(rk.GetValue("T") as string); } catch { }
        try { if (File.Exists(file)) b = ReadStamp(File.ReadAllText(file).Trim()); } catch { }

        DateTime start;
        // MinValue is earlier than any real date, so one invalid copy is enough to win this
        // comparison.
        if (a != null && b != null) start = (a.Value < b.Value ? a.Value : b.Value);   // möglichst frühes Datum gewinnen
        else if (a != null) start = a.Value;
        else if (b != null) start = b.Value;
        else start = DateTime.Now;

        // Both copies are rewritten on every call, which restores a deleted copy. A MinValue start
        // has 0 ticks, and the stamp "0." plus its signature reads back as MinValue next time, so
        // an ended trial stays ended.
        string stamp = start.Ticks + "." + Sign(start.Ticks.ToString());
        try { using (RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\ClientCheckPro")) rk.SetValue("T", stamp); } catch { }
        try { Directory.CreateDirectory(Program.AppDir); File.WriteAllText(file, stamp); } catch { }
        return start;
    }

    public static DateTime TrialEnd() {
        DateTime s = TrialStart();
        // The end is midnight 14 days after the start date. A start at 15:00 on the 1st gives an
        // end at 00:00 on the 15th, so with Main's Now < end the trial covers the 1st through the
        // 14th.
        return s == DateTime.MinValue ? DateTime.MinValue : s.Date.AddDays(14);
    }

    // -- Lizenzbedingungen --
    public static bool EulaAccepted() {
        try {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\ClientCheckPro"))
                return rk != null && (rk.GetValue("EULA") as string ?? "").StartsWith("1|");
        } catch { return false; }
    }
    public static void AcceptEula() {
        // Unlike the reads, registry errors here are not caught and propagate to Main.
        using (RegistryKey rk = Registry.CurrentUser.CreateSubKey("Software\\ClientCheckPro"))
            rk.SetValue("EULA", "1|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|" + Environment.UserName);
    }
}

// ---------------------------------------------------------------------------
//  Oberfläche
// ---------------------------------------------------------------------------
internal static class Ui {
    public static readonly Color Back   = Color.FromArgb(30, 30, 46);
    public static readonly Color Card   = Color.FromArgb(42, 42, 62);
    public static readonly Color Text   = Color.FromArgb(230, 232, 240);
    public static readonly Color Muted  = Color.FromArgb(154, 160, 180);
    public static readonly Color Accent = Color.FromArgb(76, 110, 245);
    public static readonly Color Danger = Color.FromArgb(201, 42, 42);

    /// <summary>
    /// 0 means not yet measured. The screen DPI is read once and then cached for all later calls.
    /// </summary>
    private static float scale = 0f;
    public static int ScaleDpi(int v) {
        if (scale <= 0f) {
            // DPI 96 is the 100% baseline. At 144 DPI the factor becomes 1.5, and a failed
            // measurement falls back to 1.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; } catch { scale = 1f; }
            if (scale < 1f) scale = 1f;
        }
        // Math.Round uses round-half-to-even: at a factor of 1.25, ScaleDpi(34) is 42.5 and yields
        // 42.
        return (int)Math.Round(v * scale);
    }

    public static Form NewForm(string title, int w, int h) {
        Form f = new Form();
        // Automatic scaling is off because every size and position already goes through ScaleDpi.
        // Both together would scale twice.
        f.AutoScaleMode   = AutoScaleMode.None;
        f.Text            = title;
        f.ClientSize      = new Size(ScaleDpi(w), ScaleDpi(h));
        f.StartPosition   = FormStartPosition.CenterScreen;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox     = false;
        f.MinimizeBox     = false;
        f.BackColor       = Back;
        f.ForeColor       = Text;
        f.Font            = new Font("Segoe UI", 10f);
        // Failure to extract the executable's icon just leaves the default icon.
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        return f;
    }

    public static Label NewLabel(string text, int x, int y, int w, int h, float size, bool bold, Color color) {
        Label l = new Label();
        l.Text = text;
        l.SetBounds(ScaleDpi(x), ScaleDpi(y), ScaleDpi(w), ScaleDpi(h));
        l.ForeColor = color;
        l.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        return l;
    }

    public static Button NewButton(string text, int x, int y, int w, bool primary) {
        Button b = new Button();
        b.Text = text;
        b.SetBounds(ScaleDpi(x), ScaleDpi(y), ScaleDpi(w), ScaleDpi(34));
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.BackColor = primary ? Accent : Card;
        b.ForeColor = Color.White;
        b.Cursor = Cursors.Hand;
        return b;
    }

    public static TextBox NewBox(int x, int y, int w, int h, bool readOnly) {
        TextBox t = new TextBox();
        t.SetBounds(ScaleDpi(x), ScaleDpi(y), ScaleDpi(w), ScaleDpi(h));
        t.Multiline = true;
        t.ScrollBars = ScrollBars.Vertical;
        t.ReadOnly = readOnly;
        t.BackColor = Card;
        t.ForeColor = Text;
        t.BorderStyle = BorderStyle.FixedSingle;
        t.Font = new Font("Consolas", 9.5f);
        return t;
    }
}

// ---------------------------------------------------------------------------
//  Beim ersten Start: Zustimmung zu den Lizenzbedingungen
// ---------------------------------------------------------------------------
internal static class EulaForm {
    public static bool Show(string eula) {
        Form f = Ui.NewForm("ClientCheck Pro - Lizenzbedingungen", 720, 560);

        f.Controls.Add(Ui.NewLabel("Lizenzbedingungen", 24, 18, 660, 32, 15, true, Ui.Text));
        f.Controls.Add(Ui.NewLabel("Bitte lies die Lizenzbedingungen. ClientCheck Pro kann nur verwendet werden, wenn du sie akzeptierst.", 24, 52, 660, 40, 10, false, Ui.Muted));

        TextBox box = Ui.NewBox(24, 96, 672, 340, true);
        // Line endings are normalised to CRLF, since a multiline TextBox only breaks lines on
        // CRLF.
        box.Text = eula.Replace("\r\n", "\n").Replace("\n", "\r\n");
        f.Controls.Add(box);

        CheckBox chk = new CheckBox();
        chk.Text = "Ich habe die Lizenzbedingungen gelesen und akzeptiere sie.";
        chk.SetBounds(Ui.ScaleDpi(24), Ui.ScaleDpi(448), Ui.ScaleDpi(672), Ui.ScaleDpi(28));
        chk.ForeColor = Ui.Text;
        f.Controls.Add(chk);

        Button ok = Ui.NewButton("Akzeptieren", 456, 500, 120, true);
        Button no = Ui.NewButton("Ablehnen", 586, 500, 110, false);
        // Accept stays disabled until the checkbox is ticked. Closing the window, pressing Escape
        // or declining all return false.
        ok.Enabled = false;
        ok.DialogResult = DialogResult.OK;
        no.DialogResult = DialogResult.Cancel;
        chk.CheckedChanged += delegate { ok.Enabled = chk.Checked; };
        f.Controls.Add(ok);
        f.Controls.Add(no);
        f.CancelButton = no;
        // Clears any selection of the terms text and moves focus to the checkbox once the dialog
        // is visible.
        f.Shown += delegate { box.SelectionStart = 0; box.SelectionLength = 0; chk.Focus(); };

        return f.ShowDialog() == DialogResult.OK;
    }
}

// ---------------------------------------------------------------------------
internal static class LicenseForm {
    public static bool Show(string status, bool statusIsProblem, bool allowContinue, string continueText) {
        Form f = Ui.NewForm("ClientCheck Pro - Lizenz", 640, 500);

        f.Controls.Add(Ui.NewLabel("Lizenz", 24, 18, 580, 32, 15, true, Ui.Text));
        f.Controls.Add(Ui.NewLabel(status, 24, 54, 592, 48, 10.5f, true,
            statusIsProblem ? Color.FromArgb(255, 146, 43) : Color.FromArgb(81, 207, 102)));

        f.Controls.Add(Ui.NewLabel("Lizenzschlüssel hier einfügen (Ctrl+V) oder als Datei laden:", 24, 108, 592, 22, 10, false, Ui.Muted));
        TextBox box = Ui.NewBox(24, 134, 592, 200, false);
        f.Controls.Add(box);

        Label msg = Ui.NewLabel("", 24, 342, 592, 44, 9.5f, false, Ui.Muted);
        f.Controls.Add(msg);

        string credit = "Lizenz erhältlich bei Martin Muster.  Version 5.1.0  ·  © " + DateTime.Now.Year + " Martin Muster";
        f.Controls.Add(Ui.NewLabel(credit, 24, 392, 592, 40, 9, false, Ui.Muted));

        Button browse = Ui.NewButton("Datei laden ...", 24, 446, 140, false);
        // The button row shifts left when a continue button is shown, because the close button
        // then becomes wider.
        Button apply  = Ui.NewButton("Aktivieren", allowContinue ? 316 : 376, 446, 130, true);
        Button close  = Ui.NewButton(allowContinue ? continueText : "Schliessen", allowContinue ? 456 : 516, 446, allowContinue ? 160 : 100, false);
        // Ignore marks "continue without a licence" as separate from cancelling, and Show maps it
        // to true only when continuing is allowed.
        close.DialogResult = allowContinue ? DialogResult.Ignore : DialogResult.Cancel;

        f.Controls.Add(browse);
        f.Controls.Add(apply);
        f.Controls.Add(close);
        f.CancelButton = close;

        browse.Click += delegate {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Filter = "Lizenzschlüssel (*.key;*.txt)|*.key;*.txt|Alle Dateien (*.*)|*.*";
                if (dlg.ShowDialog(f) == DialogResult.OK)
                    box.Text = File.ReadAllText(dlg.FileName).Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
        };
        apply.Click += delegate {
            LicenseInfo li = LicenseInfo.Parse(box.Text);
            // Only a signed, unexpired key is saved. Otherwise the parse error is shown in red and
            // the dialog stays open.
            if (!li.Valid) { msg.ForeColor = Color.FromArgb(255, 107, 107); msg.Text = li.Error; return; }
            // The raw box text is saved including any header lines, which Parse skips again when
            // the file is read back.
            try { Licensing.Save(box.Text); }
            catch (Exception ex) { msg.ForeColor = Color.FromArgb(255, 107, 107); msg.Text = "Lizenz konnte nicht gespeichert werden: " + ex.Message; return; }
            MessageBox.Show(f, "Die Lizenz wurde aktiviert.\n\nLizenziert für: " + li.Company +
                "\nLizenz-Nr.: " + li.Number + "\nGültig bis: " + li.Expires.ToString("dd.MM.yyyy"),
                "ClientCheck Pro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult closes the modal dialog with OK.
            f.DialogResult = DialogResult.OK;
        };
        DialogResult r = f.ShowDialog();
        return r == DialogResult.OK || (allowContinue && r == DialogResult.Ignore);
    }

    public static string Describe(LicenseInfo li) {
        if (li == null) return "Keine Lizenz vorhanden.";
        if (li.Valid)   return "Lizenziert für " + li.Company + " (Nr. " + li.Number + "), gültig bis " + li.Expires.ToString("dd.MM.yyyy") + ".";
        // Here the key is either signed but expired, or failed to parse, and in both cases Parse
        // has set Error.
        return li.Error;
    }
}

// ---------------------------------------------------------------------------
//  Programmstart: Lizenzbedingungen, dann Lizenz oder Testzeitraum
// ---------------------------------------------------------------------------
internal static class Program {
    /// <summary>
    /// Per-user roaming AppData folder. It is not created here; Save and TrialStart create it
    /// before writing.
    /// </summary>
    public static string AppDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClientCheckPro"); } }

    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        if (!Licensing.EulaAccepted()) {
            string eula;
            // The terms must be embedded under exactly this resource name. Otherwise the stream is
            // null and the StreamReader constructor throws.
            using (StreamReader r = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("ClientCheckPro.Lizenzbedingungen.txt"))) eula = r.ReadToEnd();
            if (!EulaForm.Show(eula)) return;
            Licensing.AcceptEula();
        }
        LicenseInfo li = Licensing.Find();
        // A valid licence ends Main at once, without reading or writing the trial stamps.
        if (li != null && li.Valid) return;
        // A tampered stamp gives MinValue, which always lies in the past and so ends the trial.
        DateTime end = Licensing.TrialEnd();
        // TrialEnd also rewrites both trial stamps as a side effect of TrialStart.
        bool trial = DateTime.Now < end;
        string status = LicenseForm.Describe(li) + "\n" + (trial ? "Der Testzeitraum endet am " + end.ToString("dd.MM.yyyy") + "." : "Der Testzeitraum ist abgelaufen.");
        // With the trial over, allowContinue is false, so the null continue text is never used and
        // the close button reads "Schliessen".
        LicenseForm.Show(status, true, trial, trial ? "Weiter testen" : null);
    }
}
}
