/*
 * Starts a host game and a client that joins it, drives each with typed commands and checks what
 * they print. The checks are that a client's skip moves both TVs on, that a client joins the
 * host's channel at the host's moment, and that the host's settings win over the client's own.
 * Both sides run in real time, so positions are checked within a few tenths of a second.
 */
using Xunit;

// A host and a client, each a game of its own
public class NetworkTests
{
    [Fact]
    public void Skip_from_a_client_goes_through_the_host_and_both_tvs_move_on()
    {
        using var host = new Game("", "a.mp4:1000", "b.mp4:1000");
        using var client = host.Join("", "a.mp4:1000", "b.mp4:1000");
        host.Send("tv");
        var (first, _) = host.Plays();
        client.Send("tv");
        client.Plays(first);
        client.Send("q");
        var (next, from) = host.Plays();
        Assert.NotEqual(first, next);
        Assert.True(from < 0.2);
        Assert.True(client.Plays(next).From < 0.3);
    }

    [Fact]
    public void Sync_a_client_joins_at_the_hosts_moment_and_stays_dark_through_a_video_it_lacks()
    {
        using var host = new Game("Shuffle = false\n", "a.mp4:3", "b.mp4:1000");
        using var client = host.Join("", "b.mp4:1000");
        host.Send("tv");
        if (host.Plays().Name == "a") host.Send("q");
        var (_, from) = host.Plays("b");
        var at = host.At;
        client.Send("tv");
        // Both follow the host's clock, so the gap between the two start positions should match
        // the wall time between the two readings.
        Assert.InRange(client.Plays("b").From - from - (client.At - at), -0.3, 0.3);
        host.Send("q");
        host.Plays("a");
        // a lasts about 3 s and the client lacks it, so its screen stays dark until b starts from
        // the top.
        client.Expect("^TV screen dark");
        at = client.At;
        Assert.True(client.Plays("b").From < 0.2);
        Assert.InRange(client.At - at, 2.5, 3.5);
    }

    [Fact]
    public void Settings_of_the_host_hold_for_everyone_and_a_change_restarts_the_tvs()
    {
        using var host = new Game("", "a.mp4:1000", "b.mp4:1000");
        using var client = host.Join("Channel = true\n", "a.mp4:1000", "b.mp4:1000");
        host.Send("tv");
        host.Plays();
        client.Send("tv");
        client.Plays();
        host.Send("set Channel=false");
        var (first, from) = host.Plays();
        Assert.Equal(0, from);
        Assert.Equal((first, 0.0), client.Plays());
        client.Send("tv");
        client.Expect("^TV screen dark");
        client.Send("tv");
        Assert.Equal(0, client.Plays($"(?!{first})\\w").From);
    }
}
