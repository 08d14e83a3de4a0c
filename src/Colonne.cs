namespace Garvadex;

/// <summary>
/// La colonne des onglets, à gauche, en mode vertical. Son en-tête (Padding.Top) porte les
/// boutons de la fenêtre et se tire comme une barre de titre ; la barre d'adresse vient dessous,
/// puis les onglets épinglés, puis les autres sous l'en-tête de leur groupe. Le dessin et la
/// souris sont ceux du bandeau.
/// </summary>
internal sealed class Colonne : Control
{
    readonly Navigateur nav;
    // La hauteur montrée de chaque ligne, qui glisse vers sa place.
    readonly Dictionary<object, float> hauteurs = [];
    List<(object Quoi, Rectangle R)> places = [];
    (object? Quoi, Point Depart, bool Glisse, bool Dehors) prise;
    object? survol;
    Font icones = SystemFonts.DefaultFont;

    public Colonne(Navigateur nav)
    {
        this.nav = nav;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = DA.Fond;
        AccessibleName = "Onglets";
    }

    public void Echelle()
    {
        Width = DA.S(this, 260);
        Padding = new Padding(0, DA.S(this, 40), 0, 0);
        icones = new Font("Segoe Fluent Icons", DA.S(this, 10), GraphicsUnit.Pixel);
    }

    List<(object Quoi, Rectangle R)> Disposer()
    {
        var l = new List<(object Quoi, Rectangle R)>();
        int b = DA.S(this, 46), m = DA.S(this, 8), h = DA.S(this, 36), entete = DA.S(this, 30), retrait = DA.S(this, 10);
        foreach (var (g, i) in new[] { Bandeau.Quitter, Bandeau.Agrandir, Bandeau.Reduire }.Select((g, i) => (g, i)))
            l.Add((g, new Rectangle(Width - (i + 1) * b, 0, b, Padding.Top)));
        // Les lignes commencent sous l'en-tête, et sous la barre d'adresse quand elle est là.
        int y = Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Top).Select(c => c.Bottom).DefaultIfEmpty(Padding.Top).Max() + m;
        var vus = new HashSet<Groupe>();
        foreach (var o in nav.Onglets.Where(o => o.Epingle).Concat(nav.Onglets.Where(o => !o.Epingle)))
        {
            var g = o.Epingle ? null : o.Groupe;
            if (g != null && vus.Add(g)) { l.Add((g, new Rectangle(m, y, Width - 2 * m, entete))); y += entete; }
            if (g is { Replie: true }) continue;
            int r = g == null ? 0 : retrait;
            l.Add((o, new Rectangle(m + r, y, Width - 2 * m - r, h)));
            y += h + DA.S(this, 2);
        }
        l.Add((Bandeau.Plus, new Rectangle(m, y + DA.S(this, 4), entete, entete)));
        return places = l;
    }

    // La barre d'adresse se range sous l'en-tête : le dockage part du bas de Padding.Top.
    public override Rectangle DisplayRectangle => new(0, Padding.Top, ClientSize.Width, Math.Max(0, ClientSize.Height - Padding.Top));

    public Rectangle Entete(Groupe gr) => Disposer().FirstOrDefault(p => p.Quoi == gr).R;

    protected override void OnPaint(PaintEventArgs e)
    {
        var l = Disposer();
        var bouge = false;
        var vus = l.Select(p =>
        {
            if (p.Quoi is string) return p;
            float y = hauteurs.TryGetValue(p.Quoi, out var v) ? v : -1;
            bouge |= Bandeau.Vers(ref y, p.R.Y, nav.Reglages.Animations);
            hauteurs[p.Quoi] = y;
            return (p.Quoi, new Rectangle(p.R.X, (int)y, p.R.Width, p.R.Height));
        }).ToList();
        foreach (var k in hauteurs.Keys.Except(l.Select(p => p.Quoi)).ToList()) hauteurs.Remove(k);
        // La minuterie d'animation redessine la colonne à chaque pas : elle tourne tant qu'une ligne glisse.
        if (bouge) nav.Animer();
        Bandeau.Dessiner(e.Graphics, this, nav, icones, vus, survol, true);
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Bandeau.Appuyer(nav, this, Disposer(), ref prise, e); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Bandeau.Bouger(nav, this, Disposer(), ref prise, ref survol, e, true); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Bandeau.Lacher(nav, this, Disposer(), ref prise, e); }
    protected override void OnMouseLeave(EventArgs e) { survol = null; Invalidate(); base.OnMouseLeave(e); }

    protected override void WndProc(ref Message m)
    {
        if (!Bandeau.Transparent(ref m, this, places, Padding.Top)) base.WndProc(ref m);
    }
}
