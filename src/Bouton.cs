/*
 * Three owner-drawn WinForms controls for a toolbar. Bouton paints a glyph, a rounded hover
 * background and an optional dot indicator, and it ignores clicks while disabled. Champ wraps a
 * borderless TextBox and an optional star Bouton inside a rounded frame, and it selects the whole
 * text on focus. Bulle is a notification banner: Montrer sets its text, size and deadline, then
 * repeated Animer calls from the owning Navigateur slide it in, hold it and slide it out. The
 * state changes in Bulle call nav.Animer, which asks the Navigateur to keep ticking.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Garvadex;

/// <summary>Bouton doux de la barre d'outils : un glyphe, un fond arrondi au survol, un témoin possible.</summary>
sealed class Bouton : Control
{
    private string glyphe;
    private string aide;
    private bool survol;
    private bool temoin;
    private Color? teinte;
    private bool actif = true;
    /// <summary>
    /// One tooltip instance is shared by every Bouton, so each button registers its own text on it
    /// under its own key.
    /// </summary>
    private static readonly ToolTip Infobulle = new();

    public Bouton(string glyphe, string aide)
    {
        this.glyphe = glyphe;
        this.aide = aide;
        DoubleBuffered = true;
        BackColor = DA.Fond;
        Cursor = Cursors.Hand;
        AccessibleName = aide;
        AccessibleRole = AccessibleRole.PushButton;
        Infobulle.SetToolTip(this, aide);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Glyphe { get => glyphe; set { if (glyphe != value) { glyphe = value; Invalidate(); } } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Actif { get => actif; set { if (actif != value) { actif = value; Invalidate(); } } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Temoin { get => temoin; set { if (temoin != value) { temoin = value; Invalidate(); } } }

    /// <summary>Témoin qui pulse.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Clignote { get; set; }

    /// <summary>Couleur du glyphe ; par défaut brume, braise claire quand le témoin est allumé.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color? Teinte { get => teinte; set { teinte = value; Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Aide
    {
        get => aide;
        set { aide = value; AccessibleName = value; Infobulle.SetToolTip(this, value); }
    }

    protected override void OnMouseEnter(EventArgs e) { survol = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { survol = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// While disabled, the click is swallowed, so Click handlers never run even though the hover
    /// cursor stays.
    /// </summary>
    protected override void OnClick(EventArgs e) { if (actif) base.OnClick(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (survol && actif)
            using (GraphicsPath gp = DA.Arrondi(new Rectangle(0, 0, Width - 1, Height - 1), DA.S(this, 8), false))
            using (SolidBrush h = new(DA.Survol)) g.FillPath(h, gp);
        // Glyph colour priority: a disabled button always uses Eteint. Otherwise an explicit
        // Teinte wins, then BraiseClaire when the indicator is lit, then Brume.
        Color coul = actif ? (teinte ?? (temoin ? DA.BraiseClaire : DA.Brume)) : DA.Eteint;
        TextRenderer.DrawText(g, glyphe, Font, ClientRectangle, coul,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Clignote has no Invalidate in its setter, and the pulse phase is read from
        // Environment.TickCount at paint time. As a result, the dot only pulses when something
        // else repaints the button.
        if (temoin || Clignote)
        {
            // The sine keeps alpha between 10 and 250, so the pulse never fully disappears. For
            // example, sin = 1 gives 250 with a halo of 83, and sin = -1 gives 10 with a halo of
            // 3. A steady indicator uses 255, and its halo uses 85.
            int alpha = Clignote ? (int)(130 + 120 * Math.Sin(Environment.TickCount / 160.0)) : 255;
            int d = DA.S(this, 5);
            using (SolidBrush h = new(Color.FromArgb(alpha / 3, DA.Braise)))
            using (SolidBrush b = new(Color.FromArgb(Math.Clamp(alpha, 0, 255), DA.Braise)))
            { g.FillEllipse(h, Width - DA.S(this, 9) - d / 2, DA.S(this, 6) - d / 2, d * 2, d * 2); g.FillEllipse(b, Width - DA.S(this, 9), DA.S(this, 6), d, d); }
        }
    }
}

/// <summary>Champ de saisie arrondi : le texte est tout sélectionné à la prise du focus.</summary>
sealed class Champ : Panel
{
    public readonly TextBox Saisie;
    public readonly Bouton Etoile;

    public Champ()
    {
        Saisie = new TextBox { BorderStyle = BorderStyle.None, BackColor = DA.Nuit, ForeColor = DA.Brume, AccessibleName = "Barre d'adresse" };
        Etoile = new Bouton("\uE734", "Ajouter à l'accueil") { BackColor = DA.Nuit, Visible = false };
        DoubleBuffered = true;
        BackColor = DA.Fond;
        Cursor = Cursors.IBeam;
        Controls.Add(Saisie);
        Controls.Add(Etoile);
        // SelectAll is posted with BeginInvoke rather than called directly, so it runs after the
        // focus change has been processed. Without this, a mouse click that gave the focus could
        // put the caret back and undo the selection.
        Saisie.GotFocus += (_, _) => { Invalidate(); BeginInvoke(new Action(Saisie.SelectAll)); };
        Saisie.LostFocus += (_, _) => Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int p = DA.S(this, 14);
        // Room for the star is reserved only while it is visible. Toggling Etoile.Visible
        // therefore needs a new layout pass to resize the text box.
        int zone = Etoile.Visible ? DA.S(this, 30) : 0;
        Etoile.SetBounds(Width - DA.S(this, 34), (Height - DA.S(this, 28)) / 2, DA.S(this, 28), DA.S(this, 28));
        // The width is clamped to zero so a very narrow Champ does not produce a negative TextBox
        // width.
        Saisie.SetBounds(p, (Height - Saisie.Height) / 2, Math.Max(0, Width - 2 * p - zone), Saisie.Height);
    }

    /// <summary>
    /// A click anywhere on the frame, including the padding around the TextBox, moves focus into
    /// the text box.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Saisie.Focus(); base.OnMouseDown(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath gp = DA.Arrondi(new Rectangle(0, 0, Width - 1, Height - 1), DA.S(this, 10), false);
        using SolidBrush fond = new(DA.Nuit); g.FillPath(fond, gp);
        using Pen filet = new(Saisie.Focused ? Color.FromArgb(180, DA.BraiseClaire) : DA.Filet);
        g.DrawPath(filet, gp);
    }
}

/// <summary>Bandeau de notification qui glisse en haut à droite, avec une action facultative.</summary>
sealed class Bulle : Control
{
    private readonly Navigateur nav;
    private string texte = "", action = "";
    private Action surAction;
    private float y, cible;
    private DateTime cacherA = DateTime.MaxValue;

    public Bulle(Navigateur nav)
    {
        this.nav = nav;
        DoubleBuffered = true;
        Visible = false;
        BackColor = DA.Nuit;
        Cursor = Cursors.Default;
    }

    /// <summary>
    /// The action badge is right-aligned: it is the label width plus 20 wide, sits 14 from the
    /// right edge and is inset 10 vertically. With no action label, it is Empty and clicks never
    /// hit it.
    /// </summary>
    private Rectangle ZoneAction => action.Length == 0 ? Rectangle.Empty
        : new Rectangle(Width - DA.S(this, 14) - Mesure(action).Width - DA.S(this, 20), DA.S(this, 10), Mesure(action).Width + DA.S(this, 20), Height - DA.S(this, 20));

    private Size Mesure(string t) => TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPadding);

    public void Montrer(string message, string libelleAction = "", Action quandAction = null)
    {
        texte = message; action = libelleAction; surAction = quandAction;
        // Montrer reads Parent.Width directly, so it must only be called once the banner has a
        // parent. The width fits the text, plus the badge when there is one, but never exceeds the
        // parent width minus 32.
        int largeur = Math.Min(Parent.Width - DA.S(this, 32), Mesure(texte).Width + (action.Length > 0 ? Mesure(action).Width + DA.S(this, 44) : 0) + DA.S(this, 76));
        Size = new Size(largeur, DA.S(this, 48));
        // The banner starts fully above the top edge (y = -Height) and slides down to 14.
        y = -Height; cible = DA.S(this, 14);
        // A banner with an action stays up for 9 seconds; a plain one stays for 5.
        cacherA = DateTime.Now.AddSeconds(action.Length > 0 ? 9 : 5);
        Placer();
        Visible = true;
        BringToFront();
        Invalidate();
        nav.Animer();
    }

    public void Placer()
    {
        if (Parent == null) return;
        Location = new Point(Parent.Width - Width - DA.S(this, 16), (int)y);
    }

    /// <summary>Glisse le bandeau vers sa cible et le retire à l'échéance. Vrai s'il doit encore être animé.</summary>
    public bool Animer(bool fluide)
    {
        if (!Visible) return false;
        if (DateTime.Now > cacherA) cible = -Height - DA.S(this, 4);
        float avant = y;
        // Each smooth step covers 20% of the remaining distance. For example, y = -48 toward 14
        // moves to -35.6 on the first step. When not smooth, it jumps straight to the target.
        y = fluide ? y + (cible - y) * 0.20f : cible;
        // Within 0.6 of the target, y snaps onto it so the easing ends exactly.
        if (Math.Abs(cible - y) < 0.6f) y = cible;
        Placer();
        if (y <= -Height && cible < 0) { Visible = false; return false; }
        // cacherA is never reset to MaxValue after Montrer, so this keeps returning true until the
        // banner hides itself above.
        return y != avant || cacherA != DateTime.MaxValue;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = ZoneAction.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (ZoneAction.Contains(e.Location)) surAction?.Invoke();
        // Any click, on the badge or elsewhere, makes the deadline now, so the next Animer sends
        // the banner upward. The action runs first, and only when the badge was hit.
        cacherA = DateTime.Now;
        nav.Animer();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(DA.Nuit);
        using GraphicsPath cadre = DA.Arrondi(new Rectangle(0, 0, Width - 1, Height - 1), DA.S(this, 12), false);
        using (SolidBrush noir = new(DA.Fond)) g.FillPath(noir, cadre);
        using (Pen filet = new(DA.Filet)) g.DrawPath(filet, cadre);
        using (SolidBrush braise = new(DA.Braise)) g.FillEllipse(braise, DA.S(this, 16), Height / 2 - DA.S(this, 3), DA.S(this, 6), DA.S(this, 6));
        Rectangle zone = ZoneAction;
        // The text stops 8 before the badge, or before the right edge when there is no badge. Long
        // messages are cut with an ellipsis, and NoPrefix keeps '&' literal.
        TextRenderer.DrawText(g, texte, Font, new Rectangle(DA.S(this, 32), 0, (zone.IsEmpty ? Width : zone.X) - DA.S(this, 40), Height), DA.Brume,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (!zone.IsEmpty)
            using (GraphicsPath badge = DA.Arrondi(zone, DA.S(this, 8), false))
            using (SolidBrush fond = new(Color.FromArgb(60, DA.Braise))) { g.FillPath(fond, badge); TextRenderer.DrawText(g, action, Font, zone, DA.BraiseClaire, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); }
    }
}
