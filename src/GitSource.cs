namespace EvnoVo.Core;

/// <summary>
/// Os canais que o servidor do launcher publica, cada um seguindo um ref do git; o estável vem primeiro.
/// </summary>
public static class GitSource
{
    public static readonly IReadOnlyList<Channel> Channels =
    [
        new("estavel", "Stable", "main"),
        new("teste", "Test", "teste"),
    ];

    /// <summary>Um Id que não é de canal nenhum lança KeyNotFoundException.</summary>
    public static Channel ChannelFromId(string id) =>
        Channels.FirstOrDefault(channel => channel.Id == id)
            ?? throw new KeyNotFoundException("unknown channel: " + id);

    /// <summary>{Server}{ref}/manifest.json do canal da configuração.</summary>
    public static Uri ManifestUrl(Settings settings) =>
        new(new Uri(settings.Server), ChannelFromId(settings.Channel).Ref + "/" + PlayerSync.ManifestName);
}
