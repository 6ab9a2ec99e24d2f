/*
 * Copies the example build's Game folder file by file into a new temp folder, gives that path to
 * the caller's arrange step, then starts Example.dll under dotnet with --game set to the copy and
 * the ids after it, and returns standard output followed by standard error.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace AshLanguagesMod.Tests;

// Runs example/ (the game's part) as a child process on a copy of the game folder its build lays
// out, after the test has changed that copy.
static class GameRun
{
    /// <summary>
    /// Set through the assembly's metadata under the key Example; without it First throws when the
    /// class is first used.
    /// </summary>
    private static readonly string ExampleDir = typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "Example").Value!;

    internal static string ModDir(string game) => Path.Combine(game, "Mods", "AshLanguagesMod");

    internal static string Run(Action<string> arrange, params string[] ids)
    {
        var game = Path.Combine(Path.GetTempPath(), "ashlanguagesmod-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(ExampleDir, "Game");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(game, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The copy is deleted even when arrange throws or the exit-code assertion fails.
        try
        {
            arrange(game);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(ExampleDir, "Example.dll"), "--game", game }.Concat(ids)) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Standard error is drained in the background while standard output is read, so
            // neither pipe can fill and stall the child.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output + error.Result);
            return output + error.Result;
        }
        finally { Directory.Delete(game, true); }
    }
}
