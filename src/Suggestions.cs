using System.Drawing.Drawing2D;

namespace Garvadex;

/// <summary>
/// La liste déroulante sous la barre d'adresse : une ligne par suggestion (glyphe, titre,
/// adresse), flèches pour la parcourir, un clic pour y aller.
/// </summary>
internal sealed class Suggestions : Control
{
    public sealed record Ligne(string Titre, string Sous, string Url, string Glyphe);

    public event Action<string>? Choisie;

    private List<Ligne> lignes = [];
    private int choix = -1;                     // la ligne en surbrillance, -1 pour aucune
    private Font? glyphes;

    public Suggestions()
    {
        Visible = false;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = DA.Fond;
        Cursor = Cursors.Hand;
        // A click must leave the focus in the address field: its LostFocus hides this list.
        SetStyle(ControlStyles.Selectable, false);
    }

    /// <summary>The highlighted line's address; null when none is highlighted or the list is hidden.</summary>
    public string? Selection => Visible && choix >= 0 && choix < lignes.Count ? lignes[choix].Url : null;

    private int Hauteur => DA.S(this, 36);
    private int Marge => DA.S(this, 6);

    /// <summary>Pose la liste sous l'ancre (coordonnées du formulaire) et la montre par-dessus tout.</summary>
    public void Montrer(List<Ligne> lignes, Rectangle ancre)
    {
        this.lignes = lignes;
        choix = -1;
        SetBounds(ancre.X, ancre.Bottom + DA.S(this, 4), ancre.Width, lignes.Count * Hauteur + 2 * Marge);
        Visible = true;
        BringToFront();
        Invalidate();
    }

    /// <summary>
    /// Moves the highlight by one line. Going up from the first line highlights nothing again, so
    /// Enter goes back to the typed text.
    /// </summary>
    public void Deplacer(int sens)
    {
        choix = Math.Clamp(choix + sens, -1, lignes.Count - 1);
        Invalidate();
    }

    private int Index(Point p)
    {
        int i = (p.Y - Marge) / Hauteur;
        return p.Y >= Marge && i < lignes.Count ? i : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = Index(e.Location);
        if (i != choix && i >= 0) { choix = i; Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int i = Index(e.Location);
        if (e.Button == MouseButtons.Left && i >= 0) Choisie?.Invoke(lignes[i].Url);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var cadre = DA.Arrondi(ClientRectangle, DA.S(this, 10)))
        using (var fond = new SolidBrush(DA.Fond))
        using (var filet = new Pen(DA.Filet))
        { g.Clear(DA.Nuit); g.FillPath(fond, cadre); g.DrawPath(filet, cadre); }
        glyphes ??= new Font("Segoe Fluent Icons", DA.S(this, 13), GraphicsUnit.Pixel);
        const TextFormatFlags fl = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        for (int i = 0; i < lignes.Count; i++)
        {
            var l = lignes[i];
            var r = new Rectangle(Marge, Marge + i * Hauteur, Width - 2 * Marge, Hauteur);
            if (i == choix)
                using (var p = DA.Arrondi(r, DA.S(this, 7)))
                using (var b = new SolidBrush(DA.Survol))
                    g.FillPath(b, p);
            var ic = new Rectangle(r.X + DA.S(this, 10), r.Y, DA.S(this, 20), r.Height);
            TextRenderer.DrawText(g, l.Glyphe, glyphes, ic, i == choix ? DA.BraiseClaire : DA.Cendre,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The title takes what it needs, up to 60% of the line; the address gets the rest.
            int x = ic.Right + DA.S(this, 10), reste = r.Right - x - DA.S(this, 10);
            int lt = Math.Min(TextRenderer.MeasureText(l.Titre, Font, Size.Empty, fl).Width, reste * 3 / 5);
            TextRenderer.DrawText(g, l.Titre, Font, new Rectangle(x, r.Y, lt, r.Height), DA.Brume, fl);
            if (l.Sous.Length > 0)
                TextRenderer.DrawText(g, "— " + l.Sous, Font, new Rectangle(x + lt + DA.S(this, 8), r.Y, reste - lt - DA.S(this, 8), r.Height), DA.Cendre, fl);
        }
    }
}
