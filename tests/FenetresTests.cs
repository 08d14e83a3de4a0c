/*
 * Tests behaviour that starts real processes. A second copy of the program hands its address to
 * the running window. Ctrl+N, Ctrl+Shift+N and tab detaching each launch the program again with
 * the right arguments. A private window leaves history and the saved session untouched. Lance
 * finds the child by scanning /proc for a process whose parent is this one and whose command line
 * holds a given argument, then kills it. These tests need Linux: /proc, ln, rm and mono.
 */
using System.Diagnostics;
using Garvadex;

namespace Garvadex.Tests;

public class FenetresTests
{
    [Fact]
    public void UnDeuxiemeDemarrageDonneSonAdresseAuPremier() => Essai.Sur(() =>
    {
        // Program has no option naming a data folder: a copy that is neither installed nor told
        // --portable keeps its data in Donnees beside it, so a copy whose Donnees links to the run's
        // folder shares it with the window here.
        var nav = Essai.Ouvrir();
        // A unique temporary folder per run keeps copies from clashing.
        string copie = Path.Combine(Path.GetTempPath(), "garvadex-copie-" + Guid.NewGuid().ToString("N"));
        Process? second = null;
        try
        {
            Directory.CreateDirectory(copie);
            // Every file beside the Navigateur assembly is copied, so the copy runs the same build
            // as the test.
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(typeof(Navigateur).Assembly.Location)!))
                File.Copy(f, Path.Combine(copie, Path.GetFileName(f)));
            Process.Start("ln", $"-s \"{Essai.Dossier}\" \"{Path.Combine(copie, "Donnees")}\"")!.WaitForExit();
            Instance.Ecouter(nav);
            var page = Essai.Page("arrivee.html", "<html><head><title>Arrivee</title></head></html>");
            // The page is the copy's only argument. The copy must exit with 0 within 30 s, and the
            // address must then open as a second, active tab in the window here.
            second = Process.Start(new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(copie, "Garvadex.exe"), page }, UseShellExecute = false })!;
            Assert.True(Essai.Attendre(() => second.HasExited, 30000), "the second start did not end");
            Assert.Equal(0, second.ExitCode);
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Actif!.Url == page), "the address did not open in a tab");
        }
        finally
        {
            Essai.Fermer(nav);
            if (second is { HasExited: false }) second.Kill();
            // rm does not follow the link into the run's folder.
            Process.Start("rm", $"-rf \"{copie}\"")!.WaitForExit();
        }
        // Once the window closes, its instance file, named by this process's id, must be gone.
        Assert.False(File.Exists(Path.Combine(Essai.Dossier, "instances", Environment.ProcessId.ToString())), "the instance file stayed");
    });

    [Fact]
    public void CtrlNEtCtrlMajNRelancentLeProgramme() => Essai.Sur(() =>
    {
        var nav = Essai.Ouvrir();
        try
        {
            Essai.Clavier(nav, Keys.Control | Keys.N);
            // Skip(1) drops the first command-line entry, so the comparison starts at the program
            // path. --portable is passed on because this run is portable.
            Assert.Equal([Installation.Exe, "--nouvelle-fenetre", "--portable"], Lance("--nouvelle-fenetre").Skip(1));
            Essai.Clavier(nav, Keys.Control | Keys.Shift | Keys.N);
            Assert.Equal([Installation.Exe, "--prive", "--portable"], Lance("--prive").Skip(1));
        }
        finally { Essai.Fermer(nav); }
    });

    [Fact]
    public void UneFenetrePriveeNeGardeNiHistoriqueNiSession() => Essai.Sur(() =>
    {
        // A session is saved before the private window opens, and it must still be there,
        // unchanged, after that window closes.
        new Parametres { Session = [new OngletSauve { Url = "https://avant.example/", Titre = "Avant" }] }.Enregistrer();
        var page = Essai.Page("privee.html", "<html><head><title>Page privee</title></head></html>");
        var nav = Essai.Ouvrir([page], garderReglages: true, prive: true);
        try
        {
            Assert.Equal(page, nav.Actif!.Url);
            // Pumping for 2 s covers the 1.5 s delay, so an empty search proves the page was never
            // written to history.
            Essai.Pomper(2000);   // a page is noted 1.5 s after it loads
            Assert.Empty(Historique.Chercher("Page privee"));
        }
        finally { Essai.Fermer(nav); }
        Assert.Equal("https://avant.example/", Parametres.Lire().Session.Single().Url);
    });

    [Fact]
    public void UnOngletDetachePartDansUneNouvelleFenetre() => Essai.Sur(() =>
    {
        string un = Essai.Page("un.html", "<html><head><title>Un</title></head></html>");
        string deux = Essai.Page("deux.html", "<html><head><title>Deux</title></head></html>");
        var nav = Essai.Ouvrir([un, deux]);
        try
        {
            Assert.True(Essai.Attendre(() => nav.Onglets.Count == 2 && nav.Onglets[1].Url == deux));
            var o = nav.Onglets[1];
            // Dropping at (700, 500) must take the tab out of this window and launch a new one.
            // The launch carries a --position offset from the drop point, followed by the tab's
            // address.
            nav.Detacher(o, new Point(700, 500));
            Assert.Equal([un], nav.Onglets.Select(x => x.Url));
            Assert.Equal([Installation.Exe, "--nouvelle-fenetre", "--portable", $"--position={700 - DA.S(nav, 120)},{500 - DA.S(nav, 16)}", deux],
                Lance(deux).Skip(1));
        }
        finally { Essai.Fermer(nav); }
    });

    /// <summary>The command line of the process this one started with that argument, which is then killed.</summary>
    static string[] Lance(string argument)
    {
        string[] ligne = [];
        int pid = 0;
        Assert.True(Essai.Attendre(() =>
        {
            // Entries can vanish between listing and reading; the empty catch skips them, and the
            // scan repeats for up to 10 s.
            foreach (var d in Directory.GetDirectories("/proc"))
                try
                {
                    string stat = File.ReadAllText(d + "/stat");
                    // The parent id is found after the last ')' because the command name in
                    // parentheses may hold spaces or ')'. For example, "1234 (mono) S 1000 …"
                    // leaves "S 1000 …", whose field 1 is "1000".
                    if (stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1] != Environment.ProcessId.ToString()) continue;
                    // cmdline separates arguments with NUL characters.
                    ligne = File.ReadAllText(d + "/cmdline").Split(['\0'], StringSplitOptions.RemoveEmptyEntries);
                    if (ligne.Contains(argument)) { pid = int.Parse(Path.GetFileName(d)); return true; }
                }
                catch { }
            return false;
        }, 10000), "no process started with " + argument);
        // Kill errors are ignored, since the process may already have ended.
        try { Process.GetProcessById(pid).Kill(); } catch { }
        return ligne;
    }
}
