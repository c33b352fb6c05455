/*
 * Checks the sync side's extension methods for sex-to-gender text, DBNull and null swaps,
 * object-to-string trimming, and finding the innermost exception.
 */
using System;
using DorveTia.SyncSide;
using Xunit;

namespace Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void ConversionsOfTheSyncSide()
        {
            // Single letters map in either case; GAWECA and weca map as the test shows, empty
            // input stays empty, and unmatched text passes through unchanged.
            Assert.Equal("Male", "GAWECA".ConvertSLSexToGender());
            Assert.Equal("Female", "weca".ConvertSLSexToGender());
            Assert.Equal("Female", "F".ConvertSLSexToGender());
            Assert.Equal("Male", "m".ConvertSLSexToGender());
            Assert.Equal("Unknown", "u".ConvertSLSexToGender());
            Assert.Equal("", "".ConvertSLSexToGender());
            Assert.Equal("Other", "Other".ConvertSLSexToGender());

            Assert.Null(DBNull.Value.DbNullToNull());
            Assert.Equal("x", "x".DbNullToNull());
            Assert.Equal(DBNull.Value, ((object)null).NullToDbNull());
            Assert.Equal(5, 5.NullToDbNull());

            Assert.Equal("", ((object)null).ToStringFromObject());
            // Surrounding spaces are trimmed, and a bare [] counts as empty.
            Assert.Equal("", " [] ".ToStringFromObject());
            Assert.Equal("a", " a ".ToStringFromObject());

            var inner = new InvalidOperationException("inner");
            // GetInnerException walks down through every level of wrapping to the innermost
            // exception.
            Assert.Same(inner, new Exception("outer", new Exception("middle", inner)).GetInnerException());
        }
    }
}
