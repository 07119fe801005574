/*
 * Exercises BypassAppsPolicy, which validates programs added to the bypass list and compares saved
 * lists. TryAdd returns an Error and an Updated list, and on refusal Updated must be the very same
 * list instance, so callers can detect "nothing changed" by reference. Clean, Fingerprint and
 * SameSet all treat paths case-insensitively.
 */
using ElroRen.Core;

namespace ElroRen.Tests.Core;

public class BypassAppsPolicyTests
{
    /// <summary>
    /// Base directory for test paths; nothing is created there.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "apps");

    [Fact]
    public void Added_path_is_normalised()
    {
        // Surrounding spaces and quotes are expected to be stripped and the sub\.. segment
        // resolved away.
        var raw = $"  \"{Path.Combine(Dir, "sub", "..", "Game.exe")}\" ";
        var result = BypassAppsPolicy.TryAdd([], raw);
        Assert.Null(result.Error);
        Assert.Equal([Path.Combine(Dir, "Game.exe")], result.Updated);
    }

    [Fact]
    public void System_own_and_non_exe_programs_are_refused()
    {
        IReadOnlyList<string> current = [Path.Combine(Dir, "a.exe")];
        // Each case pairs a file name with a fragment its error must contain: a system binary in
        // upper case, the app's own service, and a non-.exe file.
        foreach (var (name, why) in new[] { ("SVCHOST.EXE", "системный"), ("ElroRen.Service.exe", "ELROREN"), ("notes.txt", ".exe") })
        {
            var result = BypassAppsPolicy.TryAdd(current, Path.Combine(Dir, name));
            Assert.Contains(why, result.Error);
            Assert.Same(current, result.Updated);
        }
        // A quoted empty path yields a fixed error rather than a path.
        Assert.Equal("Не удалось определить путь к программе.", BypassAppsPolicy.TryAdd(current, " \"\" ").Error);
    }

    [Fact]
    public void Duplicate_ignoring_case_is_refused()
    {
        IReadOnlyList<string> current = [Path.Combine(Dir, "Game.exe")];
        var result = BypassAppsPolicy.TryAdd(current, Path.Combine(Dir, "GAME.EXE"));
        // The error quotes the name as typed, not the entry already in the list.
        Assert.Equal("«GAME.EXE» уже в списке.", result.Error);
        Assert.Same(current, result.Updated);
    }

    [Fact]
    public void Clean_drops_blanks_control_characters_and_duplicates()
    {
        // Entries are trimmed before comparing, so c:\a.EXE duplicates the first one; the entry
        // with an embedded newline is dropped.
        var cleaned = BypassAppsPolicy.Clean([" C:\\A.exe ", "", "   ", "C:\\b\n.exe", "c:\\a.EXE", "C:\\B.exe"]);
        Assert.Equal(["C:\\A.exe", "C:\\B.exe"], cleaned);
    }

    [Fact]
    public void Fingerprint_ignores_order_and_case_but_not_content()
    {
        var fp = BypassAppsPolicy.Fingerprint(["C:\\A.exe", "C:\\B.exe"]);
        Assert.Equal(32, fp.Length);
        // Equal despite a different order, different case and a repeated c:\a.exe.
        Assert.Equal(fp, BypassAppsPolicy.Fingerprint(["c:\\b.EXE", "C:\\A.exe", "c:\\a.exe"]));
        Assert.NotEqual(fp, BypassAppsPolicy.Fingerprint(["C:\\A.exe"]));
        Assert.True(BypassAppsPolicy.SameSet(["C:\\A.exe", "C:\\B.exe"], ["c:\\b.exe", "c:\\A.EXE"]));
        Assert.False(BypassAppsPolicy.SameSet(["C:\\A.exe"], ["C:\\A.exe", "C:\\B.exe"]));
    }
}
