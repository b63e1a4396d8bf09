using System;
using System.IO;
using Xunit;

// The tests share process-wide settings (the state folder, PRIVOTRO_API_URL), so they run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privotro.Tests;

/// <summary>
/// Keeps the app's state folder out of the real profile: under Mono, LocalApplicationData follows
/// XDG_DATA_HOME. Each test starts with an empty state folder.
/// </summary>
public abstract class Sandbox
{
    static readonly string Home = Path.Combine(Path.GetTempPath(), "privotro-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string StateDir = Path.Combine(Home, "Privotro", "win32");

    protected Sandbox()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        if (Directory.Exists(StateDir)) Directory.Delete(StateDir, true);
    }
}
