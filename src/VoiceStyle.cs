namespace DinguPet;

/// <summary>
/// Como o Dingu fala (config "Voice style"): Voice toca a pasta de cada fala; Organ toca só os
/// takes genéricos da pasta "fala".
/// </summary>
public enum VoiceStyle
{
    Voice,
    Organ,
}
