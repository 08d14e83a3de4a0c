namespace Garvadex;

/// <summary>La colonne des onglets, à gauche, en mode vertical.</summary>
internal sealed class Colonne : Control
{
    readonly Navigateur nav;

    public Colonne(Navigateur nav) { this.nav = nav; }

    public void Echelle() { }

    public Rectangle Entete(Groupe gr) => throw new NotImplementedException();
}
