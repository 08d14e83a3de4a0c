using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Garvadex;

/// <summary>
/// Le bandeau des onglets, en haut : les pastilles des groupes, les onglets, le « + », puis les
/// boutons de la fenêtre. Le dessin et la souris servent aussi à la colonne du mode vertical.
/// </summary>
internal sealed class Bandeau : Control
{
    // Le « + » et les boutons de la fenêtre sont désignés par leur glyphe.
    internal const string Plus = "\uE710", Reduire = "\uE921", Agrandir = "\uE922", Quitter = "\uE8BB";
    const TextFormatFlags Texte = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    const TextFormatFlags Centre = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

    readonly Navigateur nav;
    // Position et largeur montrées de chaque onglet ; celles des groupes sont dans Groupe.X et W.
    readonly Dictionary<Onglet, (float X, float W)> poses = [];
    List<(object Quoi, Rectangle R)> places = [];
    (object? Quoi, Point Depart, bool Glisse, bool Dehors) prise;
    object? survol;

    public Font Icones { get; set; } = SystemFonts.DefaultFont;

    public Bandeau(Navigateur nav)
    {
        this.nav = nav;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = DA.Nuit;
        AccessibleName = "Onglets";
    }

    /// <summary>
    /// Les places voulues, de gauche à droite : une pastille avant le premier onglet de chaque
    /// groupe, les onglets d'un groupe replié en moins. Les onglets se partagent ce qui reste,
    /// 220 au plus chacun.
    /// </summary>
    List<(object Quoi, Rectangle R)> Disposer()
    {
        var l = new List<(object Quoi, Rectangle R)>();
        int haut = DA.S(this, 6), h = Height - haut, b = DA.S(this, 46), ecart = DA.S(this, 4), x = DA.S(this, 8);
        var vus = new HashSet<Groupe>();
        var pastilles = nav.Onglets.Select(o => o.Groupe).OfType<Groupe>().Distinct()
            .ToDictionary(g => g, g => Math.Min(DA.S(this, 160), TextRenderer.MeasureText(Navigateur.NomDe(g), Font).Width + DA.S(this, 20)));
        int n = nav.Onglets.Count(o => o.Groupe is not { Replie: true });
        int w = Math.Min(DA.S(this, 220), Math.Max(0, Width - 3 * b - DA.S(this, 52) - x - pastilles.Values.Sum(p => p + ecart)) / Math.Max(1, n));
        foreach (var o in nav.Onglets)
        {
            if (o.Groupe is { } g && vus.Add(g)) { l.Add((g, new Rectangle(x, haut + ecart, pastilles[g], h - 2 * ecart))); x += pastilles[g] + ecart; }
            if (o.Groupe is { Replie: true }) continue;
            l.Add((o, new Rectangle(x, haut, w, h)));
            x += w;
        }
        l.Add((Plus, new Rectangle(x + ecart, haut + (h - DA.S(this, 30)) / 2, DA.S(this, 30), DA.S(this, 30))));
        foreach (var (g, i) in new[] { Quitter, Agrandir, Reduire }.Select((g, i) => (g, i)))
            l.Add((g, new Rectangle(Width - (i + 1) * b, 0, b, DA.S(this, 32))));
        return places = l;
    }

    /// <summary>Un pas de l'animation. Vrai tant qu'un onglet ou une pastille n'est pas arrivé.</summary>
    public bool Animer(bool fluide)
    {
        var bouge = false;
        foreach (var (quoi, r) in Disposer())
            if (quoi is Groupe g) bouge |= Vers(ref g.X, r.X, fluide) | Vers(ref g.W, r.Width, fluide);
            else if (quoi is Onglet o)
            {
                // Un onglet nouveau se pose d'un coup à sa place et s'élargit depuis rien.
                var (px, pw) = poses.TryGetValue(o, out var p) ? p : (-1f, 0f);
                bouge |= Vers(ref px, r.X, fluide) | Vers(ref pw, r.Width, fluide);
                poses[o] = (px, pw);
            }
        foreach (var o in poses.Keys.Where(o => !nav.Onglets.Contains(o)).ToList()) poses.Remove(o);
        Invalidate();
        return bouge;
    }

    /// <summary>Un tiers du chemin vers la cible ; tout le chemin sans animation ou au premier placement (−1).</summary>
    internal static bool Vers(ref float v, float cible, bool fluide)
    {
        if (!fluide || v < 0 || Math.Abs(cible - v) < 1) { v = cible; return false; }
        v += (cible - v) / 3;
        return true;
    }

