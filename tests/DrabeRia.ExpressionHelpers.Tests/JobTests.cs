/*
 * Runs end-to-end checks over the shared Car.All data in Model.cs. Query strings with $name$
 * tokens become predicates and property paths become null-safe selectors. Predicates are written
 * back to query text that parses to the same matches. The checks also cover the printer's view of
 * captured values, parameter rebinding and NullCheck's failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DrabeRia.ExpressionHelpers.NullHandling;
using DrabeRia.ExpressionHelpers.Serialization;
using Xunit;
using static DrabeRia.ExpressionHelpers.Tests.Car;

namespace DrabeRia.ExpressionHelpers.Tests {
    public class JobTests {
        [Fact]
        public void QueryStringBecomesAPredicate() {
            // Tokens are keyed by name without the dollar signs, and each maps to the expression
            // put in place of $name$.
            var tokens = new Dictionary<string, Expression> { { "year", Expression.Constant(2005) } };

            Assert.Equal("Ford,Audi", Matches(ExpressionParser.Parse<Car>("Year > $year$", tokens)));
            // The non-generic overload returns a plain Expression, so it is cast before Matches
            // can compile and invoke it.
            Assert.Equal("Ford,Audi", Matches((LambdaExpression)ExpressionParser.Parse(typeof(Car), "Year > $year$", tokens)));
        }

        [Fact]
        public void PropertyPathBecomesANullSafeSelector() {
            var selector = ExpressionParser.Parse<Car, string>("Owner?.Name").Compile();

            // Fiat and the fourth car have no Owner, so ?. yields null where a plain member access
            // would throw.
            Assert.Equal(new[] { "Ann", null, "Bob", null }, All.Select(selector));
            // The null from Owner?. carries through .Name.Length, so the result type is int? and
            // "Ann" gives 3.
            Assert.Equal(new int?[] { 3, null, 3, null }, All.Select(ExpressionParser.Parse<Car, int?>("Owner?.Name.Length").Compile()));
            Assert.Equal(new int?[] { 34, null, 52, null }, All.Select(ExpressionParser.Parse<Car, int?>("Owner?.Age").Compile()));
        }

        [Fact]
        public void PredicateBecomesAQueryStringThatParsesBack() {
            var year = 2005;
            Expression<Func<Car, bool>> filter = x => x.Year > year;

            var written = ExpressionParser.Parse(filter);
            // The captured local is written as its current value inside single quotes.
            Assert.Equal("Year > '2005'", written);
            Assert.Equal("Year > '2005'", ExpressionParser.Parse(typeof(Car), (LambdaExpression)filter));
            Assert.Equal(Matches(filter), Matches(ExpressionParser.Parse<Car>(written)));
        }

        [Fact]
        public void TokensAreWrittenAndFilled() {
            // Generate marks a placeholder, and the writer emits it as $make$ rather than as a
            // value.
            Assert.Equal("Make = $make$", ExpressionParser.Parse<Car>(x => x.Make == ExpressionToken.Generate<string>("make")));

            var make = "Audi";
            // The builder stores a closure over make, and Built turns it into the token dictionary
            // used by Parse.
            var tokens = new TokenDictionaryBuilder { { "make", () => make } };
            Assert.Equal("Audi", Matches(ExpressionParser.Parse<Car>("Make = $make$", tokens.Built)));
        }

        [Fact]
        public void PrinterShowsCapturedValues() {
            var year = 2005;

            // Captured variables print as {name:value}, and a null value leaves nothing after the
            // colon.
            Assert.Equal("x => (x.Year > {year:2005})", ExpressionPrinter.PrintExpression((Expression<Func<Car, bool>>)(x => x.Year > year)));

            double? none = null;
            string missing = null;
            Assert.Equal("x => (x.Price == {none:})", ExpressionPrinter.PrintExpression((Expression<Func<Car, bool>>)(x => x.Price == none)));
            Assert.Equal("x => x.Make.StartsWith({missing:})", ExpressionPrinter.PrintExpression((Expression<Func<Car, bool>>)(x => x.Make.StartsWith(missing))));
        }

        [Fact]
        public void SanitizeParametersRebindsAStrayParameter() {
            var stray = Expression.Parameter(typeof(Car), "z");
            // The body reads stray parameter z, which is not the lambda's own x, so the tree
            // cannot compile as built until SanitizeParameters rebinds it.
            var filter = Expression.Lambda<Func<Car, bool>>(Expression.GreaterThan(Expression.Property(stray, "Year"), Expression.Constant(2005)),
                                                            Expression.Parameter(typeof(Car), "x"));

            Assert.Equal("Ford,Audi", Matches(filter.SanitizeParameters()));
            Assert.Equal("Ford,Audi", Matches(((LambdaExpression)filter).SanitizeParameters()));
        }

        [Fact]
        public void NullCheckNamesEachFailure() {
            string present = "value", missing = null;
            int? none = null;

            NullCheck.Verify(() => present);
            NullCheck.VerifyConditions(() => present.Length > 3);

            // Only the null closures are named, in argument order, so present is left out.
            var nulls = Assert.Throws<NullArgumentsException>(() => NullCheck.Verify(() => present, () => missing, () => none));
            Assert.EndsWith(": missing, none", nulls.Message);
            // With present = "value" (length 5), 5 > 9 fails and is named Length, 1 < 5 passes,
            // and Contains("z") fails and is named Contains.
            var failed = Assert.Throws<NullArgumentsException>(() => NullCheck.VerifyConditions(() => present.Length > 9, () => 1 < present.Length, () => present.Contains("z")));
            Assert.EndsWith(": Length, Contains", failed.Message);
        }
    }
}
