namespace Garvadex;

/// <summary>Une ligne d'un volet : ce qu'elle montre, et ce qu'un clic fait.</summary>
internal class Ligne
{
    public string Titre { get; set; } = "";
    public string? Sous { get; set; }
    public string? Glyphe { get; set; }
    /// <summary>Une ligne inactive se montre éteinte et ne fait rien.</summary>
    public bool Actif { get; set; } = true;
    public Action? Faire { get; set; }
    public bool Filet { get; set; }
    public bool Lien { get; set; }
    public bool Rubrique { get; set; }
    public Color? Couleur { get; set; }
    /// <summary>Null : pas d'interrupteur ; sinon son état.</summary>
    public bool? Interrupteur { get; set; }
    public string? Badge { get; set; }
    /// <summary>De 0 à 1 ; NaN quand la fin n'est pas connue ; null sans barre.</summary>
    public double? Progres { get; set; }
    public string? GlypheAction { get; set; }
    public Action? Action { get; set; }
    public Color[]? Nuancier { get; set; }
    public int Choisie { get; set; } = -1;
    public Action<int>? Choisir { get; set; }

    public static Ligne Commutateur(string glyphe, string titre, bool etat, Action faire, string sous)
        => new() { Glyphe = glyphe, Titre = titre, Interrupteur = etat, Faire = faire, Sous = sous };

    public static Ligne Bascule(string glyphe, string titre, bool etat, Action faire, string sous, AlignementTexte alignement)
        => Commutateur(glyphe, titre, etat, faire, sous);

    public static Ligne Intertitre(string titre) => new() { Titre = titre, Rubrique = true };
}
