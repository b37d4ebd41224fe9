/*
 * Defines the Car and Owner model and the four-car sample that the tests filter. Matches runs any
 * lambda over that sample and joins the makes it keeps, so each expected result is a comma list in
 * sample order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Tests {
    public class Car {
        public string Make { get; set; }
        public int Year { get; set; }
        public double? Price { get; set; }
        public double? Paid { get; set; }
        public DateTime Built { get; set; }
        public Owner Owner { get; set; }
        /// <summary>
        /// Both lists start empty, because the initializers in All such as Tags = { "red" } add to
        /// an existing list.
        /// </summary>
        public List<string> Tags { get; set; } = new List<string>();
        public List<Owner> Drivers { get; set; } = new List<Owner>();

        /// <summary>
        /// These two overloads differ only by int and long, so a quoted '5' cannot pick one.
        /// </summary>
        public bool Fits(int size) => true;
        public bool Fits(long size) => true;
        public bool Made(int? year) => year == Year;
        public bool Has(Expression<Func<Car, bool>> rule) => rule.Compile()(this);

        /// <summary>
        /// The fourth car has a null Make, no Owner and a null Price, and it prints as "-".
        /// </summary>
        public static readonly List<Car> All = new List<Car> {
            new Car { Make = "Ford", Year = 2010, Price = 12000, Paid = 12000, Built = new DateTime(2010, 1, 1), Owner = new Owner { Name = "Ann", Age = 34 }, Tags = { "red", "D'Arcy" }, Drivers = { new Owner { Age = 8 } } },
            new Car { Make = "Fiat", Year = 2003, Price = null, Paid = 5000, Built = DateTime.MaxValue, Tags = { "blue" }, Drivers = { new Owner { Age = 40 } } },
            new Car { Make = "Audi", Year = 2018, Price = 30000, Built = new DateTime(2018, 1, 1), Owner = new Owner { Name = "Bob", Age = 52 } },
            new Car { Make = null, Year = 2005 },
        };

        /// <summary>
        /// The filter is non-generic, so it is invoked through DynamicInvoke and its result is cast
        /// to bool.
        /// </summary>
        public static string Matches(LambdaExpression filter) =>
                string.Join(",", All.Where(x => (bool)filter.Compile().DynamicInvoke(x)).Select(x => x.Make ?? "-"));
    }

    public class Owner {
        public string Name { get; set; }
        public int Age { get; set; }
    }
}
