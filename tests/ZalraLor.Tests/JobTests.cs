using System.IO;
using System.Linq;
using Xunit;

namespace ZalraLor.Tests;

/// <summary>One test for each job the mod does, through the mod as the server starts it.</summary>
public class JobTests
{
    [Fact]
    public void LoadWritesTheSettingsAndPatchesTheChatHook()
    {
        using var host = new Host();

        string cfg = File.ReadAllText(host.ConfigPath);
        foreach (string setting in new[] { "Key", "Url", "ReportEverySeconds", "SendChat", "SendNearbyChat", "AllowCommands", "SayHello" })
            Assert.Contains("\n" + setting + " = ", cfg);
        Assert.Contains("Key = fgs_rk_test", cfg);

        var ann = host.Join("Ann", "Steam_76561198000000001");
        host.Run(2.5f);
        host.Chat(ann, Talker.Type.Normal, "hello there");
        host.Until(() => host.Chat().Contains("nearby|Ann|hello there"), "the line in a report");
    }
}
