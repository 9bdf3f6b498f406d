/*
 * Checks the small extension and reflection helpers: timestamp conversion both ways, JSON round
 * trips of a self-referencing object, the time-prefixed key generator, TipException's message and
 * code, and TypeUtility's attribute lookup, setting a property by name and mapping between types.
 * TableAttribute, ShopRow and ShopView exist only as fixtures for these calls.
 */
using System;
using System.Text.RegularExpressions;
using FensaZo.Common;
using FensaZo.Common.Extensions;
using FensaZo.Common.Model;
using Xunit;

namespace FensaZo.Common.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// TableAttribute keeps no state, so the lookup test can only pass if
        /// GetCustomAttributeConstructorParamValue reads the constructor arguments of the applied
        /// attribute.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class TableAttribute : Attribute
        {
            public TableAttribute(string name)
            {
            }
        }

        [Table("shops")]
        public class ShopRow
        {
            public string Name { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Parent lets the JSON test build a loop in which an object refers to itself.
            /// </summary>
            public ShopRow Parent { get; set; }
        }

        public class ShopView
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public string Extra { get; set; }
        }

        [Fact]
        public void TimestampRoundTrips()
        {
            var utc = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The UTC moment is expected as 1577836800 seconds since the Unix epoch.
            Assert.Equal(1577836800, utc.ToTimestamp());
            // FromTimestamp is called on DateTime.MinValue and still gives the full moment, in
            // local time, so the expected value goes through ToLocalTime.
            Assert.Equal(utc.ToLocalTime(), DateTime.MinValue.FromTimestamp(1577836800));
        }

        [Fact]
        public void JsonIgnoresReferenceLoopAndReadsBack()
        {
            var row = new ShopRow { Name = "a", Count = 2 };
            row.Parent = row;
            // Serializing the self-referencing row must not loop; the looped Parent is left out
            // and reads back as null.
            var back = row.SerializeObject().DeserializeObject<ShopRow>();
            Assert.Equal("a", back.Name);
            Assert.Equal(2, back.Count);
            Assert.Null(back.Parent);
        }

        [Fact]
        public void GeneratorGivesTimeFlagAndRandomDigits()
        {
            string before = DateTime.Now.ToString("yyMMddHHmm");
            string key = KeyIDHelper.Generator("A");
            // The key is 16 digits, then the flag letter, then 5 digits; its first 10 digits are
            // the yyMMddHHmm minute.
            Assert.Matches(new Regex(@"^\d{16}A\d{5}$"), key);
            // The prefix is compared as text with the minute taken before the call; with
            // fixed-width digits, ordinal order matches time order, so the prefix may be later but
            // never earlier.
            Assert.True(string.CompareOrdinal(key.Substring(0, 10), before) >= 0);
            // Two keys made within the same minute must still differ.
            Assert.NotEqual(key, KeyIDHelper.Generator("A"));
        }

        [Fact]
        public void TipExceptionCarriesMessageAndCode()
        {
            var ex = Assert.Throws<TipException>(new Action(() => throw new TipException("stock low", 7)));
            Assert.Equal("stock low", ex.Message);
            Assert.Equal(7, ex.Code);
            // Without a code argument, Code is 0.
            Assert.Equal(0, new TipException("no code").Code);
        }

        [Fact]
        public void AttributeArgumentValueOrNull()
        {
            var row = new ShopRow();
            // Index 0 is the first constructor argument of the attribute found by class name. A
            // type without the attribute, or an index past its arguments, gives null rather than
            // throwing.
            Assert.Equal("shops", TypeUtility.GetCustomAttributeConstructorParamValue(row, "TableAttribute", 0));
            Assert.Null(TypeUtility.GetCustomAttributeConstructorParamValue(new ShopView(), "TableAttribute", 0));
            Assert.Null(TypeUtility.GetCustomAttributeConstructorParamValue(row, "TableAttribute", 1));
        }

        [Fact]
        public void SetPropertiesValueByName()
        {
            var row = new ShopRow { Name = "a" };
            TypeUtility.SetPropertiesValue(row, "Name", "b");
            // An unknown property name is ignored without an exception, and Count is left
            // untouched.
            TypeUtility.SetPropertiesValue(row, "Unknown", "c");
            Assert.Equal("b", row.Name);
            Assert.Equal(0, row.Count);
        }

        [Fact]
        public void MapperCopiesSameNamedProperties()
        {
            // Only same-named properties are copied: Name and Count come across, Extra, which
            // ShopRow lacks, stays null, and Parent has no target.
            var view = TypeUtility.Mapper<ShopView, ShopRow>(new ShopRow { Name = "a", Count = 3 });
            Assert.Equal("a", view.Name);
            Assert.Equal(3, view.Count);
            Assert.Null(view.Extra);
        }
    }
}
