/*
 * Base constraint: accepts every value and has empty help text. Subclasses override the check and
 * both descriptions.
 */
namespace CDM
{
    public class Constraint<ArgumentType>
    {
        public static Constraint<ArgumentType> BasicConstraint = new Constraint<ArgumentType>();
        public virtual bool argumentValid(ArgumentType a)
        {
            return true;
        }

        public virtual string helpString()
        {
            return "";
        }

        public override string ToString()
        {
            return "Constraint( all )";
        }
    }
}
