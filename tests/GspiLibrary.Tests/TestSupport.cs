using System;
using System.IO;
using GspiLibrary;
using TypeExtensions;
using Xunit;

// GspiDebug shares one unsynchronised writer among all callers, so tests that log must not run
// at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the compiler only needs it to exist.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace GspiLibrary.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// GspiDebug opens its file once per process, at the first write from any test, so the
        /// log folder is set before any test runs. GspiDebug creates the folder itself.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void SetLogDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "GspiLibrary.Tests-" + Guid.NewGuid().ToString("N"));
            GspiDebug.LogDirectory = directory;
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (IOException)
                {
                }
            };
        }

        internal static GspiMessage Message(byte extension, byte messageType, params byte[] payload)
        {
            var message = new GspiMessage { Address = 1, Extension = extension, MessageType = messageType };
            message.Payload.AddRange(payload);
            return message;
        }
    }

    /// <summary>
    /// Reaches GspiBase's protected frame reader.
    /// </summary>
    internal class FrameReader : GspiBase
    {
        internal static GspiResponse Read(byte[] frame)
        {
            return ReadResponse(new TimeoutMemoryStream(frame));
        }

        /// <summary>
        /// ReadFrame sets ReadTimeout, which a plain MemoryStream refuses.
        /// </summary>
        private class TimeoutMemoryStream : MemoryStream
        {
            public TimeoutMemoryStream(byte[] buffer) : base(buffer)
            {
            }

            public override int ReadTimeout { get; set; }
        }
    }
}
