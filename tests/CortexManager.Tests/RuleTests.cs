/*
 * Checks single rules of the code under test by direct calls, reaching Installer's private static
 * methods by reflection. CallPrivate unwraps TargetInvocationException so that Assert.Throws sees
 * the exception the method itself threw.
 */
using System;
using System.Reflection;
using Xunit;

namespace CortexManager.Tests
{
    /// <summary>The rules that the jobs rest on: quoting, reading bundle values, the uninstaller's
    /// delete screen, finding the bundle in main's output, and cleaning terminal output.</summary>
    public class RuleTests
    {
        private static object CallPrivate(Type type, string name, params object[] args)
        {
            // Looks up only non-public static methods. A misspelt name makes GetMethod return
            // null, and the call then fails with NullReferenceException.
            try { return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void WindowsQuotingDropsQuotesAndBackslashes()
        {
            // The input a"b\c comes out as \"abc\": the inner quote and backslash are removed, and
            // the whole is wrapped in escaped quotes.
            Assert.Equal("\\\"abc\\\"", ProvisionSettings.QuoteWindows("a\"b\\c"));
        }

        [Fact]
        public void BundleValuesThatAreNotUnderstoodReadAsUnset()
        {
            // The strings 1 and 0 and an uppercase FALSE read as bools, but yes does not. The
            // number 1.5 is not an integer, and a missing key reads as null just like a value that
            // cannot be understood.
            var bundle = CortexBundle.Parse("{\"cortexBundle\":1,\"settings\":{\"a\":\"1\",\"b\":\"0\",\"c\":\"yes\",\"d\":1.5,\"e\":\"FALSE\"}}");
            Assert.Equal(true, bundle.SettingBool("a"));
            Assert.Equal(false, bundle.SettingBool("b"));
            Assert.Null(bundle.SettingBool("c"));
            Assert.Null(bundle.SettingInt("d"));
            Assert.Equal(false, bundle.SettingBool("e"));
            Assert.Null(bundle.SettingInt("missing"));
        }

        [Fact]
        public void UninstallDeletesOnlyVettedCortexPaths()
        {
            // Refused: empty, root, a parent of the install folder, relative paths, a home folder
            // itself, .. traversal, a space, and a shell separator. Each path is its own assertion
            // message.
            foreach (var refused in new[] { "", "/", "/opt", "opt/cortex", "/home/pi", "/opt/cortex/../etc", "/home/pi/Cortex C", "/home/pi/cortex;rm" })
                Assert.False((bool)CallPrivate(typeof(Installer), "SafeToDelete", refused), refused);
            foreach (var allowed in new[] { "/opt/cortex", "/home/pi/CortexC", "/root/.cache/vcpkg" })
                Assert.True((bool)CallPrivate(typeof(Installer), "SafeToDelete", allowed), allowed);
        }

        [Fact]
        public void TheBundleIsTakenFromAroundMainsOtherOutput()
        {
            // The JSON object is cut out from the sudo prompt and progress lines around it. Text
            // with } before { throws InstallException.
            Assert.Equal("{\"cortexBundle\":1,\"a\":{}}",
                CallPrivate(typeof(Installer), "ExtractJson", "[sudo] password\nreading {\"cortexBundle\":1,\"a\":{}}\ndone"));
            Assert.Throws<InstallException>(() => CallPrivate(typeof(Installer), "ExtractJson", "} error {"));
        }

        [Fact]
        public void TerminalOutputLosesEscapesAndCarriageReturns()
        {
            // The title sequence ending in BEL, the colour codes, ESC = and the \r of \r\n are all
            // removed, leaving ok\nnext.
            Assert.Equal("ok\nnext", DeviceSession.StripAnsi("\x1b]0;title\x07\x1b[1;32mok\x1b[0m\r\n\x1b=next"));
        }
    }
}
