using GameNetcodeStuff;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace DinguPet;

/// <summary>
/// Botão dos usuários do InputUtils: cada um remapeia pelo próprio menu de controles do Lethal
/// Company, sem precisar abrir config nem reiniciar
/// </summary>
public class DinguInput : LcInputActions
{
    [InputAction("<Keyboard>/j", Name = "Call Dingu")]
    public InputAction ChamarDingu { get; set; }

    /// <summary>Liga o atalho; devolve false se a ação ainda não existe</summary>
    public bool Ligar()
    {
        if (ligado)
        {
            return true;
        }
        // It returns false so the caller can try again once the action exists.
        if (ChamarDingu == null)
        {
            return false;
        }
        // The ligado guard adds the handler only once, because a second subscription would call
        // Chamar twice per press.
        ChamarDingu.performed += _ => Chamar();
        ligado = true;
        return true;
    }

    /// <summary>Chama o Dingu pro jogador local, se ele estiver livre pra isso</summary>
    private static void Chamar()
    {
        PlayerControllerB mim = GameNetworkManager.Instance?.localPlayerController;
        // The key is ignored while dead, typing in chat, at the terminal or in the quick menu, so
        // it doesn't fire while writing.
        if (mim == null || !mim.isPlayerControlled || mim.isPlayerDead || mim.isTypingChat || mim.inTerminalMenu || mim.quickMenuManager.isMenuOpen)
        {
            return;
        }
        DinguAI d = DinguAI.Current;
        if (d == null)
        {
            HUDManager.Instance?.DisplayTip("Dingu", "Dingu is asleep on his altar.");
            return;
        }
        d.ChamarDoLocal(mim);
    }

    private bool ligado;
}
