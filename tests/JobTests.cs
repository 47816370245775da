/*
 * Tests that drive the example program and check its console output, matching its Swedish log
 * lines with regular expressions. Run starts Example.dll in a child process inside a fresh
 * temporary folder, optionally writing a BepInEx config there first, and returns everything the
 * child printed. Turns reduces that output to the gun-model and placement names in the order they
 * appear, so that two runs can be compared by sequence. The crew test runs once as the sending
 * client, reads the seed the sender logged, and replays that seed as a receiving client to show
 * that both runs produce the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using LostCause.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace LostCause.Tests
{
    // En process är en klient, eftersom GiveUpSequence håller statiskt tillstånd: varje test kör
    // exemplet i en egen process, utom det enda som bygger scenen här.
    public class JobTests
    {
        private const string TwoShotguns = "Shotgun,Pumpshotgun";

        [Fact]
        public void Load_hooks_the_handler_once_the_client_exists_and_the_crew_order_ignores_the_list_order()
        {
            // The reference run in a separate process gives the expected order for seed 42 with
            // Cid dead, against which the in-process run is compared.
            var reference = Run($"event 165 42 Anna,Bo,Cid:dead,Dan {TwoShotguns}");
            var players = Scene.Build(new[] { "Anna", "Bo", "Cid", "Dan" }, TwoShotguns.Split(','));
            players[2].isDisabled = true;
            // After reversing PlayerList, the turns must still equal the reference, so the order
            // cannot come from the list's order.
            GameDirector.instance.PlayerList.Reverse();
            var client = PhotonNetwork.NetworkingClient;
            // The client is null while the plugin loads and is restored afterwards, and the three
            // 1/30-second steps give the plugin frames in which to find it before the event
            // arrives.
            PhotonNetwork.NetworkingClient = null;
            var output = new StringWriter();
            // Capturing Console lets the in-process log lines be matched in the same way as a
            // child's standard output.
            Console.SetOut(output);
            Scene.LoadPlugin();
            PhotonNetwork.NetworkingClient = client;
            for (int i = 0; i < 3; i++) Engine.Step(1f / 30f);
            client.OnEvent(new EventData { Code = 165, CustomData = 42 });
            Scene.Run(players);
            // There are three placements because Cid is disabled, leaving three of the four
            // players.
            Assert.Equal(3, Regex.Matches(output.ToString(), "Placering ").Count);
            Assert.Equal(Turns(reference), Turns(output.ToString()));
        }

        [Fact]
        public void Crew_gives_up_in_one_order_on_every_client_and_each_own_player_dies()
        {
            var output = Run("crew Anna,Bo,Cid:dead,Dan");
            // The seed is the number the sender logged for event 165, and the receiving run below
            // reuses it.
            var seed = Regex.Match(output, @"skickar event 165 (\d+) till Others").Groups[1].Value;
            // Shotgun entries are dropped and the names are sorted, so this checks only the set of
            // players: Cid, being dead, gets no turn.
            Assert.Equal(new[] { "Anna", "Bo", "Dan" }, Turns(output).Where(t => !t.StartsWith("Shotgun")).OrderBy(t => t));
            Assert.Single(Regex.Matches(output, "Anna i chatten: Goodbye World"));
            Assert.Contains("Anna: död, huvudets fart 6.00 m/s", output);
            Assert.Contains("Bo: lever", output);

            // With Bo marked as me, Bo is the own player in this run, so Bo dies here while Anna
            // lives.
            var other = Run($"event 165 {seed} Anna,Bo:me,Cid:dead,Dan");
            Assert.Equal(Turns(output), Turns(other));
            Assert.Contains("Anna: lever", other);
            Assert.Contains("Bo: död, huvudets fart 0.00 m/s", other);
        }

        [Fact]
        public void Solo_sends_164_and_fires_a_gun_of_GunLength_3_1_s_after_the_key()
        {
            var output = Run("solo Anna,Bo");
            Assert.Matches(@"skickar event 164 \{1001, \d+\} till Others", output);
            Assert.Contains("kopierade [Stock, Barrel], hoppade över [Strap, Sight]", output);
            Assert.Contains("skala 0.750", output);
            Assert.Contains("[  3.17] Mynningsflamma", output);
            Assert.Contains("Anna: död, huvudets fart 6.00 m/s", output);
            Assert.Contains("Bo: lever", output);
        }

        [Fact]
        public void Event_164_shows_the_gun_of_that_player()
        {
            var output = Run("event 164 2001,5 Anna,Bo");
            Assert.Single(Regex.Matches(output, "Placering Bo:"));
            Assert.Contains("Mynningsflamma", output);
            Assert.Contains("Anna: lever", output);
        }

        /// <summary>
        /// The three cases are a payload with one value, event code 163, and a dead target player.
        /// </summary>
        [Theory]
        [InlineData("event 164 2001 Anna,Bo")]
        [InlineData("event 163 2001,5 Anna,Bo")]
        [InlineData("event 164 2001,5 Anna,Bo:dead")]
        public void A_wrong_payload_code_or_a_dead_player_does_nothing(string args) =>
            Assert.DoesNotContain("Vapen för slutscenen", Run(args));

        [Fact]
        public void Settings_set_the_gun_size_the_grip_the_camera_and_the_head_speed()
        {
            var output = Run("solo Anna", "[General]\nGunLength = 0.5\nGunForward = 0.3\nThirdPerson = true\nHeadLaunchSpeed = 9\n");
            Assert.Contains("skala 0.625", output);
            Assert.Contains("käke (2.00, 1.39, 0.38)", output);
            Assert.Contains("tredjeperson True", output);
            Assert.Contains("Anna: död, huvudets fart 9.00 m/s", output);
        }

        [Fact]
        public void Without_a_shotgun_there_is_a_warning_and_no_model_and_the_player_still_dies()
        {
            var output = Run("solo Anna Pistol,Rifle");
            Assert.Contains("[Warning: LostCause] Hittade inga vapen", output);
            Assert.DoesNotContain("Vapenmodell", output);
            Assert.Contains("Anna: död", output);
        }

        // Vapnen och spelarna i den ordning som scenen visar dem.
        private static IEnumerable<string> Turns(string output) =>
            Regex.Matches(output, @"Vapenmodell (\w+): kopierade|Placering (\w+):").Select(m => m.Groups[1].Value + m.Groups[2].Value);

        private static string Run(string args, string cfg = null)
        {
            // Each run gets its own folder, so a config written for one test never reaches
            // another.
            var folder = Directory.CreateTempSubdirectory().FullName;
            if (cfg != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "lostcause.cfg"), cfg);
            }
            // The path is quoted so that spaces in the base directory do not split the argument.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {args}")
                { WorkingDirectory = folder, RedirectStandardOutput = true };
            using var process = Process.Start(start);
            // Reading the output to the end before WaitForExit keeps the child from blocking on a
            // full output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
