/*
 * Tests the standalone updater on throw-away files. Each test gets its own temp folder holding a
 * target and a package file with known text, so results are read straight from those files.
 * UpdateRequest.Parse turns the positional arguments (target, package, SHA-256, version and the
 * --silent flag) into a request, Validate checks it, and UpdateRunner.Run performs the replacement
 * and returns an exit code. Dispose deletes the folder and ignores errors, so cleanup cannot fail
 * a test.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ValdeVik.Updater;
using Xunit;

namespace ValdeVik.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per test instance, so tests never share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vv-upd-" + Guid.NewGuid().ToString("N"));
        private readonly string _target;
        private readonly string _package;

        public UpdaterTests()
        {
            Directory.CreateDirectory(_dir);
            _target = Path.Combine(_dir, "client.exe");
            _package = Path.Combine(_dir, "client.new");
            File.WriteAllText(_target, "old version");
            File.WriteAllText(_package, "new version");
        }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Produces the lowercase hex SHA-256 of a file, the 64-character form the digest argument
        /// takes.
        /// </summary>
        private static string Sha(string path)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Builds the five-argument form with --silent; the version can be overridden so the
        /// blank-version case can be tested.
        /// </summary>
        private UpdateRequest Request(string sha, string version = "1.2.3")
        {
            return UpdateRequest.Parse(new[] { _target, _package, sha, version, "--silent" });
        }

        [Fact]
        public void Apply_ReplacesTargetAndCleansUp()
        {
            var request = Request(Sha(_package));
            Assert.True(request.Silent);
            string error;
            Assert.True(request.Validate(out error), error);

            var outcome = UpdateRunner.Run(request, null);

            Assert.Equal(0, outcome.ExitCode);
            Assert.Equal("new version", File.ReadAllText(_target));
            // Success leaves neither the .update-backup nor the .update-staged side file, and the
            // package is consumed.
            Assert.False(File.Exists(_target + ".update-backup"));
            Assert.False(File.Exists(_target + ".update-staged"));
            Assert.False(File.Exists(_package));
        }

        [Fact]
        public void HashMismatch_LeavesTargetUntouched()
        {
            // Sixty-four 'a' characters pass the format check but not the content check, so Run
            // reaches the hash comparison and exits with 5 before replacing anything.
            var outcome = UpdateRunner.Run(Request(new string('a', 64)), null);

            Assert.Equal(5, outcome.ExitCode);
            Assert.Equal("old version", File.ReadAllText(_target));
            Assert.True(File.Exists(_package));
        }

        [Fact]
        public void BadArguments_AreRefusedBeforeAnyFileIsTouched()
        {
            // With only three arguments Parse returns null; the cases below parse but then fail
            // Validate, each with its own message.
            Assert.Null(UpdateRequest.Parse(new[] { _target, _package, Sha(_package) }));

            string error;
            Assert.False(UpdateRequest.Parse(new[] { _target, _package + ".missing", Sha(_package), "1" }).Validate(out error));
            Assert.Equal("更新包不存在，未执行任何替换。", error);
            Assert.False(UpdateRequest.Parse(new[] { _target + ".missing", _package, Sha(_package), "1" }).Validate(out error));
            Assert.Equal("目标程序不存在，未执行任何替换。", error);
            Assert.False(Request("xyz").Validate(out error));
            Assert.Equal("更新包摘要格式无效，未执行任何替换。", error);
            // A single space counts as an empty version.
            Assert.False(Request(Sha(_package), " ").Validate(out error));
            Assert.Equal("目标版本号为空，未执行任何替换。", error);

            // After all the refusals, both files are unchanged.
            Assert.Equal("old version", File.ReadAllText(_target));
            Assert.True(File.Exists(_package));
        }
    }
}
