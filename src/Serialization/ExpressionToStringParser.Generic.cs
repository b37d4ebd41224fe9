using System;
using System.Linq.Expressions;

namespace DrabeRia.ExpressionHelpers.Serialization
{ 
    /// <summary>
    /// Converts a <see cref="Expression"/> into its String representation.
    /// <example>
    /// <code>ExpressionToStringParser&lt;Car&gt;( x => x.Make == "Ford");</code>
    /// </example>
    /// </summary>
    /// <typeparam name="TModel">The type of the model.</typeparam>
    internal class ExpressionToStringParser<TModel> : ExpressionToStringParser
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionToStringParser{TModel}"/> class.
        /// </summary>
        /// <param name="expression">The expression.</param>
        public ExpressionToStringParser(Expression<Func<TModel, bool>> expression) : base(typeof(TModel) ,expression)
        {
        }
    }
}
