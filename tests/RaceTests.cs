/*
 * Checks that bots alone finish on every track: each track gets a race with no humans, stepped
 * with empty commands until it is done, and every ship must record a positive finish.
 */
using System;
using Regatta;
using Xunit;

public class RaceTests
{
    [Fact]
    public void BotsFinishEveryTrack()
    {
        for (int track = 0; track < Tracks.Routes.Length; track++)
        {
            var race = new Race { Humans = 0 };
            race.SelectTrack(track);
            race.Party.Begin(race);
            var inputs = new Command[8];
            // Caps each race at 36000 steps so a stuck bot fails the test instead of hanging it.
            for (int step = 0; step < 36000 && !race.Done; step++) race.Step(inputs);
            Assert.True(race.Done, Tracks.Names[track]);
            Assert.All(race.Ships, ship => Assert.True(ship.Finish > 0, Tracks.Names[track]));
        }
    }
}
