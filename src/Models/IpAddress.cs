/*
 * Wraps one address string in a read-write property, with no validation.
 */
namespace DSAssist.Models
{
    public class IpAddress
    {
        public string Address { get; set; }
    }
}
