/*
 * Checks the config update and ConfigFileHandler.setParameter against a temporary file. Each test
 * points the static path fields at that file, which Dispose deletes afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace NativeSoftphoneHandler.Tests
{
    // every test that sets Program.config or ConfigFileHandler.configfile stays in this class
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own fresh temp file.
        /// </summary>
        private string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void updateMovesConfigToThisVersion()
        {
            File.WriteAllText(file, "[sip]\nsip_port=5060\nuse_rport=1\n\n[net]\nenable_nat_helper=1\nmtu=1300\n\n[misc]\nns_version=1.0.5\nhistory_max_size=30\n");
            // Updates takes its path from Program.config, so the path is redirected before the
            // check.
            Program.config = file;

            Assert.True(Updates.needUpdate());
            Updates.doUpdate();

            // Going from 1.0.5 to 1.0.6 sets use_rport and enable_nat_helper from 1 to 0 and
            // writes ns_version=1.0.6. Every other line, blank lines included, stays as it was, so
            // a second check finds nothing to update.
            Assert.Equal("[sip]\nsip_port=5060\nuse_rport=0\n\n[net]\nenable_nat_helper=0\nmtu=1300\n\n[misc]\nns_version=1.0.6\nhistory_max_size=30\n", File.ReadAllText(file));
            Assert.False(Updates.needUpdate());
        }

        [Fact]
        public void setParameterReplacesAddsAndRemovesWithinItsSegment()
        {
            File.WriteAllText(file, "[sip]\nexpires=3600\nregister=1\n[rtp]\nexpires=60\n");
            ConfigFileHandler.configfile = file;

            Assert.True(ConfigFileHandler.setParameter("sip", "expires", "600"));
            Assert.True(ConfigFileHandler.setParameter("sip", "contact", "sip:me@localhost"));
            Assert.True(ConfigFileHandler.setParameter("sip", "register", null));

            // expires changes only inside [sip], while the expires under [rtp] keeps 60. A null
            // value deletes register, and the new contact key ends up first in its segment.
            Assert.Equal("[sip]\ncontact=sip:me@localhost\nexpires=600\n[rtp]\nexpires=60\n", File.ReadAllText(file));
        }
    }
}
