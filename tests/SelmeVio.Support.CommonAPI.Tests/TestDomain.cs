using System;

namespace SelmeVio.Support.CommonAPI.Tests
{
    /// <summary>
    /// Runs test code in an AppDomain of its own with the given config file. Under Mono the
    /// configuration of a domain is read once and HttpRuntime takes it over, so code that needs
    /// other settings, or starts HttpRuntime, runs apart from the other tests.
    /// </summary>
    internal static class TestDomain
    {
        public static void Run(string configFile, CrossAppDomainDelegate action)
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = configFile;
            // A program's own domain has its base directory with a trailing separator.
            setup.ApplicationBase = setup.ApplicationBase.TrimEnd('/') + "/";
            AppDomain domain = AppDomain.CreateDomain("test", null, setup);
            try
            {
                domain.DoCallBack(action);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
