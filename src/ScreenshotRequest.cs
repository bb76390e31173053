using System.Globalization;

namespace EvnoVo.Core;

/// <summary>
/// Pedido de captura de tela de uma página, vindo da linha de comando:
/// sem tamanho, maximizada ("max") ou com largura e altura ("1280x720").
/// </summary>
public sealed record ScreenshotRequest(string Page, string Output, double? Width, double? Height, bool Maximized)
{
    public static ScreenshotRequest? Parse(string[] arguments)
    {
        // Accepts only "--screenshot page output" with an optional fourth mode argument; any other
        // shape returns null.
        if (arguments is null || arguments.Length < 3 || arguments[0] != "--screenshot" || arguments.Length > 4) return null;
        string page = arguments[1], output = arguments[2];
        var mode = arguments.Skip(3).ToArray();
        if (mode.Length == 0) return new(page, output, null, null, false);
        if (mode[0] == "max") return new(page, output, null, null, true);
        var size = mode[0].Split('x');
        // Integer style only, so "1280.5x720" is rejected, as is any size outside 640x480 to
        // 7680x4320.
        return size.Length == 2 && double.TryParse(size[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) &&
            double.TryParse(size[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height) && width is >= ResponsiveLayout.MinimumWidth and <= 7680 && height is >= ResponsiveLayout.MinimumHeight and <= 4320
            ? new(page, output, width, height, false) : null;
    }
}
