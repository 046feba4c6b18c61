/*
 * Loads only on the client, where it builds one search dialog at start-up and binds K, with no
 * modifiers, to a handler that opens or closes it. Disposal releases the dialog and clears the
 * field so later key presses do nothing.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace WikiSearch;

public sealed class WikiSearchModSystem : ModSystem
{
    private WikiSearchDialog? dialog;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        this.dialog = new WikiSearchDialog(api);
        api.Input.RegisterHotKey(
            WikiSearchDialog.HotKeyCode,
            "Toggle Wiki Search window",
            GlKeys.K,
            HotkeyType.CharacterControls,
            altPressed: false,
            ctrlPressed: false,
            shiftPressed: false
        );
        api.Input.SetHotKeyHandler(WikiSearchDialog.HotKeyCode, ToggleDialog);
    }

    public override void Dispose()
    {
        this.dialog?.Dispose();
        this.dialog = null;
        base.Dispose();
    }

    private bool ToggleDialog(KeyCombination keyCombination)
    {
        // With no dialog, as after Dispose, the handler returns false instead of true, so the key
        // press is reported as not handled.
        if (this.dialog == null) return false;
        if (this.dialog.IsOpened()) this.dialog.TryClose();
        else this.dialog.TryOpen();
        return true;
    }
}
