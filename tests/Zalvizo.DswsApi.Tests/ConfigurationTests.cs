using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Zalvizo.DswsApi.Tests
{
    [Collection("Service")]
    public class ConfigurationTests
    {
        [Fact]
        public void SettingsComeFromAppConfig()
        {
            Assert.Equal("DswsApi.Tests", DSClient.Options.Application);
            Assert.Equal(TimeSpan.FromMinutes(2), DSClient.Options.EndPointBehavior.ConnectionReceiveTimeout);
            Assert.True(DSClient.Options.EndPointBehavior.UseCompression);
        }

        [Fact]
        public void TracingWritesToTheGivenListeners()
        {
            var written = new StringWriter();
            var listener = new TextWriterTraceListener(written);
            DSClient.Options.Advanced.ConfigureTracing(SourceLevels.Warning, listener);
            try
            {
                DSClient.Init();
                // At Warning level the initialization message is filtered out, so the writer stays
                // empty.
                Assert.Equal("", written.ToString());

                // With no listener passed, only the level changes; the listener added before still
                // gets the message.
                DSClient.Options.Advanced.ConfigureTracing(SourceLevels.Information);
                DSClient.Init();
                Assert.Contains("DSClient initialized. EP:", written.ToString());
            }
            finally
            {
                DSClient.Options.Advanced.ConfigureTracing(SourceLevels.Off);
                // Removes the listener from the shared trace source so later tests do not write
                // into this StringWriter.
                Logger._traceSource.Listeners.Remove(listener);
            }
        }
    }
}
