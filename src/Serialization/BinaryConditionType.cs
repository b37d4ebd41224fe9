/*
 * Names the two logical joins, And and Or, between conditions.
 */
namespace DrabeRia.ExpressionHelpers.Serialization
{
    internal enum BinaryConditionType
    {
        And,
        Or
    }
}
