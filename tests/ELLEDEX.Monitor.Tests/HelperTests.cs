/*
 * Each test pins how one group of shared helpers treats null, empty, case and out-of-range input,
 * the cases a caller is most likely to get wrong. The tests share no state and need no setup.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ELLEDEX.Monitor.Common;
using ELLEDEX.Monitor.Common.Extensions;
using ELLEDEX.Monitor.Common.Extensions.Legacy;
using ELLEDEX.Monitor.Common.Helpers;
using ELLEDEX.Monitor.Common.Types;
using MM.Framework.Utils.Net;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    public class HelperTests
    {
        [Fact]
        public void StringExtensions_FollowTheirNullAndCaseRules()
        {
            Assert.True("Abc".SafeEquals("aBC"));
            // Null and the empty string count as equal, but a value against null does not.
            Assert.True(((string)null).SafeEquals(""));
            Assert.False("a".SafeEquals(null));
            // Empty pieces between separators are kept, while input that is only whitespace gives
            // an empty list.
            Assert.Equal(new List<string> { "a", "", "b" }, " a , ,b ".SafeSplitAndTrim(','));
            Assert.Empty(" ".SafeSplitAndTrim(','));
            // A whitespace-only value counts as missing and yields the fallback.
            Assert.Equal("fallback", "  ".GetValueOrDefault("fallback"));
            Assert.Equal("value", "value".GetValueOrDefault("fallback"));
            Assert.True("Hello World".ContainsCaseInsensitive("WORLD"));
            Assert.False(((string)null).ContainsCaseInsensitive("x"));
            Assert.False("Hello".ContainsComparison("HELLO", StringComparison.Ordinal));
            Assert.True("plain text".IsPrintable());
            Assert.False("bell\a".IsPrintable());
            // A surrogate pair is not printable, just like the control character above.
            Assert.False("\uD83D\uDE00".IsPrintable());
            Assert.Equal("file", "file".PluralizeIfNeed(1));
            // Only a count of exactly 1 stays singular; both 0 and null pluralize.
            Assert.Equal("files", "file".PluralizeIfNeed(0));
            Assert.Equal("files", "file".PluralizeIfNeed(null));
        }

        [Fact]
        public void DictionaryExtensions_TellAMissingKeyOnlyThroughGetValueOrNull()
        {
            var dictionary = new Dictionary<string, int> { { "zero", 0 } };

            // A missing key and a stored 0 look the same through GetValueOrDefault and
            // GetValueSafe; only GetValueOrNull tells them apart by returning null.
            Assert.Equal(0, DictionaryExtensions.GetValueOrDefault(dictionary, "missing"));
            Assert.Equal(0, dictionary.GetValueSafe("missing"));
            Assert.Null(dictionary.GetValueOrNull("missing"));
            Assert.Equal(0, dictionary.GetValueOrNull("zero"));
        }

        private class Sample
        {
            public int Number { get; set; }
            public string Text { get; set; }
            public int? Optional { get; set; }
        }

        [Fact]
        public void ObjectExtensions_AllDefaultValuesSkipsTheExceptions()
        {
            // A nullable set to 0 and a string set to empty both count as non-default; the set
            // passed in names properties to ignore.
            Assert.True(new Sample().AllDefaultValues());
            Assert.False(new Sample { Optional = 0 }.AllDefaultValues());
            Assert.False(new Sample { Text = "" }.AllDefaultValues());
            Assert.True(new Sample { Number = 3 }.AllDefaultValues(new HashSet<string> { "Number" }));
        }

        [Fact]
        public void PaginationHelper_ConvertsPagesToSkipAndTake()
        {
            // Pages count from 1: page 3 of size 20 skips (3 - 1) × 20 = 40, while page 0 is
            // clamped to a skip of 0.
            var page = PaginationHelper.ConvertToSkip(3, 20);
            Assert.Equal(40, page.Skip);
            Assert.Equal(20, page.Take);

            // No page and no size mean everything: a skip of 0 and a take of int.MaxValue.
            var all = PaginationHelper.ConvertToSkip(null, null);
            Assert.Equal(0, all.Skip);
            Assert.Equal(int.MaxValue, all.Take);
            Assert.Equal(0, PaginationHelper.ConvertToSkip(0, 20).Skip);
        }

        [Fact]
        public void BytesExtensions_FormatsAMacAddress()
        {
            // Each byte becomes two hex digits, lowercase unless asked otherwise, joined by the
            // separator.
            Assert.Equal("0a:1b", new byte[] { 0x0A, 0x1B }.ConvertToMacAddress(":"));
            Assert.Equal("0A1B", new byte[] { 0x0A, 0x1B }.ConvertToMacAddress(uppercase: true));
            Assert.Throws<InvalidOperationException>(() => new byte[0].ConvertToMacAddress());
        }

        [Fact]
        public void TaskHelper_TellsPendingFromFinishedTasks()
        {
            // A task that is created but not started counts as pending, and a null task throws.
            Assert.True(TaskHelper.IsTaskPendingOrRunning(new Task(() => { })));
            Assert.False(TaskHelper.IsTaskPendingOrRunning(Task.CompletedTask));
            Assert.Throws<ArgumentNullException>(() => TaskHelper.IsTaskPendingOrRunning(null));
        }

        [Fact]
        public void FirstElementHelpers_GiveTheFirstOrTheDefaultAndRefuseNull()
        {
            Assert.Equal(7, FirstElementHelpers.FirstElement(new[] { 7, 8 }));
            // Empty input gives the element type's default: null for strings, 0 for ints.
            Assert.Null(FirstElementHelpers.FirstElement(new string[0]));
            Assert.Equal("a", FirstElementHelpers.FirstListElement(new List<string> { "a" }));
            Assert.Equal(0, FirstElementHelpers.FirstListElement(new List<int>()));
            Assert.False(FirstElementHelpers.HasItems(new List<int>()));
            Assert.True(FirstElementHelpers.HasItems(new List<int> { 1 }));
            Assert.Throws<ArgumentNullException>(() => FirstElementHelpers.FirstElement<int>(null));
            Assert.Throws<ArgumentNullException>(() => FirstElementHelpers.HasItems<int>(null));
        }

        [Fact]
        public void EnumerableExtensions_ToHashSetCollapsesDuplicates()
        {
            Assert.Equal(2, EnumerableExtensions.ToHashSet(new[] { "a", "b", "a" }).Count);
        }

        [Fact]
        public void InstallerPathTemplate_ReplacesThePlaceholder()
        {
            // The template must contain the placeholder: a template without it throws at
            // construction, as does an empty template, and an empty token throws when used.
            var template = new InstallerPathTemplate("/installers/{token}/setup.exe", "{token}");

            Assert.Equal("/installers/abc/setup.exe", template.GetInstallerPathWithRealToken("abc"));
            Assert.Throws<ArgumentNullException>(() => template.GetInstallerPathWithRealToken(""));
            Assert.Throws<Exception>(() => new InstallerPathTemplate("/installers/setup.exe", "{token}"));
            Assert.Throws<ArgumentNullException>(() => new InstallerPathTemplate("", "{token}"));
        }

        [Fact]
        public void ProxySettingsExtensions_PreferTheSettings()
        {
            // Server and port form an http URI, and the user name and password become a
            // NetworkCredential.
            var proxy = new ProxySettings { Server = "proxy.local", Port = 3128, Username = "user", Password = "pass" }.ToWebProxy(true);

            Assert.Equal(new Uri("http://proxy.local:3128/"), ((WebProxy)proxy).Address);
            Assert.Equal("user", ((NetworkCredential)proxy.Credentials).UserName);
            // With no settings, the flag chooses between no proxy and WebRequest.DefaultWebProxy.
            Assert.Null(((ProxySettings)null).ToWebProxy(false));
            Assert.Same(WebRequest.DefaultWebProxy, ((ProxySettings)null).ToWebProxy(true));
        }

        [Fact]
        public void DoSafe_KeepsTheResultOrTheException()
        {
            var success = ExecutionUtils.DoSafe(() => 42);
            Assert.True(success.IsSuccess);
            Assert.Equal(42, success.Data);

            // The exception is captured, not rethrown, and Data holds the default 0.
            var failure = ExecutionUtils.DoSafe<int>(() => throw new InvalidOperationException("broken"));
            Assert.False(failure.IsSuccess);
            Assert.Equal("broken", failure.Exception.Message);
            Assert.Equal(0, failure.Data);
        }
    }
}
