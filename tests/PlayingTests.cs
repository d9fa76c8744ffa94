/*
 * Checks one game's TV against the videos it is given: what loads, how unplayable files are left
 * out, power and the inside rule, the running channel against ordered and shuffled play, and the
 * game's own clips as filler. It also covers the hover tip, a new lobby, and packs added or
 * removed while the game runs. Each test drives the game with commands and waits for its printed
 * lines.
 */
using Xunit;

public class PlayingTests
{
    /// <summary>
    /// With the channel off, each start begins a video from 0, and without shuffle the videos come
    /// in file-name order.
    /// </summary>
    const string InOrder = "Channel = false\nShuffle = false\n";

    // Each time the TV comes on
    static string Order(Game game, int times)
    {
        // The names played are joined up, one per start; each start must be from 0 and must go
        // dark before the next one.
        var order = "";
        for (var i = 0; i < times; i++)
        {
            game.Send("tv");
            var (name, from) = game.Plays();
            Assert.Equal(0, from);
            order += name;
            game.Send("tv");
            game.Expect("^TV screen dark");
        }
        return order;
    }

    [Fact]
    public void Load_counts_each_video_once_from_both_kinds_of_folder()
    {
        // The two a.mp4 files, under mortar/tv and Television Videos, count once and b.mp4 counts
        // once; notes.txt isn't a video, and c and d sit in neither kind of folder.
        using var game = new Game("", "A/mortar/tv/a.mp4:60", "B/Television Videos/a.mp4:60", "b.mp4:60", "B/Television Videos/notes.txt:1", "C/mortar/c.mp4:60", "C/Videos/d.mp4:60");
        Assert.Contains("[Info   :Television] Television 1.0.0 found 2 videos", game.Output);
        game.Send("tv");
        game.Plays("[ab]");
    }

    [Fact]
    public void Measure_leaves_out_a_video_that_cannot_play()
    {
        // The length of broken.mp4 can't be read, so it is reported once and only a is left to
        // play.
        using var game = new Game(InOrder, "a.mp4:60", "broken.mp4:x");
        Assert.Single(game.Output.Split('\n'), line => line.Contains("can't play here"));
        Assert.Contains("broken.mp4 can't play here, so it's skipped", game.Output);
        Assert.Equal("aa", Order(game, 2));
    }

    [Fact]
    public void Power_plays_the_switch_sound_and_the_screen_only_while_on_and_outside()
    {
        using var game = new Game("", "a.mp4:600");
        game.Send("tv");
        game.Expect("^Sound TV switched on\nTV plays a.mp4");
        // Inside, the screen goes dark with the TV still on; once outside again, it plays.
        game.Send("inside");
        game.Expect("^TV screen dark");
        game.Send("outside");
        game.Plays("a");
        game.Send("tv");
        game.Expect("^Sound TV switched off\nTV screen dark");
    }

    [Fact]
    public void Channel_goes_on_with_the_clock_while_the_tv_is_off()
    {
        using var game = new Game("", "a.mp4:1000");
        game.Send("tv");
        var (_, first) = game.Plays();
        var firstAt = game.At;
        game.Send("tv");
        game.Expect("^TV screen dark");
        Thread.Sleep(1500);
        game.Send("tv");
        // The channel runs on while the TV is off, so the position gained should equal the wall
        // time between the two starts, within 0.3 s.
        Assert.InRange(game.Plays().From - first - (game.At - firstAt), -0.3, 0.3);
    }

    [Fact]
    public void Channel_off_plays_the_next_video_from_its_beginning_in_file_name_order()
    {
        // The files are given as b then a, yet they still play a, b, a.
        using var game = new Game(InOrder, "b.mp4:600", "a.mp4:600");
        Assert.Equal("aba", Order(game, 3));
    }

