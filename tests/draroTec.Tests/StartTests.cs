using System;
using System.IO;
using draroTec.Host;
using Xunit;

// Forms' platform is process-wide: the tests that set their own (FormsPlatform.Init) must not run
// while the app's tests do.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace draroTec.Tests
{
    /// <summary>
    /// The app as the host starts it, with a fresh data folder. Forms and the device are
    /// process-wide, so all tests that run the app share this one start: [Collection("App")],
    /// which runs alone, after the other tests, that set Forms and the data folder for themselves.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public AppFixture() => Host = HostApp.Start(Path.Combine(Path.GetTempPath(), "draroTec-tests-" + Path.GetRandomFileName()));

        public HostApp Host { get; }

        public void Dispose() => Host.Dispose();
    }

    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
