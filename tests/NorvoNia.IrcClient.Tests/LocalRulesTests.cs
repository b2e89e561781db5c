/*
 * Unit tests for three local pieces that need no server. FixedIrcPolicy refuses the slash commands
 * that would leave or change the channel. FunCommandService.TryExpand turns a !-command into a
 * finished chat line. The settings and script services save data that a second service instance
 * must read back. Every case here runs in-process, and each storage test writes through one
 * instance and checks the values through a fresh one.
 */
using NorvoNia.IrcClient.Models;
using NorvoNia.IrcClient.Services;
using Xunit;

namespace NorvoNia.IrcClient.Tests;

public class FixedIrcPolicyTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so this policy carries nothing from one
    /// case to the next.
    /// </summary>
    private readonly FixedIrcPolicy _policy = new();

    [Fact]
    public void EachBlockedCommandIsRefusedWithItsReason()
    {
        // Each blocked command is tried with leading spaces and an argument, so the check must
        // trim the input and match only the command word. The expected reason names the command in
        // upper case: join gives /JOIN.
        foreach (var command in new[] { "join", "part", "server", "connect", "disconnect", "raw", "quote" })
        {
            Assert.False(_policy.IsAllowedUserInput($"  /{command} #elders", out var reason));
            Assert.Equal($"/{command.ToUpperInvariant()} is uitgeschakeld. Deze client blijft altijd op #NorvoNia.", reason);
        }
    }

    [Fact]
    public void PlainTextAndActionsPass()
    {
        // The word join inside plain text must pass, and so must /me. Only the listed commands are
        // blocked, and an allowed input leaves reason null.
        Assert.True(_policy.IsAllowedUserInput("hallo allemaal, join ons!", out var reason));
        Assert.Null(reason);
        Assert.True(_policy.IsAllowedUserInput("/me zwaait", out reason));
        Assert.Null(reason);
    }
}

public class FunCommandServiceTests
{
    [Fact]
    public void TargetIsFilledInAndEveryoneWhenNoneIsGiven()
    {
        // The word after the command becomes the target, and the sender nick is filled in. With no
        // word the target falls back to iedereen. The upper-case !KNUFFEL shows that the command
        // name is matched without regard to case.
        Assert.True(FunCommandService.TryExpand("!knuffel Piet", "Anna", out var withTarget));
        Assert.Equal("🤗 Anna geeft Piet een dikke knuffel! ❤\uFE0F", withTarget);

        Assert.True(FunCommandService.TryExpand("!KNUFFEL", "Anna", out var withoutTarget));
        Assert.Equal("🤗 Anna geeft iedereen een dikke knuffel! ❤\uFE0F", withoutTarget);
    }

    [Fact]
    public void UnknownCommandsAndPlainTextAreLeftAlone()
    {
        // An unknown !-command and text without a leading ! both return false and hand back the
        // input unchanged. A caller can therefore send the out value either way.
        Assert.False(FunCommandService.TryExpand("!bestaatniet Piet", "Anna", out var unknown));
        Assert.Equal("!bestaatniet Piet", unknown);
        Assert.False(FunCommandService.TryExpand("gewoon een zin", "Anna", out var plain));
        Assert.Equal("gewoon een zin", plain);
    }

    [Fact]
    public void RandomValuesAreStableForTheSameKey()
    {
        // The fourth argument is a key. The same key must give the same text, and the {RANDOM1}
        // placeholder must be replaced by a value.
        Assert.True(FunCommandService.TryExpand("!iq Piet", "Anna", out var first, "msg-1"));
        Assert.True(FunCommandService.TryExpand("!iq Piet", "Anna", out var again, "msg-1"));
        Assert.Equal(first, again);
        Assert.DoesNotContain("{RANDOM1}", first);

        // Twenty keys, msg-0 to msg-19, must yield at least two distinct texts. This shows that
        // the random value depends on the key.
        var values = Enumerable.Range(0, 20)
            .Select(i => { FunCommandService.TryExpand("!iq Piet", "Anna", out var text, "msg-" + i); return text; })
            .Distinct()
            .Count();
        Assert.True(values > 1, "another key gives another number");
    }
}

public class LocalStorageTests
{
    [Fact]
    public void SettingsSaveThenLoadKeepsTheValues()
    {
        var service = new ClientSettingsService();
        var settings = service.Load();
        // Fields of three kinds are changed, so the round trip covers strings, an int and a bool.
        settings.ThemePreset = "ocean";
        settings.ChatZoomPercent = 130;
        settings.LastGuestName = "Zonnetje";
        settings.Top1000VsExpanded = false;
        service.Save(settings);

        // A new service instance must load what the first one saved.
        var loaded = new ClientSettingsService().Load();
        Assert.Equal("ocean", loaded.ThemePreset);
        Assert.Equal(130, loaded.ChatZoomPercent);
        Assert.Equal("Zonnetje", loaded.LastGuestName);
        Assert.False(loaded.Top1000VsExpanded);
    }

    [Fact]
    public void BackgroundImageImportRefusesOtherExtensions()
    {
        var service = new ClientSettingsService();
        // A random file name in the temp folder keeps runs from colliding.
        var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(source, "geen afbeelding");

        // A .txt source is refused with an InvalidOperationException that carries the user-facing
        // message.
        var error = Assert.Throws<InvalidOperationException>(() => service.ImportBackgroundImage(source, "chat"));
        Assert.Equal("Gebruik JPG, PNG, BMP of GIF als achtergrond.", error.Message);

        // The extension is accepted in upper case. Four PNG signature bytes are the whole file
        // content here.
        var png = Path.ChangeExtension(source, ".PNG");
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47]);
        // The name chat/../x comes back as chatx.png: the slashes and dots are dropped and the
        // extension is lower-cased.
        var imported = service.ImportBackgroundImage(png, "chat/../x");
        Assert.Equal("chatx.png", Path.GetFileName(imported));
        Assert.True(File.Exists(imported));
    }

    [Fact]
    public void ScriptsSaveThenLoadKeepsThem()
    {
        // The second entry sets MatchMode and Enabled differently from the first, so the round
        // trip covers them too. Id is not set here, so the entry gets it on creation and it must
        // survive the save.
        var scripts = new List<LocalScriptEntry>
        {
            new() { Kind = LocalScriptKind.Alias, Name = "Groet", Trigger = "hoi", Response = "Hoi $nick!" },
            new() { Kind = LocalScriptKind.AutoReply, Name = "Welkom", Trigger = "hallo", Response = "Welkom!", MatchMode = "starts", Enabled = false }
        };
        new LocalScriptService().Save(scripts);

        var loaded = new LocalScriptService().Load();
        // Entries are compared by index, so Load must keep the saved order.
        Assert.Equal(2, loaded.Count);
        Assert.Equal(scripts[0].Id, loaded[0].Id);
        Assert.Equal(LocalScriptKind.Alias, loaded[0].Kind);
        Assert.Equal("Hoi $nick!", loaded[0].Response);
        Assert.Equal(LocalScriptKind.AutoReply, loaded[1].Kind);
        Assert.Equal("starts", loaded[1].MatchMode);
        Assert.False(loaded[1].Enabled);
    }
}
