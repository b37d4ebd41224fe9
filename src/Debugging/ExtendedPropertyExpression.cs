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
        private readonly Type _type;
        public ExtendedPropertyExpression(string name, object value, Type type)
        {
            this._name = name;
            this._value = value;
            this._type = type;
        }
        public override ExpressionType NodeType => ExpressionType.Constant;
        /// <summary>
        /// The member's own type, so a parent node rebuilt around this one still sees the operand
        /// type it was built with, also when the value is null.
        /// </summary>
        public override Type Type => this._type;
        public override bool CanReduce => false;
        public override string ToString() => $"{{{this._name}:{this._value}}}";
    }
}
