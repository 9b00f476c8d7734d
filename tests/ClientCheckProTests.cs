/*
 * These tests drive the program's licensing start-up through its real dialogs, with a timer acting
 * on each dialog as it appears, and check what is left in the registry key and AppDir. Each test
 * begins and ends by removing that state. Start runs Program.Main on the test thread and rethrows
 * the first failed step once Main returns. The last tests call Licensing and LicenseInfo directly,
 * without any dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ClientCheckPro.Tests {
// The README's test command gives the test run a home folder of its own. Each test starts and
// ends without the registry key and AppDir that the program keeps there.
public class ClientCheckProTests : IDisposable {
    const string Key = "Software\\ClientCheckPro";
    static readonly string TrialFile = Path.Combine(Program.AppDir, ".trial");

    /// <summary>
    /// Clearing in the constructor as well means leftovers from an aborted earlier run cannot
    /// change this test's outcome.
    /// </summary>
    public ClientCheckProTests() { Dispose(); }

    public void Dispose() {
        // Passing false means a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        if (Directory.Exists(Program.AppDir)) Directory.Delete(Program.AppDir, true);
    }

    // Starts the program while a timer plays the user: each dialog that opens gets the next
    // step. A failing step, or a dialog with no step, closes that dialog. Returns the titles seen.
    static List<string> Start(params Action<Form>[] steps) {
        List<string> seen = new List<string>();
        Exception error = null;
        Form last = null;
        using (Timer t = new Timer()) {
            t.Interval = 100;
            t.Tick += delegate {
                // The timer fires every 100 ms, so comparing with last makes sure each dialog is
                // recorded and given a step only once.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                if (f == null || f == last) return;
                last = f;
                seen.Add(f.Text);
                // If more dialogs open than there are steps, steps[i] throws, and the catch
                // records that error and closes the dialog.
                int i = seen.Count - 1;
                // Posted, so that a dialog the step opens runs in a loop of its own, with this timer.
                f.BeginInvoke((MethodInvoker)delegate {
                    try { steps[i](f); } catch (Exception ex) { error = error ?? ex; f.Close(); }
                });
            };
            t.Start();
            Program.Main();
        }
        // Only the first error is kept, and it is rethrown here so the test fails after Main has
        // returned.
        if (error != null) throw new Exception("Step failed in " + last.Text, error);
        return seen;
    }

    /// <summary>
    /// Single throws when no button, or more than one, has this text, so a missing button fails the
    /// step.
    /// </summary>
    static void Click(Form f, string text) { f.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick(); }
    /// <summary>
    /// Only direct child controls are read, not controls nested inside containers.
    /// </summary>
    static string[] Texts(Form f) { return f.Controls.Cast<Control>().Select(c => c.Text).ToArray(); }

    const string Eula = "ClientCheck Pro - Lizenzbedingungen", Lizenz = "ClientCheck Pro - Lizenz";

    [Fact]
    public void FirstStartAsksForTheLicenceTermsUntilTheyAreAccepted() {
        // Declining shows only the terms dialog, and the assertions that follow check that nothing
        // was written.
        Assert.Equal(new[] { Eula }, Start(f => Click(f, "Ablehnen")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        Assert.False(Directory.Exists(Program.AppDir));

        // This starts as true so the assertion below fails if the step never runs.
        bool enabledUnticked = true;
        Assert.Equal(new[] { Eula, Lizenz }, Start(f => {
            Button ok = f.Controls.OfType<Button>().Single(b => b.Text == "Akzeptieren");
            enabledUnticked = ok.Enabled;
            f.Controls.OfType<CheckBox>().Single().Checked = true;
            ok.PerformClick();
        }, f => Click(f, "Weiter testen")));
        Assert.False(enabledUnticked);
        Assert.True(Licensing.EulaAccepted());

        // Once the terms are accepted, a later start goes straight to the licence dialog.
        Assert.Equal(new[] { Lizenz }, Start(f => Click(f, "Weiter testen")));
    }

    [Fact]
    public void ActivatingAKeyThatIsNoValidLicenceShowsWhyAndSavesNothing() {
        Licensing.AcceptEula();
        // The expected message is taken from Parse itself, so the dialog must show exactly the
        // error that Parse reports.
        string key = "-----BEGIN-----\nAAAA.BBBB\n-----END-----", error = LicenseInfo.Parse(key).Error;
        Label shown = null;
        Start(f => {
            f.Controls.OfType<TextBox>().Single().Text = key;
            Click(f, "Aktivieren");
            shown = f.Controls.OfType<Label>().Single(l => l.Text == error);
            Click(f, "Weiter testen");
        });
        Assert.NotEmpty(error);
        // A failed activation shows its error in the colour (255, 107, 107).
        Assert.Equal(Color.FromArgb(255, 107, 107), shown.ForeColor);
        Assert.False(File.Exists(Licensing.UserLicenseFile));
    }

    [Fact]
    public void TrialLetsTheUserContinueUntilItsStampIsTamperedWith() {
        Licensing.AcceptEula();
        string[] texts = null;
        Start(f => { texts = Texts(f); Click(f, "Weiter testen"); });
        // On a first start the trial ends 14 days from today, shown as dd.MM.yyyy.
        Assert.Contains("Keine Lizenz vorhanden.\nDer Testzeitraum endet am " + DateTime.Today.AddDays(14).ToString("dd.MM.yyyy") + ".", texts);
        Assert.True(File.Exists(TrialFile));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Key).GetValue("T"));

        // When the file's stamp no longer matches the registry, the trial counts as expired and
        // only Schliessen and Aktivieren remain.
        File.WriteAllText(TrialFile, "0.falsch");
        Assert.Equal(new[] { Lizenz }, Start(f => { texts = Texts(f); Click(f, "Schliessen"); }));
        Assert.Contains("Keine Lizenz vorhanden.\nDer Testzeitraum ist abgelaufen.", texts);
        Assert.DoesNotContain("Weiter testen", texts);
        Assert.Contains("Aktivieren", texts);
    }

    [Fact]
    public void StartReportsTheLicenceKeyFileItFinds() {
        Licensing.AcceptEula();
        // The saved key fails the signature check, and start reports it as that error followed by
        // further text.
        Licensing.Save("Firma: Muster\nQ0NQMQ." + new string('A', 342));
        string[] texts = null;
        Start(f => { texts = Texts(f); Click(f, "Weiter testen"); });
        Assert.Contains(texts, t => t.StartsWith("Die Signatur des Lizenzschlüssels ist ungültig.\n"));
    }

    [Fact]
    public void ParseNamesWhatIsWrongWithAKey() {
        Assert.Equal("Das ist kein gültiger Lizenzschlüssel.", LicenseInfo.Parse("a.b.c").Error);
        Assert.StartsWith("Der Lizenzschlüssel konnte nicht gelesen werden (", LicenseInfo.Parse("Q0*.AAAA").Error);
        // Armour and header lines are skipped and a wrapped body is joined, so the signature is checked.
        LicenseInfo li = LicenseInfo.Parse("-----BEGIN-----\r\nLizenz-Nr.: 1\r\nQ0NQ\r\nMQ.\r\n" + new string('A', 342) + "\r\n-----END-----");
        Assert.Equal("Die Signatur des Lizenzschlüssels ist ungültig.", li.Error);
        Assert.False(li.Valid);
    }

    [Fact]
    public void B64UrlDecodeRestoresPaddingAndTheUrlAlphabet() {
        // "_w" becomes "/w==" in the standard alphabet, which decodes to the single byte 0xFF, and
        // "-_8" becomes "+/8=", which decodes to 0xFB 0xFF.
        Assert.Equal(new byte[] { 0xFF }, LicenseInfo.B64UrlDecode("_w"));
        Assert.Equal(new byte[] { 0xFB, 0xFF }, LicenseInfo.B64UrlDecode("-_8"));
        // Five characters leave a remainder of 1 modulo 4, which no padding can complete.
        Assert.Throws<FormatException>(() => LicenseInfo.B64UrlDecode("AAAAA"));
    }

    [Fact]
    public void TrialStampOutlivesALostCopyButNotATamperedOne() {
        // The first call creates the stamp in both the file and the registry value T.
        DateTime start = Licensing.TrialStart();
        Assert.Equal(DateTime.Today.AddDays(14), Licensing.TrialEnd());

        // With either copy deleted, the start date is restored from the other, and the file is
        // written again.
        File.Delete(TrialFile);
        Assert.Equal(start, Licensing.TrialStart());
        Assert.True(File.Exists(TrialFile));
        using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Key, true)) rk.DeleteValue("T");
        Assert.Equal(start, Licensing.TrialStart());

        // A registry value that no longer matches makes TrialEnd return DateTime.MinValue, so the
        // trial counts as expired.
        using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Key, true)) rk.SetValue("T", start.Ticks + ".falsch");
        Assert.Equal(DateTime.MinValue, Licensing.TrialEnd());
    }
}
}
