using NfsmwLauncher;

public class GameSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("launcher-test").FullName;
    private string Path => System.IO.Path.Combine(_dir, "settings.toml");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Getters_read_the_file_and_fall_back()
    {
        File.WriteAllText(Path, """
            top = 1
            [keyboard]
            # the game's comment
            right_trigger = "up"   # trailing
            [video]
            fullscreen = TRUE
            vsync = yes
            scale = 1.5 # note
            width = wide
            empty = ""
            "quoted" = 3
            """);
        var s = GameSettings.Load(Path);

        Assert.Equal("up", s.Get("keyboard.right_trigger", "w"));
        Assert.Equal("w", s.Get("keyboard.left_trigger", "w"));
        Assert.Equal("x", s.Get("video.empty", "x"));
        Assert.Equal(1, s.GetInt(".top", 0));
        Assert.Equal(7, s.GetInt("video.width", 7));
        Assert.Equal(1.5, s.GetDouble("Video.Scale", 0));
        Assert.True(s.GetBool("video.fullscreen", false));
        Assert.False(s.GetBool("video.vsync", true));
        Assert.True(s.GetBool("video.missing", true));
        Assert.Equal(0, s.GetInt("video.quoted", 0));
        Assert.Equal("d", GameSettings.Load(System.IO.Path.Combine(_dir, "none.toml")).Get("a.b", "d"));
    }

    [Fact]
    public void Save_patches_changed_keys_in_place()
    {
        File.WriteAllText(Path, "# header\n[keyboard]\nright_trigger = \"w\" # gas\na = \"space\"\n\n# tail\n[video]\nvsync = true\n");
        var s = GameSettings.Load(Path);
        s.SetString("keyboard.right_trigger", "up");
        s.SetString("keyboard.lb", "q");
        s.SetBool("video.vsync", true);
        s.SetInt("sound.volume", 80);
        s.SetDouble("sound.scale", 1.234);
        s.Save();

        Assert.Equal(new[]
        {
            "# header", "[keyboard]", "right_trigger = \"up\"", "a = \"space\"", "lb = \"q\"", "", "# tail",
            "[video]", "vsync = true", "", "[sound]", "volume = 80", "scale = 1.23",
        }, File.ReadAllLines(Path));
    }

    [Fact]
    public void Save_without_a_change_leaves_the_file_alone()
    {
        const string text = "[keyboard]\nright_trigger = \"w\"\n";
        File.WriteAllText(Path, text);
        var s = GameSettings.Load(Path);
        s.SetString("keyboard.right_trigger", "w");
        s.Save();
        Assert.Equal(text, File.ReadAllText(Path));
    }

    [Fact]
    public void Quotes_and_backslashes_read_back_as_written()
    {
        var s = GameSettings.Load(Path);
        s.SetString("paths.game", @"C:\Games\"" x \ y");
        s.Save();
        Assert.Equal(@"C:\Games\"" x \ y", GameSettings.Load(Path).Get("paths.game", ""));
    }
}
