namespace Garvadex;

/// <summary>Un texte discret en bas d'un volet.</summary>
internal sealed class PiedVolet : Ligne
{
    public PiedVolet(string texte) { Titre = texte; Actif = false; }
}
