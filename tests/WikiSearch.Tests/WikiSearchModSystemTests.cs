using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.StandIn;
using WikiSearch;
using Xunit;

public class WikiSearchModSystemTests
{
    [Fact]
    public void LoadsOnTheClientOnlyAndKTogglesTheDialogUntilUnloaded()
    {
        ClientApi api = new();
        WikiSearchModSystem mod = new();
        Assert.False(mod.ShouldLoad(EnumAppSide.Server));
        Assert.True(mod.ShouldLoad(EnumAppSide.Client));
        mod.StartClientSide(api);
        Assert.Equal(GlKeys.K, api.Input.HotKey("wikisearch-toggle"));
        Assert.Equal("Toggle Wiki Search window", api.Input.HotkeyNames["wikisearch-toggle"]);

        // Starts true so the test sees opening the dialog clear it and closing restore it.
        api.Input.MouseWorldInteractAnyway = true;
        Assert.True(api.Input.PressKey(GlKeys.K));
        GuiDialog dialog = Assert.Single(api.Gui.OpenedGuis);
        Assert.False(api.Input.MouseWorldInteractAnyway);
        Assert.True(api.Input.PressKey(GlKeys.K));
        Assert.Empty(api.Gui.OpenedGuis);
        Assert.True(api.Input.MouseWorldInteractAnyway);

        // Reopens the dialog to check that closing through the title bar also restores mouse
        // interaction.
        api.Input.PressKey(GlKeys.K);
        dialog.SingleComposer.Elements.OfType<GuiElementDialogTitleBar>().Single().Close();
        Assert.False(dialog.IsOpened());
        Assert.True(api.Input.MouseWorldInteractAnyway);

        mod.Dispose();
        Assert.False(api.Input.PressKey(GlKeys.K));
        Assert.Empty(api.Gui.OpenedGuis);
    }
}
