/*
 * Tests the BelmeVan.Core number helpers: invariant parsing and formatting for double, int and
 * uint, and formatting of boxed values. The tests cover culture independence, range limits and
 * fallbacks.
 */
using System.Globalization;
using System.Threading;
using BelmeVan.Core;
using Xunit;

namespace Misaro.Tests
{
    /// <summary>
    /// The number types NumericTextBox and NumericDropdown rest on.
    /// </summary>
    public class NumberParsingTests
    {
        [Fact]
        public void SxDouble_ParsesInvariant_WhateverTheCurrentCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // In de-DE the comma is the decimal separator, so parsing "1.5" with the current
                // culture would not give 1.5. The culture is restored in finally because it
                // belongs to the thread and would carry over to later tests.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.True("1.5".TryParseInvariant(out double value));
                Assert.Equal(1.5, value);
                Assert.Equal(2.25, SxDouble.ParseInvariant("2.25"));
                Assert.Equal("1.5", 1.5.ToInvariantString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SxInt32_AcceptsWholeDecimals_RejectsFractions_AndFallsBack()
        {
            // Surrounding spaces and a ".0" fraction are accepted because the value is still
            // whole.
            Assert.True(SxInt32.TryParseInvariant(" -5.0 ", out int value));
            Assert.Equal(-5, value);
            Assert.False(SxInt32.TryParseInvariant("5.5", out int _));
            Assert.Equal(7, SxInt32.TryParseInvariant("x", 7));
            Assert.Equal(7, SxInt32.TryParseInvariant(null, 7));
            // This is int.MaxValue + 1, so it is rejected instead of wrapping around.
            Assert.False(SxInt32.TryParseInvariant("2147483648", out int _));
        }

        [Fact]
        public void SxUInt32_RejectsNegativeAndOutOfRange_ButAcceptsMinusZero()
        {
            Assert.True("42".TryParseInvariant(out uint value));
            Assert.Equal(42u, value);
            Assert.False("-1".TryParseInvariant(out uint _));
            Assert.True("-0".TryParseInvariant(out uint zero));
            Assert.Equal(0u, zero);
            // This is uint.MaxValue + 1. The next line expects ParseInvariant to throw where
            // TryParseInvariant only returns false.
            Assert.False("4294967296".TryParseInvariant(out uint _));
            Assert.Throws<System.OverflowException>(() => SxUInt32.ParseInvariant("-1"));
        }

        [Fact]
        public void SxNumber_FormatsOnlyItsFourNumberTypes()
        {
            // 2.345 with one decimal is formatted as "2.3".
            Assert.Equal("2.3", SxNumber.ToInvariantString(2.345, 1));
            Assert.Equal("3", ((object)3u).ToInvariantString());
            // A boxed long is not one of the handled types, so the result is null, not a string.
            Assert.Null(((object)3L).ToInvariantString());
            Assert.True(((object)1.5f).IsNumber());
            Assert.False(((object)"1").IsNumber());
        }
    }
}
