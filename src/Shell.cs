namespace EvnoVo.Core;

/// <summary>Qual janela o launcher abre.</summary>
public enum Shell
{
    /// <summary>A janela nova, desenhada em web.</summary>
    Web,

    /// <summary>A janela clássica, em WPF.</summary>
    Classic,
}
