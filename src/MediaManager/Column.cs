/*
 * Pairs a field name with a display description; ToString returns the description, so a list
 * showing Column objects shows that text.
 */
namespace MediaManager
{
    public class Column
    {
        protected string field;
        protected string description;

        public string Field
        {
            get { return field; }
            set { field = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public override string ToString()
        {
            return Description;
        }
    }
}
