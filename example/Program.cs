/*
 * Reads one query string from the command line and parses it into a predicate over a fixed list of
 * three cars. It prints the lambda, the makes and years that match, and the query text written
 * back from that lambda. The exit code is 1 when there is no argument or any step throws, and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrabeRia.ExpressionHelpers.Serialization;

if (args.Length == 0) {
    Console.Error.WriteLine("usage: example \"<query>\"   e.g. \"Year > '2005' and Make.StartsWith('F')\"");
    return 1;
}

// Fiat has a null Price, so "Price = null" matches it, and Audi has no tags.
var cars = new List<Car> {
    new Car { Make = "Ford", Year = 2010, Price = 12000.5, Owner = new Owner { Name = "Ann", Age = 34 }, Tags = new List<string> { "red" } },
    new Car { Make = "Fiat", Year = 2003, Price = null, Owner = new Owner { Name = "Cid", Age = 19 }, Tags = new List<string> { "blue" } },
    new Car { Make = "Audi", Year = 2018, Price = 30000, Owner = new Owner { Name = "Bob", Age = 52 }, Tags = new List<string>() },
};

try {
    var lambda = ExpressionParser.Parse<Car>(args[0]);
    Console.WriteLine("lambda:  " + lambda);
    // The parsed expression is compiled to a delegate so LINQ to Objects can run it.
    var matches = cars.Where(lambda.Compile()).ToList();
    Console.WriteLine("matches: " + (matches.Count == 0 ? "none" : string.Join(", ", matches.Select(x => x.Make + " " + x.Year))));
    // This overload takes the lambda and returns query text, which shows the round trip.
    Console.WriteLine("written: " + ExpressionParser.Parse<Car>(lambda));
    return 0;
} catch (Exception e) {
    // Only the message is printed, so parse errors read as plain diagnostics.
    Console.Error.WriteLine(e.Message);
    return 1;
}

class Car {
    public string Make { get; set; }
    public int Year { get; set; }
    public double? Price { get; set; }
    public Owner Owner { get; set; }
    public List<string> Tags { get; set; }
}

class Owner {
    public string Name { get; set; }
    public int Age { get; set; }
}
