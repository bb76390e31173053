namespace EvnoVo.Core;

/// <summary>A marca do launcher.</summary>
public static class Brand
{
    /// <summary>O nome do servidor.</summary>
    public const string Name = "Zensarel";

    /// <summary>O nome do launcher.</summary>
    public const string LauncherName = "EvnoVo";

    /// <summary>O servidor, como a ajuda o nomeia.</summary>
    public const string OfficialServer = "official server";
}
