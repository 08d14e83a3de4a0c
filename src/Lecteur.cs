namespace Garvadex;

/// <summary>Le panneau « ce qui joue », sous le bouton du lecteur : le titre, lecture/pause, et y aller.</summary>
internal sealed class Lecteur : Control
{
    readonly Navigateur nav;
    readonly Bouton jouer = new("\uE769", "Lecture ou pause") { BackColor = DA.Nuit };
    readonly Bouton aller = new("\uE8A7", "Aller à ce qui joue") { BackColor = DA.Nuit };
    Font? gras;

    public Lecteur(Navigateur nav)
    {
        this.nav = nav;
        Visible = false;
        DoubleBuffered = true;
        BackColor = DA.Nuit;
        Controls.AddRange([jouer, aller]);
        jouer.Click += (_, _) => _ = nav.LectureOuPause();
        // Once there, the panel has done its job and closes, as a menu does after a choice.
        aller.Click += (_, _) => { Visible = false; nav.source?.Aller(); };
    }

    /// <summary>Read at each paint, since the tab's title changes while it plays.</summary>
    string Titre => nav.source?.Titre() ?? "";

    /// <summary>A view closed under the panel throws; it then counts as silent.</summary>
    bool Joue { get { try { return nav.source?.Vue.IsDocumentPlayingAudio == true; } catch { return false; } } }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        gras = new Font(Font, FontStyle.Bold);
        jouer.Font = aller.Font = new Font("Segoe Fluent Icons", Font.Size * 14 / 13, GraphicsUnit.Pixel);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int c = DA.S(this, 36), y = Height - c - DA.S(this, 10);
        jouer.SetBounds(DA.S(this, 8), y, c, c);
        aller.SetBounds(Width - c - DA.S(this, 8), y, c, c);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (Pen filet = new(DA.Filet)) g.DrawRectangle(filet, 0, 0, Width - 1, Height - 1);
        bool joue = Joue;
        jouer.Glyphe = joue ? "\uE769" : "\uE768";
        int m = DA.S(this, 14);
        TextRenderer.DrawText(g, joue ? "En lecture" : "En pause", Font, new Rectangle(m, DA.S(this, 10), Width - 2 * m, DA.S(this, 18)),
            joue ? DA.BraiseClaire : DA.Cendre, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, Titre, gras ?? Font, new Rectangle(m, DA.S(this, 30), Width - 2 * m, DA.S(this, 22)),
            DA.Brume, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
    }
}