    public Rectangle Pastille(Groupe gr) => Disposer().FirstOrDefault(p => p.Quoi == gr).R;

    protected override void OnPaint(PaintEventArgs e)
    {
        var vus = Disposer().Select(p => (p.Quoi, R: p.Quoi switch
        {
            Groupe g when g.X >= 0 => new Rectangle((int)g.X, p.R.Y, (int)g.W, p.R.Height),
            Onglet o when poses.TryGetValue(o, out var v) && v.X >= 0 => new Rectangle((int)v.X, p.R.Y, (int)v.W, p.R.Height),
            _ => p.R,
        })).ToList();
        // Une place a changé sans que l'animation le sache (largeur de la fenêtre, titre) : elle reprend.
        if (vus.Where((v, i) => v.R != places[i].R).Any()) nav.Animer();
        Dessiner(e.Graphics, this, nav, Icones, vus, survol, false);
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Appuyer(nav, this, Disposer(), ref prise, e); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Bouger(nav, this, Disposer(), ref prise, ref survol, e, false); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Lacher(nav, this, Disposer(), ref prise, e); }
    protected override void OnMouseLeave(EventArgs e) { survol = null; Invalidate(); base.OnMouseLeave(e); }

    protected override void WndProc(ref Message m)
    {
        if (!Transparent(ref m, this, places, Height)) base.WndProc(ref m);
    }

    // ---- Partagé avec la colonne ----

    /// <summary>Ce qui est sous le point : un onglet, un groupe, un glyphe, ou null sur le vide.</summary>
    internal static object? Sous(List<(object Quoi, Rectangle R)> places, Point p) => places.FirstOrDefault(x => x.R.Contains(p)).Quoi;

    /// <summary>La croix d'un onglet ; un onglet étroit ne la montre que s'il est actif.</summary>
    internal static Rectangle Croix(Control c, Navigateur nav, Onglet o, Rectangle r)
        => r.Width >= DA.S(c, 72) || ReferenceEquals(o, nav.Actif)
            ? new Rectangle(r.Right - DA.S(c, 28), r.Y + (r.Height - DA.S(c, 20)) / 2, DA.S(c, 20), DA.S(c, 20)) : Rectangle.Empty;

    /// <summary>
    /// Sur le vide (au-dessus de bas), WM_NCHITTEST répond HTTRANSPARENT : la fenêtre en dessous
    /// en fait sa barre de titre, qu'on tire et qu'on double-clique.
    /// </summary>
    internal static bool Transparent(ref Message m, Control c, List<(object Quoi, Rectangle R)> places, int bas)
    {
        if (m.Msg != 0x84) return false;
        long l = m.LParam.ToInt64();
        var p = c.PointToClient(new Point((short)(l & 0xFFFF), (short)((l >> 16) & 0xFFFF)));
        if (p.Y >= bas || Sous(places, p) != null) return false;
        m.Result = (IntPtr)(-1);
        return true;
    }

