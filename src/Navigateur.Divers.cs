using System.Runtime.InteropServices;

namespace Garvadex;

sealed partial class Navigateur : Form
{
    /// <summary>RECT de Win32 : gauche, haut, droite, bas.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Cadre { public int G, H, D, B; }

    /// <summary>WINDOWPOS de Win32 : L et H sont la largeur et la hauteur, Options les drapeaux SWP_.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PositionFenetre { public nint Fenetre, Apres; public int X, Y, L, H; public uint Options; }

    static Color CouleurAccent((string hex, string nom) a) => ColorTranslator.FromHtml(a.hex);

    static string RetirerWww(string hote) => hote.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? hote[4..] : hote;

    /// <summary>Le menu d'un groupe, ouvert depuis sa pastille ou son en-tête.</summary>
    internal void MenuGroupe(Groupe gr, Point ecran) => Volet.Ouvrir(this, NomDe(gr), () => LignesGroupe(gr), false, ecran);

    /// <summary>Applique un changement de réglage, l'enregistre, remet le bouton du bloqueur et les pages internes à jour, puis fait la suite.</summary>
    void Modifier(Action changement, Action? apres = null)
    {
        changement();
        Reglages.Enregistrer();
        MontrerBloqueur();
        EnvoyerEtatAuxPagesInternes();
        apres?.Invoke();
    }

    /// <summary>Demande confirmation dans la bulle : son action confirme.</summary>
    void ConfirmerBascule(string message, Action oui) => bulle.Montrer(message, "Confirmer", oui);
}
