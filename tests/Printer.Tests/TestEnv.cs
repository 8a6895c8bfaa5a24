using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Printer.Tests
{
    /// <summary>Gives the whole test run a scratch %APPDATA% (XDG_CONFIG_HOME under Mono) and scratch folders.</summary>
    internal static class TestEnv
    {
        static readonly object _lock = new object();
        static string _root;

        /// <summary>Scratch root of this run; %APPDATA% points below it from the first call on.</summary>
        public static string Root
        {
            get
            {
                lock (_lock)
                {
                    if (_root == null)
                    {
                        _root = Path.Combine(Path.GetTempPath(), "printer-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                        Directory.CreateDirectory(Path.Combine(_root, "appdata"));
                        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "appdata"));
                        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(_root, "appdata"));
                    }
                    return _root;
                }
            }
        }

        /// <summary>A new empty folder under the scratch root.</summary>
        public static string NewDir(string name)
        {
            string d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
