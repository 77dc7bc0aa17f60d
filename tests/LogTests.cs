/*
 * Writes a text line and an exception through Log, then reads log.txt from the working directory
 * and checks that each came out as a line starting with a bracketed time stamp.
 */
using System;
using System.IO;
using ConnectionProvider;
using Xunit;

namespace ConnectionProvider.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogAppendsTimeStampedLines()
        {
            Log.Write("Hosting with following settings:");
            Log.Write(new InvalidOperationException("Sequence contains no matching element"));

            string[] lines = File.ReadAllLines("log.txt");
            Assert.Contains(lines, l => l.StartsWith("[") && l.EndsWith("] Hosting with following settings:"));
            Assert.Contains(lines, l => l.StartsWith("[") && l.Contains("] System.InvalidOperationException: Sequence contains no matching element"));
        }
    }
}
