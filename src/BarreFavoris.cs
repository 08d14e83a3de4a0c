/*
 * Draws a strip of bookmarks taken from nav.Raccourcis and turns clicks on them into calls back to
 * nav. Each paint rereads the bookmarks and lays them out left to right into places. Bookmarks
 * that do not fit go to debordes, which are reached through a » button that exists only when
 * debordes is non-empty. The mouse handlers hit-test against the layout from the last paint, and
 * survol holds the hovered index, -2 for the » button, or -1. Favicons load in the background into
 * a static cache keyed by host and shared by every bar, and each finished download triggers a
 * repaint.
 */
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace Garvadex;

/// <summary>
/// La barre de favoris. Un clic ouvre la page ; les dossiers et les
/// favoris qui ne tiennent pas s'ouvrent en menu.
/// </summary>
internal sealed class BarreFavoris : Control
{
    /// <summary>
    /// Supplies the bookmark array and receives every action: menus, context menu and opening a
    /// page.
    /// </summary>
    private readonly Navigateur nav;
    /// <summary>
    /// Font used only for the folder and page glyphs. It is a public field, so whoever owns the bar
    /// can swap it.
    /// </summary>
    public Font Glyphes = SystemFonts.DefaultFont;
    private List<JsonObject> elements = [];
    /// <summary>
    /// Rebuilt on each paint, so an index here is only meaningful until the next paint.
    /// </summary>
    private readonly List<(JsonObject X, Rectangle R)> places = [];
    private List<JsonObject> debordes = [];
    /// <summary>
    /// Bounds of the » button, or Rectangle.Empty when nothing overflows.
    /// </summary>
    private Rectangle suite;
    private string? lu;                         // contenu des favoris, pour
                                                // ne les relire que s'ils changent
    private readonly ToolTip infobulle = new();
    /// <summary>
    /// Hovered index into places, -2 for the » button, -1 for nothing; OnPaint compares it to the
    /// loop index.
    /// </summary>
    private int survol = -1;
    private static readonly System.Net.Http.HttpClient Http = new()
        { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// A null value means a download is pending or produced no image; either way the entry is never
    /// requested again.
    /// </summary>
    private static readonly Dictionary<string, Image?> Icones = [];

    public BarreFavoris(Navigateur nav)
    {
        this.nav = nav;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = DA.Fond;
        AccessibleName = "Barre de favoris";
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 GARVADEX-Navigateur");
    }

    private void Relire()
    {
        // Comparing the serialized text avoids rebuilding the list on every paint when the
        // bookmarks are unchanged.
        var tableau = nav.Raccourcis();
        var texte = tableau.ToJsonString();
        if (texte == lu)
            return;
        lu = texte;
        // Entries that are not JSON objects are dropped.
        elements = tableau.OfType<JsonObject>().ToList();
    }

    private static bool EstDossier(JsonObject x) => (string?)x["type"] == "dossier";
    private static string Nom(JsonObject x) => (string?)x["nom"] ?? "";
    private static string Url(JsonObject x) => (string?)x["url"] ?? "";

    // Icone de l'hote du favori : favicon.ico chez lui, mis en cache, chargé
    // en arrière-plan. Null en attendant — le glyphe « page » prend le relais.
    private Image? Icone(string url)
    {
        // A relative or unparsable address gets no favicon and keeps the page glyph.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) is false)
            return null;
        var hote = u.Host;
        lock (Icones)
        {
            if (Icones.TryGetValue(hote, out var enCache))
                return enCache;
            // Claiming the host before the task starts stops repeated paints from launching a
            // second download for the same host.
            Icones[hote] = null;        // marquée en cours de chargement
        }
        _ = Task.Run(async () =>
        {
            Image? image = null;
            try
            {
                var octets = await Http.GetByteArrayAsync($"{u.Scheme}://{hote}/favicon.ico");
                using var ms = new MemoryStream(octets);
                // L'icône de la taille la plus proche de 16 px ; à défaut,
                // une image ordinaire ramenée à 16x16.
                try
                {
                    // Picks the size nearest 16x16 from an .ico; data in another format throws and
                    // falls through to the plain image path.
                    using var ico = new Icon(ms, 16, 16);
                    image = ico.ToBitmap();
                }
                catch
                {
                    // Rewinds because the failed Icon constructor may have consumed part of the
                    // stream.
                    ms.Position = 0;
                    using var b = Image.FromStream(ms);
                    image = new Bitmap(b, 16, 16);
                }
            }
            catch { }
            // On failure the null marker stays, so the host keeps the page glyph.
            if (image is null) return;
            lock (Icones)
                Icones[hote] = image;
            // The task runs off the UI thread, so Invalidate is posted through BeginInvoke, and
            // only once a window handle exists.
            if (IsHandleCreated)
                BeginInvoke(new Action(Invalidate));
        });
        return null;
    }

    // Largeur du texte + marges + glyphe, dans les limites de la barre.
    private Size Mesure(JsonObject x) => new(
        Math.Min(TextRenderer.MeasureText(Nom(x), Font).Width, DA.S(this, 150))
            + DA.S(this, 48),
        Height - DA.S(this, 8));

    /// <summary>
    /// Layout and drawing happen together here. An item is skipped and not stopped at, so a short
    /// bookmark after one that overflowed can still be placed.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Separator along the bottom edge.
        using (var p = new Pen(DA.Filet))
            g.DrawLine(p, 0, Height - 1, Width, Height - 1);

        Relire();
        places.Clear();
        debordes = [];
        var x = DA.S(this, 10);
        // Reserves 40 scaled pixels on the right. With Width 800 at 100%, fin is 760, and an item
        // starting at x 700 that is 70 wide overflows because 770 is greater than 760.
        var fin = Width - DA.S(this, 40);            // place pour le bouton »
        foreach (var f in elements)
        {
            var t = Mesure(f);
            if (x + t.Width > fin)
            {
                debordes.Add(f);                    // le lien ne tient pas : dans le menu »
                continue;
            }
            places.Add((f, new Rectangle(x, DA.S(this, 4), t.Width, t.Height)));
            // Two pixels of gap between items.
            x += t.Width + DA.S(this, 2);
        }
        // Le bouton » n'est posé que s'il y a de quoi y mettre.
        suite = debordes.Count > 0
            ? new Rectangle(Width - DA.S(this, 36), DA.S(this, 4),
                DA.S(this, 28), Height - DA.S(this, 8))
            : Rectangle.Empty;

        const TextFormatFlags fl = TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine;
        const TextFormatFlags centre = TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        for (var i = 0; i < places.Count; i++)
        {
            var (f, r) = places[i];
            if (i == survol)
                using (var p = DA.Arrondi(r, DA.S(this, 7)))
                using (var b = new SolidBrush(DA.Survol))
                    g.FillPath(b, p);
            // Icone : favicon de l'hote, glyphe « page » en attendant ; les
            // dossiers gardent leur glyphe de dossier.
            var ic = new Rectangle(r.X + DA.S(this, 9),
                r.Y + (r.Height - DA.S(this, 16)) / 2, DA.S(this, 16), DA.S(this, 16));
            // Folders always show the folder glyph. Other bookmarks show their favicon once cached
            // and the page glyph until then.
            if (EstDossier(f))
                TextRenderer.DrawText(g, "\uE8B7", Glyphes, ic, DA.BraiseClaire, centre);
            else if (Icone(Url(f)) is { } favicon)
                g.DrawImage(favicon, ic);
            else
                TextRenderer.DrawText(g, "\uE774", Glyphes, ic, DA.Cendre, centre);
            // The text area runs from 7 px after the icon to 14 px before the item's right edge
            // and is cut with an ellipsis.
            TextRenderer.DrawText(g, Nom(f), Font,
                new Rectangle(ic.Right + DA.S(this, 7), r.Y, r.Right - ic.Right - DA.S(this, 14), r.Height),
                DA.Etiquette, fl);
        }
        if (suite.IsEmpty is false)
        {
            if (survol == -2)
                using (var p = DA.Arrondi(suite, DA.S(this, 7)))
                using (var b = new SolidBrush(DA.Survol))
                    g.FillPath(b, p);
            TextRenderer.DrawText(g, "»", Font, suite, DA.Brume,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // Hint text when there are no bookmarks.
        if (elements.Count == 0)
            TextRenderer.DrawText(g, "Clique sur l'étoile de la barre d'adresse pour ajouter une page ici.",
                Font, new Rectangle(DA.S(this, 14), 0, Width, Height), DA.Eteint, fl);
    }

    /// <summary>
    /// Returns -1 when the point is over no placed item, including the » button.
    /// </summary>
    private int Index(Point p) => places.FindIndex(x => x.R.Contains(p));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = Index(e.Location);
        // The » button counts only when no item is under the cursor.
        if (i < 0 && suite.Contains(e.Location)) i = -2;
        if (i == survol)
            return;
        survol = i;
        Cursor = i == -1 ? Cursors.Default : Cursors.Hand;
        // Folders show their name as the tooltip and links show their URL; the » button and empty
        // space clear it.
        infobulle.SetToolTip(this, i >= 0 ? (EstDossier(places[i].X) ? Nom(places[i].X) : Url(places[i].X)) : null);
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        survol = -1;
        infobulle.SetToolTip(this, null);
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var i = Index(e.Location);
        // Bottom-left corner of the clicked item, or of the » button, in screen coordinates, where
        // a menu drops down. It is computed before knowing whether anything was hit.
        var ou = PointToScreen(new Point(i < 0 ? suite.X : places[i].R.X, Height));
        if (i < 0)                              // le » : le menu des débordés
        {
            // Only a left click inside an existing » button opens the overflow menu; any other
            // miss does nothing.
            if (suite.IsEmpty is false && suite.Contains(e.Location) && e.Button == MouseButtons.Left)
                nav.MenuFavoris(debordes, ou);
            return;
        }
        var x = places[i].X;
        // A right click on any item, folder or link, opens that item's context menu at the cursor.
        if (e.Button == MouseButtons.Right) { nav.MenuFavori(x, PointToScreen(e.Location)); return; }
        // A folder's children come from its "elements" array; a missing or non-array value gives
        // an empty menu.
        if (EstDossier(x))
            nav.MenuFavoris((x["elements"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [],
                ou);
        else
            nav.OuvrirFavori(Url(x), e.Button == MouseButtons.Middle
                || ModifierKeys.HasFlag(Keys.Control));
    }
}
