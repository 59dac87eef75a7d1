/*
 * Holds one error record as three strings: id, desc and tn.
 */
namespace DSAssist
{
    public class MySQLError
    {
        public string id;
        public string desc;
        public string tn;
        public MySQLError(string i, string d, string t) { id = i; desc = d; tn = t; }
    }
}
