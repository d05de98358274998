/*
 * Checks that AppSetHelper.GetValue reads string, int and DateTime settings from the test
 * program's config file and returns the given default for a missing key. Parallel test runs are
 * off for the whole assembly because the tests share files and the current directory.
 */
using System;
using SelmeVio.Support.CommonAPI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelmeVio.Support.CommonAPI.Tests
{
    public class AppSetHelperTests
    {
        [Fact]
        public void GetValueReadsConfigAndFallsBackToDefault()
        {
            Assert.Equal("CommonAPI", AppSetHelper.GetValue("Name", "none"));
            Assert.Equal(42, AppSetHelper.GetValue("Number", 0));
            Assert.Equal(new DateTime(2026, 8, 1, 8, 30, 0), AppSetHelper.GetValue("Date", DateTime.MinValue));
            Assert.Equal("none", AppSetHelper.GetValue("Missing", "none"));
            Assert.Equal(7, AppSetHelper.GetValue("Missing", 7));
        }
    }
}
