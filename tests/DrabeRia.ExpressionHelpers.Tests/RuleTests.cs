/*
 * Checks parsing, writing and failure behaviour of the query language against the Car.All sample.
 * One theory maps query strings to the makes they select. Another writes C# predicates to text,
 * compares that text exactly, and parses it back to confirm the same matches. The last asserts the
 * exception type name and part of the message for malformed or unresolvable queries.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.Serialization;
using Xunit;
using static DrabeRia.ExpressionHelpers.Tests.Car;

namespace DrabeRia.ExpressionHelpers.Tests {
    public class RuleTests {
        /// <summary>
        /// Without parentheses "and" binds tighter than "or": Ford (2010) passes both year bounds,
        /// Fiat joins through "or", and Audi (2018) fails "&lt; 2015". For "Price != Paid", Ford's
        /// 12000 equals 12000, while both nulls on the fourth car count as equal, which leaves Fiat
        /// and Audi.
        /// </summary>
        [Theory]
        [InlineData("Year = '2010'", "Ford")]
        [InlineData("Year != '2010'", "Fiat,Audi,-")]
        [InlineData("Year > '2005'", "Ford,Audi")]
        [InlineData("Year < '2005'", "Fiat")]
        [InlineData("Year >= '2005'", "Ford,Audi,-")]
        [InlineData("Year <= '2005'", "Fiat,-")]
        [InlineData("Year > '2005' and Year < '2015' or Make = 'Fiat'", "Ford,Fiat")]
        [InlineData("Year > '2005' and (Year < '2015' or Make = 'Audi')", "Ford,Audi")]
        [InlineData("Price > '20000'", "Audi")]
        [InlineData("Price = null", "Fiat,-")]
        [InlineData("Price != Paid", "Fiat,Audi")]
        [InlineData("Make.StartsWith('F')", "Ford,Fiat")]
        [InlineData("Drivers.Any(Age > '10')", "Fiat")]
        [InlineData("Tags.Any(this = 'red')", "Ford")]
        [InlineData("Tags.Any(this.StartsWith('b'))", "Fiat")]
        [InlineData("Make.StartsWith('F') and Year > '2005'", "Ford")]
        [InlineData("Make.StartsWith('A') or Make.EndsWith('t')", "Fiat,Audi")]
        [InlineData("Make.StartsWith('F') and (Year > '2005' or Make = 'Fiat')", "Ford,Fiat")]
        [InlineData("((Year > '2005'))", "Ford,Audi")]
        [InlineData("Drivers.Any((Age > '10'))", "Fiat")]
        [InlineData("Built < DateTime.Now", "Ford,Audi,-")]
        [InlineData("Built.Equals(Built)", "Ford,Fiat,Audi,-")]
        [InlineData("Tags.Equals(Tags)", "Ford,Fiat,Audi,-")]
        [InlineData("this.Made('2010')", "Ford")]
        [InlineData("this.Has(Year > '2005')", "Ford,Audi")]
        public void QueryFilters(string query, string expected) {
            // The expected string lists makes in Car.All order, with "-" for the car whose Make is
            // null.
            Assert.Equal(expected, Matches(ExpressionParser.Parse<Car>(query)));
        }

        [Fact]
        public void ThisStandsForTheParameter() {
            // "this" becomes the lambda parameter itself, which the printed tree shows as x.
            Assert.Equal("x => (x != null)", ExpressionParser.Parse<Car>("this != null").ToString());
        }

        [Fact]
        public void SerializerWritesQueriesThatParseBack() {
            // Captured values and calls such as lower.ToUpper() and int.Parse are evaluated and
            // written as literals, and the apostrophe in D'Arcy is doubled inside the quotes.
            var lower = "ford";
            int? year = 2005;
            var tag = "D'Arcy";
            (Expression<Func<Car, bool>> filter, string written)[] cases = {
                (x => x.Tags.Any(t => t == "red"), "Tags.Any(this = 'red')"),
                (x => x.Tags.Contains("red") && x.Year > 2005, "Tags.Contains('red') And (Year > '2005')"),
                (x => x.Make == lower.ToUpper(), "Make = 'FORD'"),
                (x => x.Year > int.Parse("2005"), "Year > '2005'"),
                (x => x.Make == string.Concat("F", "ord"), "Make = 'Ford'"),
                (x => x.Year > year, "Year > '2005'"),
                (x => x.Tags.Contains(tag) || x.Make == "D'Arcy", "Tags.Contains('D''Arcy') Or (Make = 'D''Arcy')"),
            };

            foreach (var (filter, written) in cases) {
                // The written text must match exactly, including the capitalized And/Or and the
                // brackets around the right-hand operand.
                Assert.Equal(written, ExpressionParser.Parse(filter));
                // Parsing the written text back must select the same cars as the original
                // predicate.
                Assert.Equal(Matches(filter), Matches(ExpressionParser.Parse<Car>(written)));
            }
        }

        /// <summary>
        /// Each row gives a query, the expected exception type name and a message fragment.
        /// "Colour" is not a Car property, and '5' fits both Fits overloads.
        /// </summary>
        [Theory]
        [InlineData("Make = 'Ford", "ArgumentException", "off number of single quote")]
        [InlineData("Year ~ '2005'", "UnknownEqualityExpressionException", "~")]
        [InlineData("Year > 'soon'", "TypeMismatchException", "String failed to convert to Int32")]
        [InlineData("Colour = 'red'", "NotImplementedException", "Unable to process expression")]
        [InlineData("Make.Fly('high')", "UnknownMethodException", "Unknown method Fly")]
        [InlineData("this.Fits('5')", "AmbiguousMethodException", "Fits on Car")]
        public void BadQueriesThrow(string query, string exceptionType, string message) {
            var exception = Record.Exception(() => ExpressionParser.Parse<Car>(query));

            // With ?. a query that does not throw fails on the type-name comparison and raises no
            // NullReferenceException here.
            Assert.Equal(exceptionType, exception?.GetType().Name);
            Assert.Contains(message, exception.Message);
        }
    }
}
