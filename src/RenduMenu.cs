/*
 * Paints drop-down menus in flat DA colors. The nested color table sends every gradient, border
 * and highlight to a single solid color, and the overrides recolor text and arrows and draw check
 * marks as rings.
 */
using System.Drawing.Drawing2D;

namespace Garvadex;

/// <summary>
/// Rendu des menus déroulants : couleurs plates, pas de dégradé Windows.
/// </summary>
internal sealed class RenduMenu : ToolStripProfessionalRenderer
{
    public RenduMenu() : base(new Couleurs()) => RoundedEdges = false;

    /// <summary>
    /// Begin, middle and end of each gradient share one color, so the gradients come out flat.
    /// </summary>
    private sealed class Couleurs : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => DA.Fond;
        public override Color ImageMarginGradientBegin => DA.Fond;
        public override Color ImageMarginGradientMiddle => DA.Fond;
        public override Color ImageMarginGradientEnd => DA.Fond;
        public override Color MenuBorder => DA.Filet;
        public override Color MenuItemBorder => DA.Survol;
        public override Color MenuItemSelected => DA.Survol;
        public override Color MenuItemSelectedGradientBegin => DA.Survol;
        public override Color MenuItemSelectedGradientEnd => DA.Survol;
        public override Color MenuItemPressedGradientBegin => DA.Survol;
        public override Color MenuItemPressedGradientEnd => DA.Survol;
        public override Color SeparatorDark => DA.Filet;
        public override Color SeparatorLight => DA.Fond;
        public override Color CheckBackground => DA.Fond;
        public override Color CheckSelectedBackground => DA.Survol;
        public override Color CheckPressedBackground => DA.Survol;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are dimmed with DA.Eteint.
        e.TextColor = e.Item.Enabled ? DA.Brume : DA.Eteint;
        base.OnRenderItemText(e);
    }
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = DA.Cendre;
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// The base method is not called, so the default check mark is replaced by a ring 2 px larger
    /// than the image area, with the item's image drawn on top if it has one.
    /// </summary>
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        using var p = new Pen(DA.Brume, 1.5f);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawEllipse(p, Rectangle.Inflate(e.ImageRectangle, 2, 2));
        if (e.Image is not null)
            e.Graphics.DrawImage(e.Image, e.ImageRectangle);
    }
}
