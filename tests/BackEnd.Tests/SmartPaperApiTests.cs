/*
 * Checks how the API client layer behaves when there is nothing to return: registry reads with no
 * value, and KrollManager calls that find no row or reach no server.
 */
using System.Data;

using SmartPaper.API.Common;
using SmartPaper.API.Config;
using SmartPaper.API.Controller;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("services")]
    public class SmartPaperApiTests
    {
        private readonly TestEnvironment env;

        public SmartPaperApiTests(TestEnvironment env)
        {
            this.env = env;
        }

        /// <summary>
        /// Builds a KrollManager on Settings that point at the given base URL; the other setParams
        /// arguments are fixed test values.
        /// </summary>
        private KrollManager Kroll(string url)
        {
            Settings settings = new Settings();
            settings.setParams("C1", url, "KEY1", false);
            return new KrollManager(settings);
        }

        [Fact]
        public void AbsentRegistryValueIsEmpty()
        {
            env.SetRegistry("SmartKroll", "user_name", "kroll");
            Assert.Equal("kroll", RegistryHelper.GetRegistry("user_name", "SmartKroll"));
            // A value never set under the key and a whole unknown application name both give an
            // empty string.
            Assert.Equal("", RegistryHelper.GetRegistry("store_code", "SmartKroll"));
            Assert.Equal("", RegistryHelper.GetRegistry("user_name", "NoSuchApp"));
        }

        [Fact]
        public void QueueOfAnotherStoreIsNull()
        {
            // No queue row has store S999, so the server answers with an empty list, which
            // GetKrollQueue is expected to turn into null.
            Assert.Null(Kroll(env.ApiUrl).GetKrollQueue("S999", "kroll", "", "M1"));
        }

        [Fact]
        public void FailedCallsGiveNullOrFalse()
        {
            // With no row of that id, the server answers fail, and the update is expected to
            // report false.
            Assert.False(Kroll(env.ApiUrl).UpdateKrollQueue("no-such-id", "", "", "0", "M1", "S100"));
            // Nothing listens on port 1, so the failed connection is expected to give null rather
            // than an exception.
            Assert.Null(Kroll("http://localhost:1").GetKrollQueue("S100", "kroll", "", "M1"));
        }
    }
}
