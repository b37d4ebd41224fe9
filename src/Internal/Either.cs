/*
 * Holds one of two values, chosen by which constructor ran, and Map applies only the function for
 * that side.
 */
using System;

namespace DrabeRia.ExpressionHelpers.Internal
{
    internal class Either<TLeft, TRight>
    {
        private readonly TLeft _left;
        private readonly TRight _right;
        /// <summary>
        /// Set only by the constructors; it picks the branch in Map even when the stored value is
        /// null or default.
        /// </summary>
        private readonly bool _isLeft;
        public Either(TLeft left)
        {
            this._left = left;
            this._isLeft = true;
        }
        public Either(TRight right)
        {
            this._right = right;
            this._isLeft = false;
        }
        public TReduced Map<TReduced>(Func<TLeft, TReduced> ifLeft, Func<TRight, TReduced> ifRight)
        {
            return this._isLeft ? ifLeft(this._left) : ifRight(this._right);
        }
    }
}
