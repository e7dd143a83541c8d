/*
 * Checks the welcome line sent to a player who comes into the world. It arrives in both languages
 * the first time and only in the chosen language on a later return. Settings can replace the text
 * or switch the line off.
 */
using Xunit;

namespace CarriageTracker.Tests.Server;

/// <summary>The line for a player who comes into the world.</summary>
public class WelcomeTests
{
    const string English = @"Welcome! Every carriage here is shown on the map";
    const string Russian = @"Добро пожаловать!";

    [Fact]
    public void InBothLanguagesThenInTheChosenOneOnComingBack()
    {
        using var server = new ServerRun("[Timing]\nCheckSeconds = 5\n");
        server.Send("join Ann");
        server.WaitFor("Ann: .*" + English);
        server.WaitFor("Ann: .*" + Russian);
        server.Ask(".cv lang ru", @"Ann: Язык: русский");
        // Going far away for longer than one 5 s check, then coming back, counts as a new arrival.
        server.Send("go 9000 0", "wait 6", "go 0 0");
        int mark = server.Mark();
        server.WaitFor("Ann: .*" + Russian);
        // Only lines after the mark are checked, so the first join's English line does not count.
        Assert.DoesNotContain(server.Since(mark), l => l.Contains("Welcome!"));
    }

    [Theory]
    [InlineData("WelcomeEn = Hello from the carriages", "Ann: Hello from the carriages")]
    [InlineData("Welcome = false", null)]
    public void TheSettingsChangeOrSilenceIt(string setting, string line)
    {
        using var server = new ServerRun($"[Timing]\nCheckSeconds = 5\n[Chat]\n{setting}\n");
        server.Send("join Ann");
        if (line != null) server.WaitFor(line);
        else
        {
            // Waiting past a check gives a welcome the chance to appear. The .cv l answer marks
            // the point by which it would have come.
            server.Send("wait 6");
            server.Ask(".cv l", @"Ann: Carriages on the map");
            // Since(0) searches the whole output, so no Russian welcome was sent at any time.
            Assert.DoesNotContain(server.Since(0), l => l.Contains(Russian));
        }
    }
}
