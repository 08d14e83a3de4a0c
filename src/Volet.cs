/*
 * Shows one borderless drop-down panel of clickable lines under a button or at a screen point,
 * closing any other panel and closing itself when it loses focus. The lines come from a factory
 * the caller passes. Rebatir calls that factory, lays each line out into a rectangle kept at the
 * same index, sizes the panel and repaints. It runs again after every click and, for live menus,
 * on a timer. Mouse handlers find the line under a point through those rectangles, shifted by the
 * scroll offset, and OnPaint draws each line according to its kind.
 */
using System.Drawing.Drawing2D;

namespace Garvadex;

/// <summary>Le volet qui s'ouvre sous un bouton, avec ses lignes.</summary>
internal static class Volet
{
    /// <summary>
    /// Raised after each panel is shown, once the previous one is closed and the new one placed.
    /// </summary>
    public static event Action? Ouvert;

    // Un seul volet à la fois : en ouvrir un ferme le précédent.
    private static Panneau? ouvert;

    /// <summary>
    /// Opens the panel just under its anchor, right edges lined up, or at <paramref name="ou"/> (a
    /// screen point). <paramref name="vivant"/> true: while the panel is open its lines are built
    /// again four times a second, for menus whose state moves on its own (a running download, the
    /// VPN connecting, the GPU switch that flips once the tab's cookies are read); false: the lines
    /// change only after a click.
    /// </summary>
    public static void Ouvrir(Control ancre, string titre, Func<List<Ligne>> lignes, bool vivant, Point? ou = null)
    {
        // A panel that was already closed is disposed and skipped; closing a live one runs its
        // OnFormClosed, which clears the field before it is set to the new panel.
        if (ouvert is { IsDisposed: false }) ouvert.Close();
        var p = ouvert = new Panneau(titre, lignes, vivant);
        // Without a point, x is the anchor's width minus the panel's, so the right edges line up,
        // and y sits S(4) below the anchor's bottom; the panel is already sized because its
        // constructor ran Rebatir.
        Point pos = ou ?? ancre.PointToScreen(new Point(ancre.Width - p.Width, ancre.Height + DA.S(ancre, 4)));
        // Kept on the screen, so a menu near an edge is not cut.
        Rectangle ecran = Screen.FromPoint(pos).WorkingArea;
        // For a working area from 0 to 1920 and a panel 340 wide, an x of 1700 becomes 1580 and an
        // x of -20 becomes 0; y is held the same way between top and bottom.
        p.Location = new Point(Math.Max(ecran.Left, Math.Min(pos.X, ecran.Right - p.Width)), Math.Max(ecran.Top, Math.Min(pos.Y, ecran.Bottom - p.Height)));
        p.Show(ancre.FindForm());
        Ouvert?.Invoke();
    }

    /// <summary>
    /// A borderless form that lays out and paints the lines itself rather than using child
    /// controls, so hover, scrolling and clicks all go through the rectangles kept in zones.
    /// </summary>
    private sealed class Panneau : Form
    {
        private readonly string titre;
        private readonly Func<List<Ligne>> fabrique;
        private List<Ligne> lignes = [];
        /// <summary>
        /// zones[i] is the rectangle of lignes[i] in content coordinates, counted from the top of
        /// the title before scrolling; Rebatir rebuilds both lists together, so their indices stay
        /// in step.
        /// </summary>
        private readonly List<Rectangle> zones = [];
        /// <summary>
        /// survol is the hovered line's index or -1; hauteur is the full content height and defile
        /// the scroll offset, kept between 0 and hauteur minus the visible height.
        /// </summary>
        private int survol = -1, hauteur, defile;
        private readonly Font texte, petit, gras, icones;
        /// <summary>
        /// Only a live panel has a timer; otherwise it stays null, and OnFormClosed disposes it.
        /// </summary>
        private readonly System.Windows.Forms.Timer? minuteur;

