using System.Collections.Generic;
using System.Linq;
using DrabeRia.ExpressionHelpers.Serialization;
using Xunit;

namespace DrabeRia.ExpressionHelpers.Tests {
    public class Car {
        public string Make { get; set; }
        public int Year { get; set; }
    }

    public class ParserTests {
        private static readonly List<Car> Cars = new List<Car> {
            new Car { Make = "Ford", Year = 2010 },
            new Car { Make = "Fiat", Year = 2003 },
            new Car { Make = "Audi", Year = 2018 },
        };

        [Fact]
        public void QueryStringFiltersAList() {
            var filter = ExpressionParser.Parse<Car>("Year > '2005' and Make.StartsWith('F')").Compile();

            Assert.Equal(new[] { "Ford" }, Cars.Where(filter).Select(x => x.Make));
        }
    }
}
