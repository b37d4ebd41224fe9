using System;
using System.Linq.Expressions;
// ReSharper disable once RedundantUsingDirective

namespace DrabeRia.ExpressionHelpers.Debugging
{
    /// <summary>
    /// A display-only node that reports itself as a constant so it prints as {name:value}. It
    /// cannot be reduced or compiled.
    /// </summary>
    internal class ExtendedPropertyExpression : Expression
    {
        private readonly string _name;
        private readonly object _value;
        public ExtendedPropertyExpression(string name, object value)
        {
            this._name = name;
            this._value = value;
        }
        public override ExpressionType NodeType => ExpressionType.Constant;
        /// <summary>
        /// A null captured value makes reading Type throw a NullReferenceException.
        /// </summary>
        public override Type Type => this._value.GetType();
        public override bool CanReduce => false;
        public override string ToString() => $"{{{this._name}:{this._value}}}";
    }
}
