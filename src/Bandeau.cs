namespace Garvadex;

/// <summary>Le bandeau des onglets, en haut de la fenêtre.</summary>
internal sealed class Bandeau : Control
{
    readonly Navigateur nav;

    public Font Icones { get; set; } = SystemFonts.DefaultFont;

    public Bandeau(Navigateur nav)
    {
        this.nav = nav;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = DA.Nuit;
    }

    /// <summary>Les onglets se partagent la largeur, 220 au plus chacun.</summary>
    Rectangle Place(int i)
    {
        int l = Math.Min(DA.S(this, 220), (Width - DA.S(this, 16)) / Math.Max(1, nav.Onglets.Count));
        return new Rectangle(DA.S(this, 8) + i * l, DA.S(this, 6), l, Height - DA.S(this, 6));
    }

    public bool Animer(bool fluide) => false;

    public Rectangle Pastille(Groupe gr) => throw new NotImplementedException();

    protected override void OnPaint(PaintEventArgs e)
    {
        for (int i = 0; i < nav.Onglets.Count; i++)
        {
            var o = nav.Onglets[i];
            var r = Place(i);
            if (ReferenceEquals(o, nav.Actif))
                using (var fond = new SolidBrush(DA.Fond)) e.Graphics.FillRectangle(fond, r);
            TextRenderer.DrawText(e.Graphics, o.Titre.Length > 0 ? o.Titre : "Nouvel onglet", Font, Rectangle.Inflate(r, -DA.S(this, 10), 0),
                ReferenceEquals(o, nav.Actif) ? DA.Brume : DA.Cendre, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        for (int i = 0; i < nav.Onglets.Count; i++)
            if (Place(i).Contains(e.Location) && e.Button == MouseButtons.Left) { nav.Activer(nav.Onglets[i]); return; }
    }
}