    [Fact]
    public void Shuffle_draws_the_same_order_from_the_same_map_seed()
    {
        var videos = new[] { "a.mp4:600", "b.mp4:600", "c.mp4:600", "d.mp4:600", "e.mp4:600" };
        using var one = new Game("Channel = false\n", videos);
        using var other = new Game("Channel = false\n", videos);
        // Two games with the same videos must draw the same order, and that order isn't plain file
        // order.
        var order = Order(one, 5);
        Assert.NotEqual("abcde", order);
        Assert.Equal(order, Order(other, 5));
    }

    [Fact]
    public void Game_clips_join_with_their_sound_and_fill_in_when_no_video_can_play()
    {
        using (var game = new Game(InOrder, "a.mp4:600"))
        {
            game.Send("tv");
            game.Plays("a");
            game.Send("set Include game clips=true");
            game.Expect("^Sound Game clip 2 sound from 0.0 s\nTV plays Game clip 2 from 0.0 s");
        }
        // With its only video unplayable, the TV falls back to the game's clips.
        using var broken = new Game("", "broken.mp4:x");
        broken.Send("tv");
        broken.Expect("^TV plays Game clip");
        broken.Send("look");
        broken.Expect(@"^Next channel : \[Q\]\nGame clip \d");
    }

    [Fact]
    public void The_next_video_plays_when_one_ends()
    {
        using var game = new Game("", "a.mp4:2", "b.mp4:3");
        game.Send("tv");
        var (first, _) = game.Plays();
        // Both videos last only seconds, so the first ends during the test and the other starts
        // near 0.
        var (next, from) = game.Plays();
        Assert.NotEqual(first, next);
        Assert.True(from < 0.2);
    }

    [Fact]
    public void Hover_tip_names_the_video_while_it_plays_and_is_plain_again_when_it_stops()
    {
        using var game = new Game("", "a.mp4:600");
        game.Send("tv");
        game.Plays("a");
        game.Send("look");
        game.Expect(@"^Switch TV : \[E\]\nNext channel : \[Q\]\na\nOn the TV: a.mp4");
        game.Send("inside");
        game.Expect("^TV screen dark");
        game.Send("look");
        game.Expect(@"^Switch TV : \[E\]\nOn the TV: nothing");
    }

    [Fact]
    public void New_lobby_drops_the_last_lobbys_offset_and_trigger()
    {
        using var game = new Game("", "a.mp4:1000");
        Thread.Sleep(3000);
        game.Send("tv");
        game.Plays();
        game.Send("q");
        Assert.True(game.Plays().From < 0.2);
        // A new lobby drops the skip's offset, so the channel is back at the clock, past 2 s after
        // the 3 s wait.
        game.Send("ship", "tv");
        Assert.True(game.Plays().From > 2);
        game.Send("look");
        game.Expect(@"^Next channel : \[Q\]\na$");
    }

    [Fact]
    public void Hot_reload_finds_packs_added_or_removed_and_the_first_take_the_tv_over()
    {
        using var game = new Game("");
        game.Send("tv");
        game.Expect("^TV plays Game clip 1 from 0.0 s\nSound Game clip 1 sound from 0.0 s");
        game.Send("look", "tv");
        // Left to the game while there are no videos
        game.Expect(@"^Switch TV : \[E\]\nOn the TV: Game clip 1");
        var plugins = Path.Combine(game.Folder, "plugins");
        File.WriteAllText(Path.Combine(plugins, "notes.txt"), "no video");
        Thread.Sleep(2000);
        // A file that isn't a video starts no reload report.
        Assert.DoesNotContain("Found", game.Output);
        // A pack copied in whole
        Game.Video(Path.Combine(game.Folder, "Pack", "Television Videos", "a.mp4:600"));
        Directory.Move(Path.Combine(game.Folder, "Pack"), Path.Combine(plugins, "Pack"));
        game.Expect("Found 1 videos");
        game.Send("tv");
        game.Plays("a");
        // There is only one Found line, so the pack's arrival was reported once.
        Assert.Single(game.Output.Split('\n'), line => line.Contains("Found"));
        Directory.Delete(Path.Combine(plugins, "Pack"), true);
        game.Expect("Found 0 videos");
    }
}
