/*
 * Runs the program's --self-test mode into a fresh folder and fails with the report and any error
 * file attached. The assembly attribute turns off parallel runs for every test class, since they
 * share the cloud endpoint variable, settings and the schedule plan file.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Atlas.Tests
{
    public class SelfTests
    {
        /// <summary>
        /// The program's own --self-test: every check must pass and the report must say so.
        /// </summary>
        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            string report = Path.Combine(folder, "report.txt");
            int code = Program.Main(new[] { "--self-test", report });
            string text = File.ReadAllText(report);
            Assert.True(code == 0, text + (File.Exists(report + ".error.txt") ? File.ReadAllText(report + ".error.txt") : ""));
            Assert.DoesNotContain("FAIL:", text);
            Assert.Contains("assertions passed", text);
        }
    }
}
