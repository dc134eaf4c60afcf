/*
 * Drives the static InfluxDBService client against an InfluxDB stub that runs as its own process,
 * one per test, and checks the bucket plan, read tokens and field choices it reads and writes, and
 * how refusals reach the caller. Each test calls Connect. Connect starts the process on a
 * temporary copy of its state file and points the shared InfluxDBService.Session at the location
 * the process reports. Disposing the returned StandIn stops the process. Session is static and
 * every test reassigns it, so all calls go to whichever process was connected last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Belnolia.Plugins;
using Xunit;

namespace BackEnd.Tests
{
    public class InfluxDBServiceTests
    {
        /// <summary>
        /// The InfluxDB stand-in (stubs/InfluxDB) as its own process, on a copy of its shipped state, accepting
        /// only the session token given here.
        /// </summary>
        sealed class StandIn : IDisposable
        {
            /// <summary>
            /// The only token the process is started with; Connect uses it by default, and the
            /// refusal test swaps in another token to get the authentication error.
            /// </summary>
            public const string Token = "session-token";
            readonly Process m_Process;
            /// <summary>
            /// The address the process prints after "listening on "; FakeSession hands it out for
            /// every service key.
            /// </summary>
            public readonly string Location;

            public StandIn()
            {
                // Walks up from the test binaries until a directory holds
                // stubs/InfluxDB/InfluxDBStub.csproj. Trimming the trailing separator matters
                // because GetDirectoryName of a path ending in one returns that same directory, so
                // the first step would not climb.
                string root = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(root, "stubs", "InfluxDB", "InfluxDBStub.csproj")))
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                string project = Path.Combine(root, "stubs", "InfluxDB");
                string exe = Path.Combine(project, "bin", "Debug", "net48", "InfluxDBStub.exe");
                // The build runs only when the Debug net48 executable is missing; an existing one
                // is started as it is.
                if (!File.Exists(exe))
                    Run("dotnet", "build \"" + project + "\" -c Debug").WaitForExit();

                // The process writes to the state it is given, so it works on a temp copy. The
                // shipped file stays untouched and every test starts from the same plan, tokens
                // and fields. Overwrite is on because GetTempFileName has already created the
                // empty file.
                string state = Path.GetTempFileName();
                File.Copy(Path.Combine(project, "influxdb-state.json"), state, true);
                m_Process = Run("mono", "\"" + exe + "\" \"" + state + "\" --token " + Token);
                // Blocks until the first output line, which both announces the address and shows
                // that the process is ready to answer.
                string first = m_Process.StandardOutput.ReadLine();
                Assert.StartsWith("listening on ", first);
                Location = first.Substring("listening on ".Length);
            }

            /// <summary>
            /// Standard output is redirected so the constructor can read the address, and standard
            /// input so Dispose can close it; both need UseShellExecute off.
            /// </summary>
            static Process Run(string program, string arguments)
            {
                return Process.Start(new ProcessStartInfo(program, arguments)
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            }

            public void Dispose()
            {
                // Closing standard input asks the process to stop; if it is still running after
                // 5000 ms it is killed.
                m_Process.StandardInput.Close();
                if (!m_Process.WaitForExit(5000))
                    m_Process.Kill();
            }
        }

        /// <summary>
        /// Sets the static Session before returning, so every InfluxDBService call that follows
        /// goes to this process; the caller owns the StandIn and must dispose it.
        /// </summary>
        static StandIn Connect(string token = StandIn.Token)
        {
            var standIn = new StandIn();
            InfluxDBService.Session = new FakeSession(token, standIn.Location);
            return standIn;
        }

        [Fact]
        public void ListsTheBucketsOfThePlan()
        {
            using (Connect())
            {
                // Result blocks on the task; a failure would surface as an AggregateException.
                var plan = InfluxDBService.GetPlanAsync().Result;

                Assert.Equal("belnolia_config", plan.ConfigBucket);
                // History buckets come back in plan order, minute before hour.
                Assert.Equal(new[] { "belnolia_1m", "belnolia_1h" }, plan.Buckets.Where(b => b.IsHistory).Select(b => b.Name).ToArray());
                // belnolia_1h is part of the plan but absent on the server, and the plugin
                // attaches a note to it.
                var missing = plan.Buckets.Single(b => b.Name == "belnolia_1h");
                Assert.False(missing.ExistsOnServer);
                Assert.True(missing.HasServerNote);
            }
        }

        [Fact]
        public void SetsAPlanThatThePluginThenHolds()
        {
            using (Connect())
            {
                var buckets = InfluxDBService.GetPlanAsync().Result.Buckets;
                var minute = buckets.Single(b => b.Id == "history_1m");
                minute.Name = "belnolia_minute";
                // 14 * 86400 = 1209600 seconds, fourteen days; Single throws unless exactly one
                // offered retention has that length.
                minute.RetentionChoice = DurationChoice.Retentions.Single(c => c.Seconds == 14 * 86400);

                // Renaming the bucket makes the plugin save it under its new name and report the
                // old name as retired.
                var answer = InfluxDBService.SetPlanAsync(buckets).Result;

                Assert.Equal(new[] { "belnolia_minute: saved" }, answer.Applied);
                Assert.Equal(new[] { "belnolia_1m" }, answer.Retired);
                var stored = InfluxDBService.GetPlanAsync().Result.Buckets.Single(b => b.Id == "history_1m");
                // Comparing Signatures checks that every edited value was stored, without listing
                // them here.
                Assert.Equal(minute.Signature, stored.Signature);
                Assert.False(stored.RetentionDiverges);
            }
        }

        [Fact]
        public void ReadsCreatesAndDeletesReadTokens()
        {
            using (Connect())
            {
                Assert.Empty(InfluxDBService.GetTokensAsync().Result.Tokens);

                // The ampersand and question mark check that the description survives the trip to
                // the plugin and back unchanged.
                var created = InfluxDBService.CreateTokenAsync("grafana & reports?").Result;
                var listed = InfluxDBService.GetTokensAsync().Result.Tokens.Single();
                Assert.Equal("grafana & reports?", listed.Description);
                Assert.Equal(created.Token, listed.Token);
                // New read tokens cover the realtime and minute buckets, as the shipped state
                // configures them.
                Assert.Equal("belnolia_realtime, belnolia_1m", listed.BucketList);

                InfluxDBService.DeleteTokenAsync(created.Id).Wait();
                Assert.Empty(InfluxDBService.GetTokensAsync().Result.Tokens);
            }
        }

        [Fact]
        public void PostsTheFieldChoices()
        {
            using (Connect())
            {
                var measurements = InfluxDBService.GetFieldsAsync().Result.Measurements;
                // Switches realtime off and history on for every field of queue, as the read-back
                // below shows.
                measurements.Single(m => m.Measurement == "queue").SetAll(false, true);

                var answer = InfluxDBService.SetFieldsAsync(measurements.SelectMany(m => m.Fields)).Result;

                // Four fields are posted in all, but only queue.waiting differs from what the
                // plugin held.
                Assert.Equal(4, answer.Applied);
                Assert.Equal(new[] { "queue.waiting" }, answer.Changed);
                Assert.Equal(1, answer.Overrides);
                var waiting = InfluxDBService.GetFieldsAsync().Result.Measurements.Single(m => m.Measurement == "queue").Fields.Single();
                Assert.False(waiting.Realtime);
                Assert.True(waiting.History);
            }
        }

        [Fact]
        public void WhatThePluginRefusesComesBackAsInfluxDBServiceException()
        {
            using (var standIn = Connect())
            {
                // Wait wraps the thrown exception in an AggregateException; its InnerException is
                // the InfluxDBServiceException carrying the plugin's own message.
                var error = Assert.Throws<AggregateException>(() => InfluxDBService.DeleteTokenAsync("unknown").Wait()).InnerException;
                Assert.IsType<InfluxDBServiceException>(error);
                Assert.Equal("No read token has the id 'unknown'.", error.Message);

                var buckets = InfluxDBService.GetPlanAsync().Result.Buckets;
                // A refresh of 7 seconds that the bucket's period isn't a multiple of, which the
                // plugin refuses for the whole plan.
                buckets.Single(b => b.Id == "history_1m").RefreshSeconds = 7;
                error = Assert.Throws<AggregateException>(() => InfluxDBService.SetPlanAsync(buckets).Wait()).InnerException;
                Assert.Equal("belnolia_1m: the refresh must divide the period.", error.Message);

                // Same process, but a token it was not started with.
                InfluxDBService.Session = new FakeSession("stale", standIn.Location);
                error = Assert.Throws<AggregateException>(() => InfluxDBService.GetPlanAsync().Wait()).InnerException;
                Assert.Equal("The request carries no valid session token.", error.Message);

                // A reply without "error" is judged by its status alone.
                InfluxDBService.Session = new FakeSession(StandIn.Token, standIn.Location.Replace("/influxdb/", "/elsewhere/"));
                // With the path moved off "/influxdb/", the reply has no "error" member, so the
                // message only quotes the 40x status.
                error = Assert.Throws<AggregateException>(() => InfluxDBService.GetTokensAsync().Wait()).InnerException;
                Assert.IsType<InfluxDBServiceException>(error);
                Assert.Matches(@"^The plugin answered 40\d\.$", error.Message);
            }
        }
    }
}
