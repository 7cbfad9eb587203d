using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share the settings, the spot table and the UI thread of the program, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace ZalreLor.Tests
{
    /// <summary>
    /// Points local application data (and the settings folders) at a temporary folder before any
    /// test runs, so the tests never touch the user's settings, lease, logs or map cache.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "zalrelor-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }
    }
}
