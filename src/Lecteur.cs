namespace Garvadex;

/// <summary>Le panneau « ce qui joue », sous le bouton du lecteur.</summary>
internal sealed class Lecteur : Control
{
    readonly Navigateur nav;

    public Lecteur(Navigateur nav) { this.nav = nav; Visible = false; }
}
