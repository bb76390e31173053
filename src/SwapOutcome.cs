namespace EvnoVo.Core;

/// <summary>O termo que a troca do launcher devolve.</summary>
public enum SwapOutcome
{
    /// <summary>A troca entrou e o launcher reabre nela.</summary>
    Updated,

    /// <summary>A troca caiu e o rollback pôs o launcher de volta.</summary>
    RolledBack,
}
