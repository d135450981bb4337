/*
 * Checks that Config rejects a wrong argument count and reads five arguments, the fifth being a
 * delay in seconds and the fourth naming a key=value string file. A temporary string file is
 * written with one line per lookup rule, and the rules are checked through GetString.
 */
using System;
using System.IO;
using Xunit;

namespace weldebex
{
    //----------------------------------------------------------
    // ConfigTests: the arguments as Application_Startup hands them to Config
    //----------------------------------------------------------
    public class ConfigTests
    {
        [Fact]
        public void WrongArgumentCountIsInvalid()
        {
            // Startup turns this exception into the usage box and exit code 1
            Assert.Throws<ArgumentException>(() => new Config(new[] { "url", "result.txt", "log.txt", "strings.txt" }));
        }

        [Fact]
        public void ArgumentsAndStringFileAreRead()
        {
            // A fresh GUID name keeps parallel runs from sharing a file.
            string stringFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllLines(stringFile, new[]
            {
                "Strings for the test",
                "=no key",
                " IDS_WEBAUTH_WINDOW_TITLE =  Sign in  ",
                "IDS_EMPTY=",
                "IDS_MEDIUMAPPNAME=First",
                "IDS_MEDIUMAPPNAME=Second",
            });
            try
            {
                Config config = new Config(new[] { "http://localhost/authorize", "result.txt", "log.txt", stringFile, "3" });

                Assert.Equal("http://localhost/authorize", config.Url);
                Assert.Equal("result.txt", config.ResultFile);
                Assert.Equal("log.txt", config.LogFile);
                Assert.Equal(3, config.DelaySeconds);

                // Spaces around both key and value are expected to be trimmed.
                Assert.Equal("Sign in", config.GetString("IDS_WEBAUTH_WINDOW_TITLE"));
                // An empty value is expected to fall back to the key itself.
                Assert.Equal("IDS_EMPTY", config.GetString("IDS_EMPTY"));
                // With a duplicate key, the later line should win.
                Assert.Equal("Second", config.GetString("IDS_MEDIUMAPPNAME"));
                // The "=no key" line must not map the empty key to "no key".
                Assert.Equal("", config.GetString(""));
                Assert.Equal("IDS_UNKNOWN", config.GetString("IDS_UNKNOWN"));
            }
            finally
            {
                // Runs even when an assertion fails, so no temporary file is left behind.
                File.Delete(stringFile);
            }
        }
    }
}
