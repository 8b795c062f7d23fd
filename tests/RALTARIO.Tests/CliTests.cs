/*
 * Drives the program through ScanCliTests.Run, which returns the exit code and the printed text,
 * and checks each result against ReturnCodes and the messages Arguments produces. xUnit builds a
 * new instance for every test, so the constructor gives each test its own temporary folder and
 * Dispose removes it before disposing the runner. The help test walks Arguments' COMMAND_ and
 * OPTION_ constants by reflection, so any constant added there must also appear in the help text.
 * The theories pass bad argument lists and expect a specific parse error code together with a
 * fragment of its message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Torritix.Obviria.FrameworkCore;
using Torritix.RALTARIO.CLI;
using Xunit;

namespace RALTARIO.Tests
{
    /// <summary>
    /// Runs the built command-line program as a child process: /help, /version,
    /// /generateEncryptedPassword and the command-line rules of Arguments.
    /// </summary>
    public class CliTests : IDisposable
    {
        /// <summary>
        /// A valid key of 10 characters, inside the 8 to 64 range the program accepts; the wrong
        /// key used later differs from it only in the last character.
        /// </summary>
        private const string Key = "Key12345Ab";

        /// <summary>
        /// A GUID formatted without hyphens makes the folder unique to this instance, so repeated
        /// or parallel runs never share output files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "raltario-cli-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The runner that starts the program; this class owns it and disposes it in Dispose.
        /// </summary>
        private readonly ScanCliTests _cli = new ScanCliTests();

        public CliTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes anything the program wrote here, such as the out
            // folder holding the encrypted password file.
            Directory.Delete(_folder, true);
            _cli.Dispose();
        }

        [Fact]
        public void Help_ShowsEveryCommandAndOption()
        {
            (int code, string output) = _cli.Run("/help");

            Assert.Equal((int)ReturnCodes.Normal, code);
            // Only literal (const) fields whose names start with COMMAND_ or OPTION_ are checked;
            // any other constants in Arguments are ignored.
            foreach (FieldInfo field in typeof(Arguments).GetFields().Where(f => f.IsLiteral && (f.Name.StartsWith("COMMAND_") || f.Name.StartsWith("OPTION_"))))
            {
                // Commands are written with a leading slash and options with a leading dash, so a
                // COMMAND_ constant holding scan must appear as /scan. The match ignores case.
                string prefix = field.Name.StartsWith("COMMAND_") ? "/" : "-";
                Assert.Contains(prefix + (string)field.GetValue(null), output, StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void Version_PrintsProgramVersion()
        {
            (int code, string output) = _cli.Run("/version");

            Assert.Equal((int)ReturnCodes.Normal, code);
            // ToString(3) keeps major.minor.build and drops the revision, and the whole trimmed
            // output must equal that text.
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(3), output.Trim());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GenerateEncryptedPassword_GivesTextThatDecryptsWithTheKey(bool toFile)
        {
            // The test never creates this folder, so the file case also checks that the program
            // creates the -outputPath folder itself.
            string outputFolder = Path.Combine(_folder, "out");
            (int code, string output) = toFile
                ? _cli.Run("/generateEncryptedPassword", "-password=Bios Pa55", "-encryptionKey=" + Key, "-outputPath=" + outputFolder)
                : _cli.Run("/generateEncryptedPassword", "-password=Bios Pa55", "-encryptionKey=" + Key);

            Assert.Equal((int)ReturnCodes.Normal, code);
            // With -outputPath the program writes the encrypted text to this file and prints the
            // file's path; without it, the printed output is the encrypted text itself.
            string filePath = Path.Combine(outputFolder, Program.ENCRYPTED_PASSWORD_FILE);
            string encrypted = toFile ? File.ReadAllText(filePath) : output.Trim();
            if (toFile)
            {
                Assert.Contains(filePath, output);
            }

            // Round trip: the password, space included, must decrypt with the same key, and a key
            // that differs in one character must throw some CryptographicException (ThrowsAny also
            // accepts derived types).
            Assert.Equal("Bios Pa55", BlobHelper.Decrypt(encrypted, Key));
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => BlobHelper.Decrypt(encrypted, "Key12345Ac"));
        }

        /// <summary>
        /// Each row gives the expected code, a message fragment and then the arguments. No
        /// arguments at all and a single empty string are refused with different messages. /help
        /// returns Normal with the usage text even when unknown words follow it, while /version
        /// followed by /foo is refused. A command without its slash, or an option without its dash,
        /// is a syntax error.
        /// </summary>
        [Theory]
        [InlineData(ReturnCodes.ParseNoInputArgumentsError, "No command was provided.")]
        [InlineData(ReturnCodes.ParseNoInputArgumentsError, "Invalid input provided.", "")]
        [InlineData(ReturnCodes.Normal, "Usage:", "/help", "/foo", "-x")]
        [InlineData(ReturnCodes.ParseInvalidCommandsProvidedError, "Invalid command provided: '/foo'.", "/version", "/foo")]
        [InlineData(ReturnCodes.ParseInvalidCommandSyntaxError, "Invalid command syntax.", "scan")]
        [InlineData(ReturnCodes.ParseInvalidOptionSyntaxError, "Invalid option syntax.", "/scan", "silent")]
        [InlineData(ReturnCodes.ParseInvalidDuplicateCommandError, "Duplicate commands provided.", "/scan", "/scan")]
        [InlineData(ReturnCodes.ParseInvalidDuplicateOptionError, "Duplicate option was provided: '-report'", "/scan", "-report=a", "-report=b")]
        [InlineData(ReturnCodes.ParseInvalidOptionsError, "Invalid option provided: '-foo'.", "/scan", "-foo")]
        [InlineData(ReturnCodes.ParseInvalidOptionsError, "Unsupported option '-reboot' is provided for the command '/scan'.", "/scan", "-reboot=enable")]
        [InlineData(ReturnCodes.ParseInvalidOptionsError, "Command line options are missing or invalid.", "/generateEncryptedPassword")]
        [InlineData(ReturnCodes.ParseInvalidOptionsError, "requires the options '-password' and '-encryptionKey'", "/generateEncryptedPassword", "-password=x")]
        public void CommandLine_ErrorsEndWithTheirMessageAndCode(ReturnCodes expected, string message, params string[] args)
        {
            (int code, string output) = _cli.Run(args);

            Assert.Equal((int)expected, code);
            Assert.Contains(message, output);
        }

        /// <summary>
        /// Every row ends with ParseInvalidOptionDataError and differs only in its message: a
        /// missing value, a value on a flag, a word outside the allowed set, a wrong file
        /// extension, an unsupported scheme, a 65-character password against a 64 limit, a
        /// 7-character key against the minimum of 8, a port above 65535, and a host whose own port
        /// disagrees with -proxyPort.
        /// </summary>
        [Theory]
        [InlineData("The option '-outputLog' is missing a value.", "/scan", "-outputLog")]
        [InlineData("The option '-silent' does not require a value.", "/scan", "-silent=yes")]
        [InlineData("A value of 'enable' or 'disable' was expected for option '-reboot'.", "/applyUpdates", "-reboot=maybe")]
        [InlineData("The value provided for option '-updateType' is not valid.", "/scan", "-updateType=bios,toaster")]
        [InlineData("does not have the expected file extension", "/scan", "-outputLog=scan.txt")]
        [InlineData("must be a path or an http or https address", "/scan", "-catalogLocation=ftp://host/catalog.xml")]
        [InlineData("The value provided for option '-password' is longer than 64 characters", "/generateEncryptedPassword", "-password=12345678901234567890123456789012345678901234567890123456789012345", "-encryptionKey=" + Key)]
        [InlineData("The encryption key must be 8 to 64 characters long", "/generateEncryptedPassword", "-password=x", "-encryptionKey=weakkey")]
        [InlineData("The value for option '-proxyPort' should be in the range of 0 to 65535", "/configure", "-proxyPort=70000")]
        [InlineData("has an invalid scheme", "/configure", "-proxyHost=ftp://proxy", "-proxyPort=8080")]
        [InlineData("conflicts with the specified value (proxy:8080)", "/configure", "-proxyHost=proxy:8080", "-proxyPort=3128")]
        public void OptionValues_AreCheckedWithTheirMessage(string message, params string[] args)
        {
            (int code, string output) = _cli.Run(args);

            Assert.Equal((int)ReturnCodes.ParseInvalidOptionDataError, code);
            Assert.Contains(message, output);
        }

        /// <summary>
        /// Each option in these pairs is valid on its own but not together with the other: locking
        /// the settings while changing one, importing and exporting at once, and asking for both
        /// schedule modes.
        /// </summary>
        [Theory]
        [InlineData("/configure", "-lockSettings=enable", "-catalogLocation=catalog.xml")]
        [InlineData("/configure", "-importSettings=a.xml", "-exportSettings=out")]
        [InlineData("/configure", "-scheduleAuto", "-scheduleManual")]
        public void ConfigureOptions_InvalidCombinationsAreRefused(params string[] args)
        {
            (int code, string output) = _cli.Run(args);

            Assert.Equal((int)ReturnCodes.ParseInvalidOptionCombinationError, code);
            Assert.Contains("Invalid combination of switches provided.", output);
        }
    }
}
