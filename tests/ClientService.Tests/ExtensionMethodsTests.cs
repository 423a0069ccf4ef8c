/*
 * Tests of the key=value string helpers ToCsv, ToValueByKey and TrimmedOf.
 */
using System;
using System.Collections.Generic;
using ClientService;
using Xunit;

namespace ClientService.Tests
{
    public class ExtensionMethodsTests
    {
        [Fact]
        public void ToCsvWritesPairsPlainOrQuotedAndReadsBack()
        {
            var values = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } };
            Assert.Equal("a=1,b=2", values.ToCsv());
            Assert.Equal("a=\"1\",b=\"2\"", values.ToCsv(',', '"'));
            Assert.Equal(values, "a=\"1\",b=\"2\"".ToValueByKey(',', '"'));
        }

        [Fact]
        public void ToValueByKeySkipsMalformedSegmentsAndThrowsOnRepeatedKey()
        {
            // A segment is kept only if it has exactly one "=". So "junk", "b=2=3" and the empty
            // segment are dropped, while "c=" gives an empty value.
            var values = "a=1,junk,b=2=3,,c=".ToValueByKey();
            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "c", "" } }, values);
            Assert.Empty("".ToValueByKey());
            Assert.Throws<ArgumentException>(() => "a=1,a=2".ToValueByKey());
        }

        [Fact]
        public void TrimmedOfRemovesRunsFromEachEnd()
        {
            Assert.Equal("ab", "--ab-".TrimmedOf("-"));
            Assert.Equal("", "---".TrimmedOf("-"));
            // With a second argument of "", the trailing "-" stays and only the leading run is
            // removed.
            Assert.Equal("ab-", "--ab-".TrimmedOf("-", ""));
        }
    }
}
