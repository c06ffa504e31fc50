/*
 * Checks the random code generator and the DateTime difference extensions by calling them
 * directly, with no shared state between the two tests.
 */
using System;
using System.Linq;
using Solberen.Marketing.Extensions;
using Solberen.Marketing.Helpers;
using Xunit;

namespace Solberen.Tests
{
    public class HelperTests
    {
        [Fact]
        public void GenerateString_GivesCodesOfTheAlphabetInTheAskedCase()
        {
            // Asks for twenty upper-case codes of sixteen characters. The later check that more
            // than one distinct value appears catches a generator that keeps repeating one result.
            var codes = RandomGenerator.GenerateStringList(16, 20, RandomGenerator.TransformType.ToUpper);

            Assert.All(codes, code => Assert.Matches("^[0-9A-Z]{16}$", code));
            Assert.True(codes.Distinct().Count() > 1);
            Assert.Matches("^[0-9a-z]{8}$", RandomGenerator.GenerateString(8, RandomGenerator.TransformType.ToLower));
            // A zero length gives an empty string, not an error.
            Assert.Equal("", RandomGenerator.GenerateString(0));
        }

        [Fact]
        public void DateTimeExtensions_CountWholeMonthsAndDaysInEitherOrder()
        {
            // January 31 to February 28 counts as one whole month even though the day of month
            // falls.
            Assert.Equal(1, new DateTime(2021, 1, 31).GetTotalMonthsFrom(new DateTime(2021, 2, 28)));
            Assert.Equal(0, new DateTime(2021, 3, 1, 23, 0, 0).GetTotalMonthsFrom(new DateTime(2021, 3, 31)));
            // Here the later date is the receiver, so the count does not depend on argument order.
            Assert.Equal(13, new DateTime(2022, 2, 15).GetTotalMonthsFrom(new DateTime(2021, 1, 15)));
            // Only two hours separate these times, yet the result is 1, so a partial day that
            // crosses midnight counts as a day.
            Assert.Equal(1, new DateTime(2021, 3, 11, 1, 0, 0).GetTotalDaysFrom(new DateTime(2021, 3, 10, 23, 0, 0)));
        }
    }
}
