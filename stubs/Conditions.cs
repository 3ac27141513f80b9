// Stand-in for Sitecore.Framework.Conditions, the maker's argument-checking library, which can't be had:
// only Condition.Requires(value, name).IsNotNull(), as the commands call it.
using System;

namespace Sitecore.Framework.Conditions
{
    public static class Condition
    {
        public static ConditionValidator<T> Requires<T>(T value, string argumentName)
        {
            return new ConditionValidator<T>(value, argumentName);
        }
    }

    public class ConditionValidator<T>
    {
        private readonly T _value;
        private readonly string _argumentName;

        public ConditionValidator(T value, string argumentName)
        {
            _value = value;
            _argumentName = argumentName;
        }

        public ConditionValidator<T> IsNotNull()
        {
            if (_value == null)
            {
                throw new ArgumentNullException(_argumentName);
            }

            return this;
        }
    }
}
