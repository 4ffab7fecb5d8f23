/*
 * Holds one key and value pair parsed from a terminal response line.
 */
namespace Resto.Front.Api.EqwaPaymentPlugin
{
    public class Line
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
