/*
 * Checks ProcessEx on Linux: starting, finding, inspecting and killing processes, and walking a
 * process tree. Liveness is read from /proc, with zombies counted as gone since a killed child may
 * remain until reaped. The shared collection keeps these tests from running alongside DeployTests,
 * which empties PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LEGO.BCL;
using Xunit;

namespace LEGO.Tests
{
    [Collection(nameof(ProcessExTests))]
    public class ProcessExTests
    {
        /// <summary>
        /// Polls every 50 ms for up to 10 seconds, then asserts once more so a timeout fails the
        /// test.
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            Assert.True(condition());
        }

        static bool IsGone(int pid)
        {
            var stat = $"/proc/{pid}/stat";
            try
            {
                // A killed process that nobody has reaped yet stays as a zombie ("Z").
                var text = File.ReadAllText(stat);
                // The state letter follows the last ')' and a space; searching from the last ')'
                // copes with command names that contain parentheses.
                return text.Substring(text.LastIndexOf(')') + 2).StartsWith("Z");
            }
            catch (IOException)
            {
                // A missing /proc entry, reported as an IOException, means the process has exited
                // and been reaped.
                return true;
            }
        }

        [Fact]
        public void StartFindsAndKillsAProcess()
        {
            Assert.True(ProcessEx.Start("sleep", "30", false, out var pid, true));
            try
            {
                var process = ProcessEx.GetProcess(pid);
                Assert.Equal(pid, process.Id);
                Assert.EndsWith("sleep 30", ProcessEx.GetCommandLine(process));
                Assert.Contains(ProcessEx.GetProcesses("sleep", ""), p => p.Id == pid);
                Assert.True(ProcessEx.GetRunningProcessCount("sleep", "") >= 1);
                // The window-based count finds nothing for these names and gives 0.
                Assert.Equal(0, ProcessEx.GetRunningProcessCountUsingWindowInfo("title", "class"));
                Assert.Equal(string.Empty, process.GetMainModuleFileName());

                // An empty path kills nothing.
                Assert.True(ProcessEx.Kill("sleep", ""));
                Assert.False(IsGone(pid));
            }
            finally
            {
                // Killing by pid in finally ends the sleep even when an assertion above fails.
                Assert.True(ProcessEx.Kill(pid));
            }
            WaitUntil(() => IsGone(pid));
        }

        [Fact]
        public void StartWaitsOrFails()
        {
            Assert.True(ProcessEx.Start("true", "", true, out var pid, true));
            // With the wait flag set, Start returns after the program exits, so the pid no longer
            // resolves and GetProcess gives null.
            Assert.Null(ProcessEx.GetProcess(pid));

            Assert.False(ProcessEx.Start("no-such-program-here", "", false, out pid, true));
            // A program that cannot start gives false and a pid of -1.
            Assert.Equal(-1, pid);
        }

        [Fact]
        public void ChildProcessesAreFoundAndKilledAsATree()
        {
            // The shell backgrounds an inner sh that runs sleep, then runs its own sleep: two
            // direct children and one grandchild. Each shell has true still to run after sleep, so
            // it stays as a parent.
            Assert.True(ProcessEx.Start("sh", "-c \"sh -c 'sleep 30; true' & sleep 30; true\"", false, out var pid, true));

            WaitUntil(() => ProcessEx.GetChildProcesses(pid, true).Count() == 3);
            var direct = ProcessEx.GetChildProcesses(pid).ToList();
            var all = ProcessEx.GetChildProcesses(pid, true).ToList();
            Assert.Equal(2, direct.Count);
            // The recursive list puts the direct children first, then the grandchild.
            Assert.Equal(direct.Select(p => p.Id), all.Take(2).Select(p => p.Id));
            Assert.Equal("sleep", all[2].ProcessName);

            Assert.True(ProcessEx.Kill(pid));
            WaitUntil(() => all.All(p => IsGone(p.Id)) && IsGone(pid));
            // A pid with no process gives null rather than an empty sequence.
            Assert.Null(ProcessEx.GetChildProcesses(int.MaxValue));
        }
    }
}
