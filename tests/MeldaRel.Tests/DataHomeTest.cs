using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Xunit;

// The tests point the process's local application data folder (and with it the registry stand-in) at their own folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaRel.Tests
{
    /// <summary>
    /// Each test gets a fresh temporary folder as XDG_DATA_HOME, which is deleted recursively on
    /// dispose.
    /// </summary>
    public abstract class DataHomeTest : IDisposable
    {
        protected readonly string DataHome = Directory.CreateTempSubdirectory("meldarel-").FullName;

        protected DataHomeTest()
        {
            // The variable is set for the whole process, hence parallel tests are disabled.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        public void Dispose() => Directory.Delete(DataHome, true);

        protected static IConfiguration Config(params (string Key, string Value)[] settings)
        {
            var values = new Dictionary<string, string?>();
            // A repeated key keeps its last value.
            foreach (var (key, value) in settings) values[key] = value;
            return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        }
    }
}
