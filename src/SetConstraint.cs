/*
 * Two constraints narrow which values an argument accepts. SetConstraint allows only members of a
 * fixed set. ComparableConstraint allows values within inclusive bounds, either of which may be
 * left open. Both describe themselves for error messages through ToString and for help text
 * through helpString.
 */
using System.Collections.Generic;

namespace CDM
{
    public class SetConstraint<ArgumentType> : Constraint<ArgumentType>
    {
        private readonly HashSet<ArgumentType> _valid_values;

        public SetConstraint(HashSet<ArgumentType> values)
        {
            // Keeps the given set itself, so later changes to that set change what is accepted.
            _valid_values = values;
        }

        public SetConstraint(params ArgumentType[] values)
        {
            _valid_values = new HashSet<ArgumentType>(values);
        }

        public override bool argumentValid(ArgumentType a)
        {
            // Membership uses the set's comparer; the default comparer for strings is
            // case-sensitive, so Fast does not match fast.
            return _valid_values.Contains(a);
        }

        public override string ToString()
        {
            string[] s = new string[_valid_values.Count];
            uint i = 0;
            foreach (ArgumentType valid_value in _valid_values)
            {
                s[i++] = valid_value.ToString();
            }
            // Values 1, 2 and 4 give Constraint( 1,2,4 ), listed in the set's enumeration order.
            return string.Format("Constraint( {0} )", string.Join(",", s));
        }

        public override string helpString()
        {
            string[] s = new string[_valid_values.Count];
            uint i = 0;
            foreach (ArgumentType valid_value in _valid_values)
            {
                s[i++] = valid_value.ToString();
            }
            return string.Format("        - Value must be one of [{0}]", string.Join("|", s));
        }
    }

    public class ComparableConstraint<ComparableType> : Constraint<ComparableType> where ComparableType : System.IComparable
    {
        private readonly ComparableType _minvalue;
        private readonly ComparableType _maxvalue;
        private readonly bool _minchecked = true;
        private readonly bool _maxchecked = true;
        public ComparableConstraint(ComparableType min, ComparableType max)
        {
            _minvalue = min;
            _maxvalue = max;
        }

        /// <summary>
        /// Min keeps only a lower bound; any other compare type keeps only an upper bound, and the
        /// unused bound keeps its default value and is never checked.
        /// </summary>
        public ComparableConstraint(ConstraintCompareType ctype, ComparableType value)
        {
            if (ctype == ConstraintCompareType.Min)
            {
                _minvalue = value;
                _maxchecked = false;
            }
            else
            {
                _maxvalue = value;
                _minchecked = false;
            }
        }

        public override bool argumentValid(ComparableType a)
        {
            // Both bounds are inclusive: with min 1 and max 10, 0 and 11 fail while 1 and 10 pass.
            if (_minchecked && a.CompareTo(_minvalue) < 0)
            {
                return false;
            }
            if (_maxchecked && a.CompareTo(_maxvalue) > 0)
            {
                return false;
            }

            return true;
        }

        public override string helpString()
        {
            return string.Format("        - Value must be between [{0}->{1}]", _minchecked ? _minvalue.ToString() : "", _maxchecked ? _maxvalue.ToString() : "");
        }

        public override string ToString()
        {
            // An open bound prints as X here and as an empty side in helpString, so Min 5 gives
            // Constraint( 5 -> X ) and [5->].
            return string.Format("Constraint( {0} -> {1} )", _minchecked ? _minvalue.ToString() : "X", _maxchecked ? _maxvalue.ToString() : "X");
        }
    }
}