    internal static void Dessiner(Graphics g, Control c, Navigateur nav, Font icones, List<(object Quoi, Rectangle R)> vus,
        object? survol, bool vertical)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int rayon = DA.S(c, 8), t = DA.S(c, 16), m = DA.S(c, 10);
        foreach (var (quoi, r) in vus)
        {
            bool sur = Equals(quoi, survol);
            if (quoi is Onglet o)
            {
                // L'onglet actif et son partenaire d'écran divisé sont montrés tous deux ; dans le
                // bandeau, leur bas déborde pour se fondre dans la barre d'adresse.
                bool montre = nav.EstAffiche(o);
                if (montre || sur)
                    using (var p = DA.Arrondi(vertical ? r : new Rectangle(r.X, r.Y, r.Width, r.Height + rayon), rayon))
                    using (var b = new SolidBrush(!montre ? DA.Survol : vertical ? DA.Filet : DA.Fond)) g.FillPath(b, p);
                // L'accent marque l'actif d'une paire ; la couleur du groupe souligne ses onglets.
                if (o.Partenaire != null && ReferenceEquals(o, nav.Actif))
                    using (var b = new SolidBrush(DA.Braise)) g.FillRectangle(b, r.X + rayon, r.Y, r.Width - 2 * rayon, DA.S(c, 2));
                if (o.Groupe is { } gr)
                    using (var b = new SolidBrush(gr.Couleur))
                        g.FillRectangle(b, vertical ? new Rectangle(r.X - DA.S(c, 6), r.Y + rayon, DA.S(c, 3), r.Height - 2 * rayon)
                            : new Rectangle(r.X + rayon, r.Bottom - DA.S(c, 2), r.Width - 2 * rayon, DA.S(c, 2)));
                var teinte = o.Decharge ? DA.Eteint : montre ? DA.Brume : DA.Cendre;
                var ic = new Rectangle(r.X + m, r.Y + (r.Height - t) / 2, t, t);
                if (o.Charge)
                    using (var crayon = new Pen(DA.BraiseClaire, DA.S(c, 2)))
                        g.DrawArc(crayon, Rectangle.Inflate(ic, -1, -1), Environment.TickCount / 3 % 360, 270);
                else if (o.Icone != null)
                    using (var attributs = new ImageAttributes())
                    {
                        // Déchargé, l'onglet est pâli, sa favicon aussi.
                        attributs.SetColorMatrix(new ColorMatrix { Matrix33 = o.Decharge ? 0.4f : 1f });
                        g.DrawImage(o.Icone, ic, 0, 0, o.Icone.Width, o.Icone.Height, GraphicsUnit.Pixel, attributs);
                    }
                else TextRenderer.DrawText(g, "\uE774", icones, ic, teinte, Centre);
                var croix = Croix(c, nav, o, r);
                int fin = croix.IsEmpty ? r.Right - m : croix.X;
                if (o.Son) { fin -= t + DA.S(c, 4); TextRenderer.DrawText(g, "\uE767", icones, new Rectangle(fin, ic.Y, t, t), teinte, Centre); }
                TextRenderer.DrawText(g, o.Titre.Length > 0 ? o.Titre : o.Url.Length > 0 ? o.Url : "Nouvel onglet", c.Font,
                    new Rectangle(ic.Right + DA.S(c, 8), r.Y, fin - ic.Right - DA.S(c, 10), r.Height), teinte, Texte);
                if (!croix.IsEmpty) TextRenderer.DrawText(g, "\uE711", icones, croix, teinte, Centre);
            }
            else if (quoi is Groupe gr)
            {
                // Pastille pleine dans le bandeau ; en-tête dans la colonne : un point, le nom, le chevron.
                if (vertical && sur)
                    using (var p = DA.Arrondi(r, rayon)) using (var b = new SolidBrush(DA.Survol)) g.FillPath(b, p);
                using (var b = new SolidBrush(gr.Couleur))
                using (var p = DA.Arrondi(vertical ? new Rectangle(r.X + m, r.Y + (r.Height - m) / 2, m, m) : r, vertical ? m : rayon))
                    g.FillPath(b, p);
                if (vertical)
                {
                    TextRenderer.DrawText(g, Navigateur.NomDe(gr), c.Font, new Rectangle(r.X + 3 * m, r.Y, r.Width - 6 * m, r.Height), gr.Couleur, Texte);
                    TextRenderer.DrawText(g, gr.Replie ? "\uE76C" : "\uE70D", icones, new Rectangle(r.Right - 3 * m, r.Y, 2 * m, r.Height), DA.Cendre, Centre);
                }
                else TextRenderer.DrawText(g, Navigateur.NomDe(gr), c.Font, Rectangle.Inflate(r, -DA.S(c, 6), 0), DA.Nuit, Centre | TextFormatFlags.EndEllipsis);
            }
            else if (quoi is string glyphe)
            {
                if (sur)
                    using (var b = new SolidBrush(glyphe == Quitter ? Color.FromArgb(196, 43, 28) : DA.Survol))
                    using (var p = DA.Arrondi(r, glyphe == Plus ? rayon : 0)) g.FillPath(b, p);
                TextRenderer.DrawText(g, glyphe == Agrandir && nav.WindowState == FormWindowState.Maximized ? "\uE923" : glyphe, icones, r, DA.Brume, Centre);
            }
        }
    }

    internal static void Appuyer(Navigateur nav, Control c, List<(object Quoi, Rectangle R)> places,
        ref (object? Quoi, Point Depart, bool Glisse, bool Dehors) prise, MouseEventArgs e)
    {
        prise = (Sous(places, e.Location), e.Location, false, false);
        // Le bouton gauche active l'onglet dès l'appui, sauf sur sa croix : on le tire déjà actif.
        if (e.Button == MouseButtons.Left && prise.Quoi is Onglet o && !Croix(c, nav, o, places.First(p => p.Quoi == o).R).Contains(e.Location))
            nav.Activer(o);
    }

    /// <summary>
    /// Le survol, puis le glissement d'un onglet : sur un autre onglet ou une pastille, il prend
    /// sa place et son groupe ; loin du contrôle, il devient le fantôme.
    /// </summary>
    internal static void Bouger(Navigateur nav, Control c, List<(object Quoi, Rectangle R)> places,
        ref (object? Quoi, Point Depart, bool Glisse, bool Dehors) prise, ref object? survol, MouseEventArgs e, bool vertical)
    {
        var s = Sous(places, e.Location);
        if (!Equals(s, survol)) { survol = s; c.Invalidate(); }
        if (e.Button != MouseButtons.Left || prise.Quoi is not Onglet o) return;
        if (!prise.Glisse && Math.Abs(e.X - prise.Depart.X) + Math.Abs(e.Y - prise.Depart.Y) < DA.S(c, 6)) return;
        prise.Glisse = true;
        if (!Rectangle.Inflate(c.ClientRectangle, DA.S(c, 30), DA.S(c, 30)).Contains(e.Location))
        {
            prise.Dehors = true;
            nav.MontrerFantome(o, c.PointToScreen(e.Location));
            return;
        }
        if (prise.Dehors) { prise.Dehors = false; nav.MontrerFantome(o, null); }
        var (sous, r) = places.FirstOrDefault(x => x.R.Contains(e.Location) && x.Quoi is Onglet or Groupe);
        if (sous == null || sous == o || sous == o.Partenaire) return;
        // Le rang compte sans l'onglet tiré ni son partenaire. Une pastille dépliée fait entrer au
        // début de son groupe ; repliée, elle compte comme un bloc qu'on passe avant ou après.
        var restants = nav.Onglets.Where(x => x != o && x != o.Partenaire).ToList();
        bool apres = vertical ? e.Y > r.Y + r.Height / 2 : e.X > r.X + r.Width / 2;
        var gr = sous as Groupe;
        int rang = gr == null ? restants.IndexOf((Onglet)sous) + (apres ? 1 : 0)
            : gr.Replie && apres ? restants.FindLastIndex(x => x.Groupe == gr) + 1 : restants.FindIndex(x => x.Groupe == gr);
        if (rang < 0) return;
        nav.Deplacer(o, rang, gr is { Replie: false } ? gr : (sous as Onglet)?.Groupe, true);
    }

    internal static void Lacher(Navigateur nav, Control c, List<(object Quoi, Rectangle R)> places,
        ref (object? Quoi, Point Depart, bool Glisse, bool Dehors) prise, MouseEventArgs e)
    {
        var (quoi, _, glisse, dehors) = prise;
        prise = default;
        if (glisse)
        {
            if (!dehors || quoi is not Onglet tire) return;
            nav.MontrerFantome(tire, null);
            // Lâché hors de la fenêtre, l'onglet part dans une autre fenêtre ou une nouvelle.
            var ecran = c.PointToScreen(e.Location);
            if (!nav.Bounds.Contains(ecran)) nav.Detacher(tire, ecran);
            return;
        }
        if (quoi == null || !Equals(Sous(places, e.Location), quoi)) return;
        var ou = c.PointToScreen(e.Location);
        bool gauche = e.Button == MouseButtons.Left;
        switch (quoi)
        {
            case Onglet o when e.Button == MouseButtons.Middle || gauche && Croix(c, nav, o, places.First(p => p.Quoi == o).R).Contains(e.Location):
                nav.Fermer(o); break;
            case Onglet o when e.Button == MouseButtons.Right: nav.MenuOnglet(o, ou); break;
            case Groupe g when gauche: nav.BasculerGroupe(g); break;
            case Groupe g when e.Button == MouseButtons.Right: nav.MenuGroupe(g, ou); break;
            case Plus when gauche: nav.NouvelOnglet(); break;
            case Reduire when gauche: nav.WindowState = FormWindowState.Minimized; break;
            case Agrandir when gauche: nav.WindowState = nav.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            case Quitter when gauche: nav.Close(); break;
        }
    }
}
