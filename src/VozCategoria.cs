namespace DinguPet;

/// <summary>
/// As falas do Dingu, uma por pasta de <see cref="DinguVoz"/> e na mesma ordem: o valor é o índice
/// da pasta, e é ele que vai pelo VozClientRpc.
/// </summary>
public enum VozCategoria
{
    Acordar, Seguir, Ficar, Vindo, Pegar,
    Largar, Recusar, Tombo, Ajudado, Sozinho,
    Sino, Luto, Altar, Danca, Murmurio, Sermao,

    /// <summary>O que ele murmura nos passeios (TalvezCantar): a pasta do murmúrio.</summary>
    Passeio = Murmurio,
}