        public Panneau(string titre, Func<List<Ligne>> fabrique, bool vivant)
        {
            this.titre = titre;
            this.fabrique = fabrique;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = DA.Fond;
            DoubleBuffered = true;
            Text = titre;
            texte = new Font("Segoe UI Variable Text", S(13), GraphicsUnit.Pixel);
            petit = new Font("Segoe UI Variable Text", S(11), GraphicsUnit.Pixel);
            gras = new Font("Segoe UI Variable Text", S(13), FontStyle.Bold, GraphicsUnit.Pixel);
            icones = new Font("Segoe Fluent Icons", S(14), GraphicsUnit.Pixel);
            // Cliquer ailleurs ferme le volet.
            Deactivate += (_, _) => Close();
            if (vivant)
            {
                // At 250 ms the lines are rebuilt four times a second, and each rebuild repaints,
                // which is also what moves the sliding progress bar.
                minuteur = new() { Interval = 250 };
                minuteur.Tick += (_, _) => Rebatir();
                minuteur.Start();
            }
            // Built once here so the panel already has its size when Ouvrir places it against the
            // screen edges.
            Rebatir();
        }

        private int S(int v) => DA.S(this, v);

        /// <summary>
        /// Height of the text wrapped at the given width in the small font; the width is floored at
        /// 1 so a very narrow line never passes zero or less, and the height of 0 leaves the height
        /// unbounded.
        /// </summary>
        private int Mesure(string t, int largeur)
            => TextRenderer.MeasureText(t, petit, new Size(Math.Max(1, largeur), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;

        /// <summary>Where the title and sub-text stop: the switch and the second button keep their room on the right.</summary>
        private int Droite(Ligne l, Rectangle r) => r.Right - S(14) - (l.Interrupteur != null ? S(46) : 0) - (l.GlypheAction != null ? S(36) : 0);

        /// <summary>
        /// A S(30) square button centred on the line's height, starting S(4) past where the text
        /// stops, inside the S(36) that Droite keeps for the second glyph.
        /// </summary>
        private Rectangle ZoneAction(Ligne l, Rectangle r) => new(Droite(l, r) + S(4), r.Y + (r.Height - S(30)) / 2, S(30), S(30));

        /// <summary>
        /// Swatch k of a colour row: S(22) square, S(34) below the line's top, each one S(30)
        /// further right, so swatch 2 starts at S(16) plus 2 × S(30).
        /// </summary>
        private Rectangle Pastille(Rectangle r, int k) => new(r.X + S(16) + k * S(30), r.Y + S(34), S(22), S(22));

        /// <summary>Builds the lines again from the menu's factory and sizes the panel to them.</summary>
        private void Rebatir()
        {
            if (IsDisposed) return;
            lignes = fabrique();
            zones.Clear();
            // Lines start under the S(44) band where OnPaint draws the title, and every line has
            // the fixed width S(340).
            int l = S(340), y = S(44);
            foreach (Ligne x in lignes)
            {
                var r = new Rectangle(0, y, l, 0);
                // The first matching kind wins: separator S(9), heading S(30), link S(32), footer
                // its wrapped title plus S(16), colour row S(66), and otherwise S(38) plus the
                // wrapped sub-text plus S(8) for a progress bar. For example, a line with a bar
                // and no sub-text is S(38) + S(8). Here r still has height 0, and Droite reads
                // only its right edge, so the sub-text is measured at the same width that Dessiner
                // uses.
                int h = x.Filet ? S(9) : x.Rubrique ? S(30) : x.Lien ? S(32) : x is PiedVolet ? Mesure(x.Titre, l - S(32)) + S(16)
                    : x.Nuancier != null ? S(66)
                    : S(38) + (x.Sous != null ? Mesure(x.Sous, Droite(x, r) - S(48)) : 0) + (x.Progres != null ? S(8) : 0);
                zones.Add(r with { Height = h });
                y += h;
            }
            if (survol >= lignes.Count) survol = -1;
            // Plus haut que l'écran : la molette fait défiler les lignes.
            hauteur = y + S(8);
            // The height is capped at the working area of the screen under the panel, and the rest
            // is reached with the wheel.
            ClientSize = new Size(l, Math.Min(hauteur, Screen.FromPoint(Location).WorkingArea.Height));
            // This keeps the offset valid after the content shrinks: when everything fits, hauteur
            // minus the visible height is 0, so the offset goes back to 0.
            defile = Math.Min(defile, hauteur - ClientSize.Height);
            Invalidate();
        }

        /// <summary>A click on a line: what it does when active, then the lines again, so switches show their new state.</summary>
        private void Cliquer(Ligne l)
        {
            // An inactive line, or one without an action, does nothing, but the lines are still
            // rebuilt.
            if (l.Actif) l.Faire?.Invoke();
            Rebatir();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Adding the scroll offset moves the mouse point into content coordinates, the same
            // space that zones uses.
            Point ici = e.Location + new Size(0, defile);
            int i = zones.FindIndex(z => z.Contains(ici));
            if (i < 0) return;
            Ligne l = lignes[i];
            Rectangle r = zones[i];
            // A colour row answers only on its swatches and never falls through to Faire. Other
            // lines run Action when the click lands in the side button's square, and Cliquer
            // anywhere else.
            if (l.Nuancier != null)
            {
                // Swatches are tried from the last one down; a click between swatches leaves k at
                // -1 and does nothing.
                int k = l.Nuancier.Length - 1;
                while (k >= 0 && !Pastille(r, k).Contains(ici)) k--;
                if (k >= 0 && l.Actif) { l.Choisir?.Invoke(k); Rebatir(); }
            }
            else if (l.Action != null && l.Actif && ZoneAction(l, r).Contains(ici)) { l.Action(); Rebatir(); }
            else Cliquer(l);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = zones.FindIndex(z => z.Contains(e.Location + new Size(0, defile)));
            if (i != survol) { survol = i; Invalidate(); }
            // The hand shows only over active lines that are neither separators nor headings.
            Cursor = i >= 0 && lignes[i] is { Actif: true, Filet: false, Rubrique: false } ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); survol = -1; Invalidate(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A notch toward the user (delta -120) scrolls 60 down, and one away scrolls 60 up;
            // the result is held between 0 and hauteur minus the visible height.
            defile = Math.Max(0, Math.Min(hauteur - ClientSize.Height, defile - e.Delta / 2));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The frame is drawn before the translation, so it stays fixed while the title and
            // lines scroll under it.
            using (Pen cadre = new(DA.Filet)) g.DrawRectangle(cadre, 0, 0, Width - 1, Height - 1);
            g.TranslateTransform(0, -defile);
            TextRenderer.DrawText(g, titre, gras, new Rectangle(S(16), 0, Width - S(32), S(44)), DA.Brume,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            for (int i = 0; i < lignes.Count; i++) Dessiner(g, lignes[i], zones[i], i == survol);
        }

        private void Dessiner(Graphics g, Ligne l, Rectangle r, bool dessus)
        {
            const TextFormatFlags Une = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (l.Filet)
            {
                using Pen p = new(DA.Filet);
                g.DrawLine(p, S(12), r.Y + r.Height / 2, r.Right - S(12), r.Y + r.Height / 2);
                return;
            }
            if (l.Rubrique) { TextRenderer.DrawText(g, l.Titre.ToUpperInvariant(), petit, new Rectangle(S(16), r.Y + S(10), r.Width - S(32), S(18)), DA.Cendre, Une); return; }
            if (l is PiedVolet) { TextRenderer.DrawText(g, l.Titre, petit, Rectangle.FromLTRB(S(16), r.Y + S(8), r.Right - S(16), r.Bottom), DA.Eteint, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix); return; }
            // Separators, headings and footers have already returned, so the rounded hover
            // background goes only on active links and ordinary lines, never on a colour row.
            if (dessus && l.Actif && l.Nuancier == null)
                using (GraphicsPath fond = DA.Arrondi(Rectangle.Inflate(r, -S(6), -S(1)), S(8)))
                using (SolidBrush b = new(DA.Survol)) g.FillPath(b, fond);
            Color couleur = l.Actif ? DA.Brume : DA.Eteint;
            if (l.Lien) { TextRenderer.DrawText(g, l.Titre, texte, new Rectangle(S(16), r.Y, r.Width - S(32), r.Height), l.Actif ? DA.BraiseClaire : DA.Eteint, Une); return; }
            if (l.Nuancier != null)
            {
                TextRenderer.DrawText(g, l.Titre, texte, new Rectangle(S(16), r.Y + S(8), r.Width - S(32), S(20)), couleur, Une);
                for (int k = 0; k < l.Nuancier.Length; k++)
                {
                    Rectangle p = Pastille(r, k);
                    using (SolidBrush b = new(l.Nuancier[k])) g.FillEllipse(b, Rectangle.Inflate(p, -S(3), -S(3)));
                    if (k == l.Choisie) using (Pen anneau = new(DA.Brume, S(2))) g.DrawEllipse(anneau, Rectangle.Inflate(p, -S(1), -S(1)));
                }
                return;
            }
            // À gauche : la pastille de couleur, le badge ou le glyphe.
            var col = new Rectangle(S(14), r.Y + S(10), S(28), S(18));
            if (l.Couleur is Color c)
                using (SolidBrush b = new(c)) g.FillEllipse(b, col.X + S(9), col.Y + S(4), S(10), S(10));
            else if (l.Badge != null)
            {
                using (GraphicsPath badge = DA.Arrondi(col, S(5)))
                using (SolidBrush b = new(Color.FromArgb(60, DA.Braise))) g.FillPath(b, badge);
                using Font f = new(petit.FontFamily, S(9), FontStyle.Bold, GraphicsUnit.Pixel);
                TextRenderer.DrawText(g, l.Badge.ToUpperInvariant(), f, col, l.Actif ? DA.BraiseClaire : DA.Eteint, TextFormatFlags.HorizontalCenter | Une);
            }
            else if (l.Glyphe != null)
                TextRenderer.DrawText(g, l.Glyphe, icones, col, couleur, TextFormatFlags.HorizontalCenter | Une);
            int x = S(48), droite = Droite(l, r), y = r.Y + S(10);
            TextRenderer.DrawText(g, l.Titre, texte, new Rectangle(x, y, droite - x, S(18)), couleur, Une);
            y += S(18);
            if (l.Sous != null)
            {
                int h = Mesure(l.Sous, droite - x);
                TextRenderer.DrawText(g, l.Sous, petit, new Rectangle(x, y, droite - x, h), l.Actif ? DA.Cendre : DA.Eteint, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                y += h;
            }
            if (l.Progres is double avance)
            {
                var barre = new Rectangle(x, y + S(4), droite - x, S(3));
                using (SolidBrush b = new(DA.Filet)) g.FillRectangle(b, barre);
                // Fin inconnue : un tiers de barre qui défile, au pas du minuteur.
                int tiers = barre.Width / 3, pas = Environment.TickCount / 4 % (barre.Width + tiers) - tiers;
                // NaN means the end is unknown. For a bar 300 wide, tiers is 100 and pas runs from
                // -100 to 299, so a 100-wide slice slides across, clipped to the bar at both ends.
                // Otherwise the fill is the clamped fraction: 0.25 fills 75, and 1.5 fills all
                // 300.
                Rectangle plein = double.IsNaN(avance) ? Rectangle.Intersect(barre, barre with { X = barre.X + pas, Width = tiers })
                    : barre with { Width = (int)(barre.Width * Math.Clamp(avance, 0, 1)) };
                using (SolidBrush b = new(DA.Braise)) g.FillRectangle(b, plein);
            }
            if (l.Interrupteur is bool allume)
            {
                // The switch is right-aligned S(14) from the edge, inside the S(46) that Droite
                // reserves, and an inactive line draws it at alpha 110 instead of 255.
                var inter = new Rectangle(r.Right - S(14) - S(36), r.Y + (r.Height - S(20)) / 2, S(36), S(20));
                int alpha = l.Actif ? 255 : 110;
                using (GraphicsPath piste = DA.Arrondi(inter, S(10)))
                using (SolidBrush b = new(Color.FromArgb(alpha, allume ? DA.Braise : DA.Filet))) g.FillPath(b, piste);
                using SolidBrush bouton = new(Color.FromArgb(alpha, allume ? Color.White : DA.Cendre));
                // The knob sits S(3) inside the track: at its right end when on, since S(17) is
                // the knob's S(14) plus that margin, and at its left end when off.
                g.FillEllipse(bouton, allume ? inter.Right - S(17) : inter.X + S(3), inter.Y + S(3), S(14), S(14));
            }
            if (l.GlypheAction != null)
                TextRenderer.DrawText(g, l.GlypheAction, icones, ZoneAction(l, r), couleur, TextFormatFlags.HorizontalCenter | Une);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            minuteur?.Dispose();
            // The static field is cleared only if it still points at this panel, so an older panel
            // closing late does not forget a newer one.
            if (ouvert == this) ouvert = null;
        }

        protected override void Dispose(bool disposing)
        {
            // The four fonts are created by the constructor and belong to this panel alone, so
            // they are freed with it.
            if (disposing) { texte.Dispose(); petit.Dispose(); gras.Dispose(); icones.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
