namespace EvnoVo.Core;

/// <summary>
/// Quais blocos a janela principal mostra numa largura e altura da janela.
/// Calculado a partir do tamanho atual da janela.
/// </summary>
public sealed record LayoutPlan(bool TwoColumns, int NewsColumns, int StatusColumns, int RateColumns, int UpdateColumns, bool DockRealm, bool DockProgress, bool CompactHero, bool HeroMark, bool StackedCard);

public static class ResponsiveLayout
{
    /// <summary>
    /// The smallest window these breakpoints are meant to cover.
    /// </summary>
    public const double MinimumWidth = 640;
    public const double MinimumHeight = 480;

    /// <summary>
    /// Each block has its own width breakpoint, so a window of 900 by 700 gets one news column,
    /// five rate columns, a docked progress bar and a compact hero.
    /// </summary>
    public static LayoutPlan For(double width, double height) => new(
        TwoColumns: width >= 1240,
        NewsColumns: width >= 980 ? 3 : 1,
        StatusColumns: width >= 980 ? 4 : 2,
        RateColumns: width >= 780 ? 5 : 3,
        UpdateColumns: width >= 820 ? 4 : 2,
        DockRealm: width >= 1000,
        DockProgress: width >= 760,
        CompactHero: width < 900 || height < 720,
        HeroMark: height >= 560,
        StackedCard: width < 860);
}
